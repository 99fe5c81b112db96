/*
 * Shows the user list, loading companies and users from App.Api and hiding inactive users unless
 * the checkbox is ticked. Add and edit open UserEditWindow with the cached company list, while
 * active toggling and password resets call the API directly. Any successful add, edit or active
 * toggle reloads the whole list. Handlers that need a row return when none is selected.
 */
using System.Windows;
using System.Windows.Controls;
using Destek.Client.Windows.Services;
using Destek.Shared;

namespace Destek.Client.Windows.Views;

/// <summary>Kullanıcı ekleme/düzenleme/pasifleştirme/şifre sıfırlama.</summary>
public partial class UsersWindow : Window
{
    /// <summary>
    /// LoadAsync fills this and passes it on to UserEditWindow; it stays empty until the first load
    /// succeeds.
    /// </summary>
    private List<CompanyDto> _companies = new();

    public UsersWindow()
    {
        InitializeComponent();
        CompaniesButton.Visibility = App.Api.IsSystemAdmin ? Visibility.Visible : Visibility.Collapsed;
        Loaded += async (_, _) => await LoadAsync();
    }

    private UserRowVm? Selected => UserList.SelectedItem as UserRowVm;

    private async Task LoadAsync()
    {
        try
        {
            // Companies are fetched before users; if either call throws, the list and counts keep
            // their previous values and a message box shows the error.
            _companies = await App.Api.GetCompaniesAsync();
            var users = await App.Api.GetUsersAsync();
            UserList.ItemsSource = users
                .Where(u => ShowInactiveCheck.IsChecked == true || u.IsActive)
                .Select(u => new UserRowVm(u)).ToList();
            // The counts cover every returned user, including those the inactive filter hides.
            InfoText.Text = $"{users.Count} kullanıcı ({users.Count(u => u.IsActive)} aktif)"
                + (App.Api.IsSystemAdmin ? "" : " — sadece kendi şirketinizin kullanıcıları gösterilir");
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "Liste alınamadı: " + ex.Message, "Kullanıcılar");
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAsync();
    private void UserList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => ToggleActiveButton.Content = Selected?.Dto.IsActive == false ? "Aktifleştir" : "Pasifleştir";

    private async void Add_Click(object sender, RoutedEventArgs e)
    {
        if (new UserEditWindow(null, _companies) { Owner = this }.ShowDialog() == true)
            await LoadAsync();
    }

    private async void Edit_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row) return;
        if (new UserEditWindow(row.Dto, _companies) { Owner = this }.ShowDialog() == true)
            await LoadAsync();
    }

    private async void ToggleActive_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row) return;
        var u = row.Dto;
        var act = u.IsActive ? "pasifleştirilsin" : "aktifleştirilsin";
        if (MessageBox.Show(this, $"{u.DisplayName} ({u.Email}) {act} mi?", "Onay", MessageBoxButton.YesNo)
            != MessageBoxResult.Yes) return;
        string? error;
        // Resends the current name and role with only the active flag inverted, through the same
        // update call that the edit form uses.
        try { error = await App.Api.UpdateUserAsync(u.Id, new UpdateUserRequest(u.DisplayName, u.Role, !u.IsActive)); }
        catch (Exception ex) { error = "Sunucuya ulaşılamadı: " + ex.Message; }
        if (error is not null) { MessageBox.Show(this, error, "İşlem yapılamadı"); return; }
        await LoadAsync();
    }

    private async void ResetPassword_Click(object sender, RoutedEventArgs e)
    {
        if (Selected is not { } row) return;
        // Prefills the prompt with a generated password that the admin can accept or replace.
        var pw = InputDialog.Ask(this, "Şifre sıfırla",
            $"{row.Dto.DisplayName} için geçici şifre (en az 8 karakter). Kullanıcıya iletin; girişten sonra \"Şifremi değiştir\" ile değiştirsin.",
            UserEditWindow.NewPassword());
        if (pw is null) return;
        string? error;
        try { error = await App.Api.ResetPasswordAsync(row.Dto.Id, pw); }
        catch (Exception ex) { error = "Sunucuya ulaşılamadı: " + ex.Message; }
        // Shows either the error or, on success, the email and the temporary password; the list is
        // not reloaded.
        MessageBox.Show(this,
            error ?? $"Şifre sıfırlandı.\n\nE-posta: {row.Dto.Email}\nGeçici şifre: {pw}",
            "Şifre sıfırla");
    }

    private async void Companies_Click(object sender, RoutedEventArgs e)
    {
        // Reloads after CompaniesWindow closes whatever its result, so the cached company list is
        // refreshed.
        new CompaniesWindow { Owner = this }.ShowDialog();
        await LoadAsync();
    }
}

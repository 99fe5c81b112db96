/*
 * A modal form that creates a user when given null and edits the given user otherwise, plus a
 * read-only row wrapper for the user list. The constructor fills the role and company pickers
 * according to the session's rights. It then switches the form into add mode (email editable,
 * temporary password generated, active flag hidden) or edit mode (email locked, password panel
 * hidden). Save_Click validates the input and calls create or update on App.Api. It sets
 * DialogResult to true only when the call returns no error message.
 */
using System.Windows;
using Destek.Client.Windows.Services;
using Destek.Shared;

namespace Destek.Client.Windows.Views;

public partial class UserEditWindow : Window
{
    /// <summary>
    /// Null means add mode; Save_Click checks this again to choose between create and update.
    /// </summary>
    private readonly UserDto? _existing;

    public UserEditWindow(UserDto? existing, IReadOnlyList<CompanyDto> companies)
    {
        InitializeComponent();
        _existing = existing;

        var api = App.Api;

        // Rol seçimi: üçüncü rolü yalnızca sistem yöneticisi verebilir
        var roles = new List<KeyValuePair<byte, string>>
        {
            new(UserRoles.Member, UserRoles.Name(UserRoles.Member)),
            new(UserRoles.CompanyAdmin, UserRoles.Name(UserRoles.CompanyAdmin)),
        };
        // Only a system admin gets the third role option; other users can assign Member or
        // CompanyAdmin.
        if (api.IsSystemAdmin)
            roles.Add(new(UserRoles.SystemAdmin, UserRoles.Name(UserRoles.SystemAdmin)));
        RoleCombo.ItemsSource = roles;
        CompanyCombo.ItemsSource = companies;
        // Only a system admin can pick the company, and only when adding, so editing never moves a
        // user to another company.
        CompanyCombo.IsEnabled = api.IsSystemAdmin && existing is null; // şirket değişimi yok

        if (existing is null)
        {
            // Yeni kullanıcı ekleme
            Title = "Kullanıcı ekle";
            RoleCombo.SelectedValue = UserRoles.Member;
            // Preselects the session's own company; if it is not in the list or there is no
            // session, the first company is used, or nothing when the list is empty.
            CompanyCombo.SelectedItem = companies.FirstOrDefault(c =>
                c.Id == api.Session?.CompanyId) ?? companies.FirstOrDefault();
            ActiveCheck.Visibility = Visibility.Collapsed;
            TempPasswordText.Text = NewPassword();
            Loaded += (_, _) => EmailBox.Focus();
        }
        else
        {
            // Düzenleme
            Title = "Kullanıcıyı düzenle";
            EmailBox.Text = existing.Email;
            EmailBox.IsReadOnly = true;
            EmailBox.Foreground = System.Windows.Media.Brushes.Gray;
            NameBox.Text = existing.DisplayName;
            RoleCombo.SelectedValue = existing.Role;
            CompanyCombo.SelectedItem = companies.FirstOrDefault(c => c.Id == existing.CompanyId);
            if (CompanyCombo.SelectedItem is null && existing.CompanyName is not null)
            {
                // When the user's company is not in the supplied list, the combo gets a single
                // entry so the name still shows, with id 0 when CompanyId is null; the combo is
                // disabled in edit mode, so this entry only displays.
                CompanyCombo.ItemsSource = new[] { new CompanyDto(existing.CompanyId ?? 0, existing.CompanyName, true) };
                CompanyCombo.SelectedIndex = 0;
            }
            ActiveCheck.IsChecked = existing.IsActive;
            PasswordPanel.Visibility = Visibility.Collapsed;
            Loaded += (_, _) => NameBox.Focus();
        }
    }

    /// <summary>
    /// Draws 10 characters independently from a 55-character alphabet with the cryptographic
    /// RandomNumberGenerator, so the result always passes the 8-character check in Save_Click.
    /// </summary>
    public static string NewPassword()
    {
        const string chars = "abcdefghjkmnpqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789"; // benzer görünüm karakterleri yok
        return new string(Enumerable.Range(0, 10)
            .Select(_ => chars[System.Security.Cryptography.RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
    }

    private void Generate_Click(object sender, RoutedEventArgs e) => TempPasswordText.Text = NewPassword();

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.Visibility = Visibility.Visible;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // This check runs before the button is disabled, so failing it leaves the button usable.
        if (string.IsNullOrWhiteSpace(NameBox.Text)) { ShowError("Ad gerekli."); return; }
        // Falls back to Member when nothing is selected or the selected value is not a byte.
        var role = RoleCombo.SelectedValue is byte r ? r : UserRoles.Member;
        SaveButton.IsEnabled = false;
        // The early returns inside this block still run finally, so the button is re-enabled after
        // a validation error too.
        try
        {
            string? error;
            if (_existing is null)
            {
                // The only checks are that the email is not blank and contains '@'; for example,
                // "a@" passes.
                if (string.IsNullOrWhiteSpace(EmailBox.Text) || !EmailBox.Text.Contains('@')) { ShowError("Geçerli bir e-posta girin."); return; }
                if (TempPasswordText.Text.Length < 8) { ShowError("Şifre en az 8 karakter olmalı."); return; }
                var company = CompanyCombo.SelectedItem as CompanyDto;
                error = await App.Api.CreateUserAsync(new RegisterUserRequest(
                    EmailBox.Text.Trim(), NameBox.Text.Trim(), TempPasswordText.Text, company?.Id, role));
                // The temporary password is shown once, after a successful create, so the admin
                // can pass it on.
                if (error is null)
                    MessageBox.Show(this,
                        $"Kullanıcı eklendi.\n\nE-posta: {EmailBox.Text.Trim()}\nGeçici şifre: {TempPasswordText.Text}\n\n" +
                        "Bu bilgileri kullanıcıya güvenli bir yoldan iletin; ilk girişte \"Şifremi değiştir\" ile değiştirmesini isteyin.",
                        "quaroRo Destek");
            }
            else
            {
                error = await App.Api.UpdateUserAsync(_existing.Id,
                    new UpdateUserRequest(NameBox.Text.Trim(), role, ActiveCheck.IsChecked == true));
            }
            // The API calls return null on success or a message on failure; on failure the message
            // is shown and the dialog stays open.
            if (error is not null) { ShowError(error); return; }
            // Setting DialogResult closes the dialog and makes ShowDialog return true, which makes
            // UsersWindow reload its list.
            DialogResult = true;
        }
        catch (Exception ex) { ShowError("Sunucuya ulaşılamadı: " + ex.Message); }
        finally { SaveButton.IsEnabled = true; }
    }
}

/// <summary>Kullanıcılar penceresindeki listeye bağlanan satır sarmalayıcı.</summary>
public sealed class UserRowVm
{
    public UserRowVm(UserDto u) => Dto = u;
    public UserDto Dto { get; }
    public string DisplayName => Dto.DisplayName;
    public string Email => Dto.Email;
    public string CompanyName => Dto.CompanyName ?? "-";
    public string RoleName => UserRoles.Name(Dto.Role);
    public string Status => Dto.IsActive ? "Aktif" : "Pasif";
    /// <summary>
    /// LastLoginAt is treated as UTC whatever its Kind, converted to local time and formatted
    /// day.month.year; null shows "-".
    /// </summary>
    public string LastLogin => Dto.LastLoginAt is { } t
        ? DateTime.SpecifyKind(t, DateTimeKind.Utc).ToLocalTime().ToString("dd.MM.yyyy HH:mm")
        : "-";
}

/*
 * Dialog to add a saved device or edit an existing one. The constructor offers the distinct
 * customer names as suggestions and, when editing, copies the existing DTO into the boxes. The
 * company-scope checkbox is shown only when the session has a company. Save_Click validates the
 * code and name, builds a SaveDeviceRequest with blank optional fields sent as null, and calls
 * save or update depending on the mode. A null result means success.
 */
using System.Windows;
using Destek.Client.Windows.Services;
using Destek.Shared;

namespace Destek.Client.Windows.Views;

/// <summary>Add/edit a saved device.</summary>
public partial class DeviceEditWindow : Window
{
    /// <summary>
    /// Null in add mode; it decides between save and update and which box gets focus.
    /// </summary>
    private readonly SavedDeviceDto? _existing;

    public DeviceEditWindow(IEnumerable<string> customers, SavedDeviceDto? existing)
    {
        InitializeComponent();
        _existing = existing;
        Title = existing == null ? "Cihaz ekle" : "Cihazı düzenle";
        var cmp = StringComparer.CurrentCultureIgnoreCase;
        // Deduplicated and sorted case-insensitively, so "Acme", "acme" and "Beta" become two
        // entries.
        CustomerBox.ItemsSource = customers.Distinct(cmp).OrderBy(c => c, cmp).ToList();
        // Firmanın ortak listesi yalnız bir firmaya bağlı kullanıcı için.
        CompanyCheck.Visibility = App.Api.Session?.CompanyId != null ? Visibility.Visible : Visibility.Collapsed;
        if (existing != null)
        {
            IdBox.Text = existing.DeviceCode;
            NameBox.Text = existing.DisplayName;
            CustomerBox.Text = existing.CustomerName ?? "";
            GroupBox.Text = existing.GroupName ?? "";
            NotesBox.Text = existing.Notes ?? "";
            CompanyCheck.IsChecked = existing.Visibility == DeviceScope.Company;
        }
        // Offered only when editing and a locally stored password exists for this device code.
        ForgetPasswordButton.Visibility = existing != null && DevicePasswords.Has(existing.DeviceCode)
            ? Visibility.Visible : Visibility.Collapsed;
        // A new device starts at the ID box, while an edit starts at the name because the ID is
        // already filled.
        Loaded += (_, _) => (existing == null ? IdBox : NameBox).Focus();
    }

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void ForgetPassword_Click(object s, RoutedEventArgs e)
    {
        // Only reachable in edit mode, since the button is hidden otherwise.
        if (_existing == null) return;
        DevicePasswords.Remove(_existing.DeviceCode);
        ForgetPasswordButton.Content = "Şifre silindi";
        ForgetPasswordButton.IsEnabled = false;
    }

    /// <summary>
    /// "  " becomes null and " Acme " becomes "Acme", so optional fields are never sent as
    /// whitespace.
    /// </summary>
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Spaces are stripped so that "123 456 789" is accepted as "123456789".
        var code = IdBox.Text.Replace(" ", "").Trim();
        // Requires exactly nine characters, each passing char.IsDigit.
        if (code.Length != 9 || !code.All(char.IsDigit))
        {
            ShowError("Cihaz ID 9 haneli bir sayı olmalı.");
            return;
        }
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            ShowError("Görünen ad gerekli.");
            return;
        }

        var req = new SaveDeviceRequest(
            code, NameBox.Text.Trim(), Clean(CustomerBox.Text), Clean(GroupBox.Text), Clean(NotesBox.Text),
            CompanyCheck.IsChecked == true ? DeviceScope.Company : DeviceScope.Personal);

        SaveButton.IsEnabled = false;
        try
        {
            // Both calls return null on success and an error message otherwise.
            var err = _existing == null
                ? await App.Api.SaveDeviceAsync(req)
                : await App.Api.UpdateSavedDeviceAsync(_existing.Id, req);
            if (err != null)
            {
                ShowError(err);
                return;
            }
            DialogResult = true;
        }
        catch (Exception ex)
        {
            ShowError("Sunucuya ulaşılamadı: " + ex.Message);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }
}

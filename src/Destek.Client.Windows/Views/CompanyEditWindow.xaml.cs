/*
 * Dialog that either creates a company, optionally together with its first administrator account,
 * or edits an existing company's name and active flag. The constructor chooses the mode from
 * whether a summary was passed and hides whichever controls do not apply. Save_Click validates the
 * input and calls App.Api to create or update. Those calls return null on success and an error
 * message otherwise. On success it sets DialogResult to true; after a create that included an
 * administrator it also fills CreatedLoginInfo for the caller to read once the dialog has closed.
 */
using System.Windows;
using System.Windows.Controls;
using Destek.Shared;

namespace Destek.Client.Windows.Views;

/// <summary>Yönetim: firma ekle/düzenle. Ekleme: firma + opsiyonel ilk yönetici (şifre üretilir). Düzenleme: ad + aktiflik.</summary>
public partial class CompanyEditWindow : Window
{
    /// <summary>
    /// Null means add mode; both the constructor and Save_Click branch on it.
    /// </summary>
    private readonly CompanySummaryDto? _existing;

    /// <summary>Yöneticiyle birlikte eklemede oluşan yeni hesap bilgisi (panoya/bilgilendirmeye).</summary>
    public string? CreatedLoginInfo { get; private set; }

    public CompanyEditWindow(CompanySummaryDto? existing)
    {
        InitializeComponent();
        _existing = existing;

        if (existing == null)
        {
            Title = "Firma ekle";
            ActiveCheck.Visibility = Visibility.Collapsed;
            // Prefills a generated temporary password, which Generate_Click can replace with a new
            // one.
            TempPasswordText.Text = UserEditWindow.NewPassword();
        }
        else
        {
            Title = "Firmayı düzenle";
            NameBox.Text = existing.Name;
            ActiveCheck.IsChecked = existing.IsActive;
            // Administrator creation exists only in add mode, so the panel is hidden when editing.
            AdminPanel.Visibility = Visibility.Collapsed;
        }

        Loaded += (_, _) => NameBox.Focus();
    }

    private void Generate_Click(object sender, RoutedEventArgs e) => TempPasswordText.Text = UserEditWindow.NewPassword();

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.Visibility = Visibility.Visible;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // Trimmed so that a name made only of spaces counts as empty and is rejected.
        var name = NameBox.Text.Trim();
        if (name.Length == 0)
        {
            ShowError("Firma adı gerekli.");
            return;
        }

        // Disabled while the API call is awaited to prevent a second submit; the finally block
        // re-enables it on every path, including the early returns inside try.
        SaveButton.IsEnabled = false;
        try
        {
            string? err;
            if (_existing != null)
            {
                // Confirmation is asked only when an active company is being switched to inactive;
                // any answer other than Yes returns without saving.
                if (_existing.IsActive && ActiveCheck.IsChecked != true
                    && MessageBox.Show(this,
                        $"{_existing.Name} pasifleştirilsin mi?\n\nFirmanın {_existing.ActiveUserCount} aktif kullanıcısı giriş yapamaz; " +
                        "\"beni hatırla\" oturumları kapanır. Cihazlar ve kayıtlar silinmez.",
                        "Onay", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    return;
                err = await App.Api.UpdateCompanyAsync(_existing.Id, new UpdateCompanyRequest(name, ActiveCheck.IsChecked == true));
            }
            else
            {
                var adminName = AdminNameBox.Text.Trim();
                var adminEmail = AdminEmailBox.Text.Trim();
                // The administrator is optional, but the fields are all or nothing: both empty
                // creates the company alone, while exactly one filled is rejected below.
                var withAdmin = adminName.Length > 0 || adminEmail.Length > 0;
                if (withAdmin && (adminName.Length == 0 || adminEmail.Length == 0))
                {
                    ShowError("Firma yöneticisinin adı ve e-postası gerekli (ya da ikisini de boş bırakın).");
                    return;
                }
                // The minimum length of 8 is enforced only when an administrator is being created.
                if (withAdmin && TempPasswordText.Text.Length < 8)
                {
                    ShowError("Şifre en az 8 karakter olmalı.");
                    return;
                }

                err = await App.Api.CreateCompanyAsync(withAdmin
                    ? new CreateCompanyRequest(name, adminEmail, adminName, TempPasswordText.Text)
                    : new CreateCompanyRequest(name));
                // Set only after a successful create with an administrator; otherwise it stays
                // null, so the caller can tell whether there is account info to show.
                if (err == null && withAdmin)
                    CreatedLoginInfo = $"Firma: {name}\nYönetici: {adminName}\nE-posta: {adminEmail}\nGeçici şifre: {TempPasswordText.Text}\n\n" +
                                       "Programı açıp bu bilgilerle giriş yapmalı ve \"Şifremi değiştir\" ile şifresini değiştirmeli.";
            }

            if (err != null)
            {
                ShowError(err);
                return;
            }

            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Exceptions such as network failures end up here, while server-side rejections arrive
            // as err above.
            ShowError("Kaydedilemedi: " + ex.Message);
        }
        finally
        {
            SaveButton.IsEnabled = true;
        }
    }
}

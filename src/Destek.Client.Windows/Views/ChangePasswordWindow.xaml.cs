using System.Windows;
using Destek.Client.Windows.Services;

namespace Destek.Client.Windows.Views;

/// <summary>
/// Şifre değiştirme penceresi. Bu bilgisayarda kayıtlı giriş varsa sunucunun verdiği yeni
/// yenileme belirteci kaydedilir; diğer bilgisayarlardaki kayıtlı girişler kapatılır.
/// </summary>
public partial class ChangePasswordWindow : Window
{
    public ChangePasswordWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => CurrentBox.Focus();
    }

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.Visibility = Visibility.Visible;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        // These checks run locally, before any server call. Length counts UTF-16 characters.
        if (NewBox.Password.Length < 8)
        {
            ShowError("Yeni şifre en az 8 karakter olmalı.");
            return;
        }
        if (NewBox.Password != RepeatBox.Password)
        {
            ShowError("Yeni şifreler aynı değil.");
            return;
        }

        // Disabled so the request cannot be sent twice. The finally block turns it back on after
        // any outcome, including the early return on error.
        SaveButton.IsEnabled = false;
        try
        {
            var saved = SavedLogin.Load();
            // A new refresh token is requested only if this computer already had a stored login.
            bool keptSignedIn = !string.IsNullOrEmpty(saved.RefreshToken);
            var (error, refreshToken) = await App.Api.ChangePasswordAsync(
                CurrentBox.Password, NewBox.Password, keptSignedIn);
            if (error != null)
            {
                ShowError(error);
                return;
            }
            // The server's token replaces the stored one, because the previous token is no longer
            // valid after the change.
            saved.RefreshToken = refreshToken;
            saved.Save();

            MessageBox.Show(this, "Şifreniz değiştirildi. Diğer bilgisayarlardaki kayıtlı girişler kapatıldı.",
                "quaroRo Destek");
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

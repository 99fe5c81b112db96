using System.Windows;
using System.Windows.Media;
using Destek.Client.Windows.Services;
using Destek.Shared;

namespace Destek.Client.Windows.Views;

/// <summary>Connect to a device: with its password, or by waiting for the other side's approval.</summary>
public partial class ConnectDialog : Window
{
    private readonly string _code;
    private readonly string _title;
    private readonly bool _openFiles;
    private bool _waiting;

    public event Action<Guid, string, bool>? Connected;

    public ConnectDialog(string code, string title, string? password = null, bool autoStart = false,
        bool openFiles = false, string? error = null)
    {
        InitializeComponent();
        _code = code.Replace(" ", "");
        _title = title;
        _openFiles = openFiles;
        DeviceText.Text = title;
        if (!string.IsNullOrEmpty(password)) PasswordBox.Password = password;
        // Cihazın şifresi kayıtlıysa, bir dahaki sefer şifresiz bağlanılabildiği gösterilir.
        RememberCheck.IsChecked = DevicePasswords.Has(_code);
        if (error != null) ShowError(error);

        Loaded += (_, _) =>
        {
            PasswordBox.Focus();
            if (autoStart) Connect_Click(this, new RoutedEventArgs());
        };

        // Close while waiting (user changed their mind) → cancel the request on the other device.
        Closing += async (_, _) =>
        {
            if (_waiting) try { await App.Signal.CancelConnectAsync(); } catch { /* Already gone. */ }
        };

        // While waiting for approval, show the stage the other side reports.
        App.Signal.ConnectProgress += OnProgress;
        Closed += (_, _) => App.Signal.ConnectProgress -= OnProgress;
    }

    private void OnProgress(ConnectProgress p)
    {
        if (p.DeviceCode != _code) return;
        AppLog.Info($"Bağlantı isteği {_code}: {p.Stage} {p.Message}");
        Dispatcher.BeginInvoke(() =>
        {
            // Only while waiting for approval without a password.
            if (!_waiting || PasswordBox.Password.Length > 0) return;
            StatusText.Text = p.Stage switch
            {
                ConnectStages.Sent => "İstek iletildi, karşı tarafın onayı bekleniyor...",
                ConnectStages.Shown => "Karşıda onay penceresi açıldı, yanıt bekleniyor...",
                _ => p.Message ?? StatusText.Text,
            };
            StatusText.Foreground = new SolidColorBrush(p.Stage == ConnectStages.NoAck
                ? Color.FromRgb(0x8A, 0x5A, 0x00)   // no acknowledgement from the other side
                : Color.FromRgb(0x0B, 0x3D, 0x91));
        });
    }

    private void ShowError(string msg)
    {
        ErrorText.Text = msg;
        ErrorText.Visibility = Visibility.Visible;
    }

    // ---------------------------------------------------------- Connection

    private async void Connect_Click(object s, RoutedEventArgs e)
    {
        if (_waiting) return;
        if (!App.Signal.IsConnected)
        {
            ShowError("Sunucuya bağlı değilsiniz.");
            return;
        }

        var password = PasswordBox.Password;
        ErrorText.Visibility = Visibility.Collapsed;
        StatusText.Text = password.Length > 0 ? "Bağlanıyor..." : "Karşı taraftan onay bekleniyor...";
        StatusText.Visibility = Visibility.Visible;
        ConnectButton.IsEnabled = PasswordBox.IsEnabled = false;
        _waiting = true;
        try
        {
            var result = await App.Signal.RequestConnectAsync(_code, password);
            _waiting = false;
            AppLog.Info($"Bağlantı isteği {_code}: {(result.Success ? "başarılı" : result.Error)}");
            if (!IsLoaded)
            {
                // The dialog was closed while the connection was in progress — do not leave the session hanging.
                if (result.Success) _ = App.Signal.EndSessionAsync(result.SessionId!.Value);
                return;
            }
            if (result.Success)
            {
                // Remember or forget the device password as the user chose.
                if (RememberCheck.IsChecked == true && password.Length > 0)
                    DevicePasswords.Set(_code, password);
                else if (RememberCheck.IsChecked != true)
                    DevicePasswords.Remove(_code);
                Connected?.Invoke(result.SessionId!.Value, _title, _openFiles);
                Close();
            }
            else if (result.Error != RejectReasons.Message(RejectReasons.Cancelled))
            {
                ShowError(result.Error ?? "Bağlanılamadı.");
            }
        }
        catch (Exception ex)
        {
            _waiting = false;
            AppLog.Warn($"Bağlantı isteği {_code}: {ConnectionErrors.Detail(ex)}");
            if (IsLoaded) ShowError(ConnectionErrors.FriendlyMessage(ex));
        }
        finally
        {
            if (IsLoaded)
            {
                StatusText.Visibility = Visibility.Collapsed;
                ConnectButton.IsEnabled = PasswordBox.IsEnabled = true;
                PasswordBox.Focus();   // Wrong password → try again without clicking.
            }
        }
    }

    private void Cancel_Click(object s, RoutedEventArgs e) => Close();
}

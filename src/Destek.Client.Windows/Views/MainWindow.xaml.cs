/*
 * The main WPF window of the remote-support client. It shows this computer's ID and a
 * six-character temporary password for incoming connections, and it lets the user connect to
 * another ID. After login it also shows a tree of saved devices and colleagues. On load, InitAsync
 * subscribes to App.Signal events, each marshalled onto the UI thread through the Dispatcher, and
 * then calls ConnectAsync; that loads or registers the device identity, connects the signal
 * channel, tries a silent login and offers the background service once. When a connect fails or
 * the channel drops, ShowOffline shows a banner and a one-second timer counts down to the next
 * attempt with growing delays. Incoming requests are accepted by pre-authorization, password or
 * on-screen approval, then handed to the Windows service if it takes them, otherwise hosted here
 * through HostSession.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Destek.Client.Windows.Services;
using Destek.Shared;

namespace Destek.Client.Windows.Views;

/// <summary>
/// Ana pencere: her zaman "Hazır" (kendi ID'si) + "Bağlan" (karşı ID + şifre).
/// Bağlantı kopunca giriş/şifre değiştirme gibi işlemler kapanır ve artan aralıklarla tekrar denenir.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// The host-side session this window is currently serving, or null. While it is non-null,
    /// update restarts are refused and identity reloads, token refreshes and logout do not
    /// reconnect the signal channel, so the running session is not dropped.
    /// </summary>
    private HostSession? _host;
    /// <summary>
    /// Indexed by _retryIndex, which ShowOffline clamps to the last entry. Successive failures
    /// therefore wait 15, 30, 60, 120, 120, ... seconds.
    /// </summary>
    private static readonly int[] RetryDelays = [15, 30, 60, 120]; // sonraki denemeye en fazla 2 dakika
    /// <summary>
    /// Number of consecutive failed connection attempts. ShowOffline increments it and a successful
    /// ConnectAsync resets it to zero.
    /// </summary>
    private int _retryIndex;
    /// <summary>
    /// Local time at which RetryTickAsync stops only updating the countdown and calls ConnectAsync
    /// again.
    /// </summary>
    private DateTime _nextRetryAt;
    /// <summary>
    /// Fires every second only to refresh the countdown text; the reconnect itself waits for
    /// _nextRetryAt. ShowOffline starts it and ConnectAsync stops it.
    /// </summary>
    private readonly DispatcherTimer _retryTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Started in AfterLoginAsync and stopped in Logout_Click. Each tick runs PeriodicRefreshAsync.
    /// </summary>
    private readonly DispatcherTimer _listTimer = new() { Interval = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Its Tick handler is attached in Toast and hides the toast bar after the interval.
    /// </summary>
    private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Cached lists that RebuildTree renders. Status events replace single entries with record
    /// copies instead of reloading from the server.
    /// </summary>
    private List<SavedDeviceDto> _devices = [];
    private List<ColleagueDto> _colleagues = [];
    /// <summary>
    /// Loaded once for the window's lifetime. Handlers change its flags and call Save right after
    /// each change.
    /// </summary>
    private readonly UiSettings _ui = UiSettings.Load();
    /// <summary>
    /// Email, remember flag and refresh token. It is replaced on login and reloaded after a
    /// password change, because that dialog may have stored a new token.
    /// </summary>
    private SavedLogin _saved = SavedLogin.Load();
    /// <summary>
    /// Re-entrancy flag: while an attempt is running, extra calls from the timer, the Retry button
    /// or startup return at once.
    /// </summary>
    private bool _connecting;
    /// <summary>
    /// Set only when auto-login got a definite answer (no token, invalid or success). A network
    /// error leaves it false, so the next successful ConnectAsync tries again.
    /// </summary>
    private bool _autoLoginTried;
    private TrayIcon? _tray;
    /// <summary>
    /// When true, the Closing handler lets the window really close instead of hiding it to the
    /// tray.
    /// </summary>
    private bool _exiting;

    /// <summary>
    /// Login state is derived only from whether the API client holds a session.
    /// </summary>
    private bool LoggedIn => App.Api.Session != null;

    public MainWindow(bool startHidden = false)
    {
        InitializeComponent();
        // Shows the running version with three components, for example "v1.4.2".
        VersionText.Text = "v" + UpdateService.Current.ToString(3);
        _retryTimer.Tick += async (_, _) => await RetryTickAsync();
        _listTimer.Tick += async (_, _) => await PeriodicRefreshAsync();
        // A hidden start first minimizes the window and keeps it off the taskbar, so nothing
        // flashes before Loaded hides it.
        if (startHidden)
        {
            // Açılışta tepside başlar.
            WindowState = WindowState.Minimized;
            ShowInTaskbar = false;
        }
        Loaded += async (_, _) =>
        {
            // The tray icon gets three callbacks: show the window, show it with the
            // unattended-access section expanded, and exit.
            _tray = new TrayIcon(ShowFromTray, () =>
            {
                ShowFromTray();
                UnattendedExpander.IsExpanded = true;
            }, ExitApp);
            // After hiding, state and taskbar flags are restored so that a later Show from the
            // tray brings up a normal window.
            if (startHidden)
            {
                Hide();
                WindowState = WindowState.Normal;
                ShowInTaskbar = true;
            }
            // Startup work waits for Loaded because it touches named controls and the tray icon
            // created above.
            await InitAsync();
        };
        // Kapatınca tam çıkmaz; tepsiye simgeye gider (erişim devam eder).
        Closing += (_, e) =>
        {
            // During ExitApp or Windows session end the close proceeds; otherwise it is cancelled
            // and the window is only hidden.
            if (_exiting) return;
            e.Cancel = true;
            Hide();
            // The balloon explaining background running appears once per settings file, because
            // the flag is saved right after.
            if (!_ui.TrayHintShown)
            {
                _tray?.Balloon("Program arka planda çalışmaya devam ediyor. Kapatmak için simgeye sağ tıklayıp Çıkış'ı seçin.");
                _ui.TrayHintShown = true;
                _ui.Save();
            }
        };
        // Disposes the tray icon when the window really closes. ExitApp nulls the field first, so
        // it is not disposed twice on that path.
        Closed += (_, _) => _tray?.Dispose();
        // Oturum kapanırken (Windows kapanması, oturum kapatma) pencerenin kapanması engellenmez.
        Application.Current.SessionEnding += (_, _) => _exiting = true;
    }

    /// <summary>Başka bir açılış denemesi mevcut örneğe "öne çıkart" diye haber verince.</summary>
    public void ShowFromOtherInstance() => ShowFromTray();

    /// <summary>
    /// Used by the tray callbacks and by another launch of the program; it shows, restores from
    /// minimized and activates.
    /// </summary>
    private void ShowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// _exiting is set before Shutdown so the Closing handler does not cancel the close. The tray
    /// icon is disposed and nulled here so the icon goes away immediately.
    /// </summary>
    private void ExitApp()
    {
        _exiting = true;
        _tray?.Dispose();
        _tray = null;
        Application.Current.Shutdown();
    }

    /// <summary>
    /// One-shot per process. It is set before any await, so later successful reconnects never
    /// repeat the background setup.
    /// </summary>
    private bool _backgroundChecked;

    /// <summary>
    /// İlk bağlantıda bir kez: Windows hizmeti kurulu değilse bir kez yönetici onayı ister, kullanıcı onaylarsa kurar
    /// (oturum açılışındaki otomatik başlatma kalkar, artık hizmet devralır) ve ID'yi yeniden okur.
    /// Sorulmayacak durumlar: daha önce soruldu, kurulu, arka plan kapatıldı.
    /// </summary>
    private async Task EnsureBackgroundAsync()
    {
        if (_backgroundChecked) return;
        _backgroundChecked = true;
        // This return happens before the try block, so the finally steps, the status refresh and
        // the desktop shortcut, are skipped too.
        if (_ui.BackgroundOptOut || Environment.GetEnvironmentVariable("DESTEK_NO_BACKGROUND") == "1") return;
        try
        {
            // With the service installed, the per-logon autostart entry is removed, so the tray
            // app and the service are not both started at sign-in.
            if (Unattended.ServiceInstaller.IsInstalled)
            {
                Autostart.Remove(); // artık hizmet devralıyor; oturum açılışındaki otomatik başlatma kaldırılır
                return;
            }
            // The user was already asked once and no service is present, so the tray autostart
            // entry is kept instead.
            if (_ui.ServiceAsked)
            {
                Autostart.Set(); // hizmet yoksa en azından oturum açılışında tepside başlasın
                return;
            }
            // The flag is saved before elevation is requested, so a refusal, failure or crash
            // during install never leads to a second prompt.
            _ui.ServiceAsked = true;
            _ui.Save();
            AppLog.Info("Hizmet kurulu değil; bir kez yönetici onayı isteniyor");
            // Exit code 0 means installed and -1 means consent was refused; any other value is
            // treated like a failure and falls back to autostart.
            int code = await Unattended.ServiceInstaller.RunElevatedAsync(
                ["--install-service", "--server", App.Config.ServerUrl]);
            AppLog.Info($"İlk açılış hizmet kurulumu çıkış kodu {code}" + (code == -1 ? " (onay verilmedi; tekrar sorulmayacak)" : ""));
            if (code == 0)
            {
                Autostart.Remove();
                // Installing the service may store a new identity, so it is reloaded and the
                // connection redone if it changed.
                await ReloadIdentityAsync();
            }
            else
            {
                Autostart.Set();
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Arka plan ayarı yapılamadı: " + ex.Message);
        }
        finally
        {
            // Runs after every path inside the try, including the early returns for "installed"
            // and "already asked".
            RefreshServiceStatus();
            EnsureDesktopShortcut();
        }
    }

    /// <summary>İlk açılışta bir kez masaüstüne kısayol oluşturur.</summary>
    private void EnsureDesktopShortcut()
    {
        try
        {
            // Nothing is created when it was done before or when a shortcut already exists on
            // either the public or the user desktop.
            if (_ui.ShortcutCreated || File.Exists(Shortcuts.PublicDesktop) || File.Exists(Shortcuts.UserDesktop)) return;
            // The shortcut points to the installed service executable when it exists, otherwise to
            // the running executable.
            string target = Unattended.ServiceInstaller.IsInstalled && File.Exists(Unattended.ServiceInstaller.InstalledExe)
                ? Unattended.ServiceInstaller.InstalledExe
                : Environment.ProcessPath!;
            // The flag is stored only when creation reports success, so a failed attempt is tried
            // again on the next program start.
            if (Shortcuts.Create(Shortcuts.UserDesktop, target))
            {
                _ui.ShortcutCreated = true;
                _ui.Save();
            }
        }
        catch (Exception ex) { AppLog.Warn("Masaüstü kısayolu: " + ex.Message); }
    }

    private async Task InitAsync()
    {
        // A fresh temporary password is made at every start and is never persisted.
        NewTempPassword();
        EmailText.Text = _saved.Email;
        RememberCheck.IsChecked = _saved.RememberMe;
        ShowOfflineCheck.IsChecked = _ui.ShowOffline;
        RefreshServiceStatus();

        // Signal events may arrive off the UI thread, so each handler is marshalled with
        // Dispatcher.Invoke. Status text is not updated while the offline banner is showing, so
        // the banner's message stays consistent with it.
        App.Signal.StatusChanged += s => Dispatcher.Invoke(() =>
        {
            if (OfflineBanner.Visibility != Visibility.Visible) StatusText.Text = s;
        });
        App.Signal.Disconnected += ex => Dispatcher.Invoke(() => ShowOffline(ex));
        App.Signal.IncomingConnection += m => Dispatcher.Invoke(() => OnIncoming(m));
        App.Signal.SessionStarted += m => Dispatcher.Invoke(() => OnHostSessionStarted(m));
        App.Signal.SessionEnded += m => Dispatcher.Invoke(() => OnSessionEnded(m));
        App.Signal.DeviceStatusChanged += m => Dispatcher.Invoke(() => OnDeviceStatus(m));
        App.Signal.UserStatusChanged += m => Dispatcher.Invoke(() => OnUserStatus(m));
        // The restart request is executed synchronously and its result is wrapped in a completed
        // task.
        App.Signal.RestartHandler = safe => Task.FromResult(Unattended.RemoteRestart.Execute(safe));
        // BeginInvoke queues the restart check without blocking the thread that raised the event.
        App.Signal.CheckUpdateRequested += () => Dispatcher.BeginInvoke(RestartForUpdate);
        // Karşı bilgisayardaki Windows oturumunu seçtiren pencere (açık bağlantı penceresinin üstünde açılır).
        App.Signal.ChooseWinSessionHandler = req => Dispatcher.InvokeAsync(() =>
        {
            // The picker is owned by a visible ConnectDialog if one is open, so it appears above
            // it; otherwise this window owns it.
            Window owner = Application.Current.Windows.OfType<ConnectDialog>().FirstOrDefault(w => w.IsVisible) ?? (Window)this;
            var picker = new SessionPickerDialog(req, 50) { Owner = owner };
            picker.ShowDialog();
            AppLog.Info($"Oturum seçimi ({req.DeviceCode}): {picker.Choice}");
            // ShowDialog blocks until the user picks, and the handler's task then completes with
            // that choice.
            return picker.Choice;
        }).Task;
        // After the signal channel reconnects by itself, the lists are reloaded so online states
        // that changed meanwhile are picked up.
        App.Signal.Reconnected += () => Dispatcher.BeginInvoke(async () =>
        {
            if (LoggedIn) await LoadListsAsync();
        });

        // The first connection attempt. On failure it starts the retry cycle through ShowOffline.
        await ConnectAsync();
    }

    private async Task ConnectAsync()
    {
        // Returning here does not stop _retryTimer, so an overlapping tick simply does nothing
        // this second.
        if (_connecting) return;
        _connecting = true;
        // The retry timer is stopped for the attempt and restarted by ShowOffline only if the
        // attempt fails.
        _retryTimer.Stop();
        RetryButton.IsEnabled = false;
        StatusText.Text = "Sunucuya bağlanıyor...";
        OfflineCountdown.Text = "Bağlanıyor...";
        // The ID label shows progress only until an identity exists; once known, the ID stays
        // visible while reconnecting.
        if (App.Identity == null) MyIdText.Text = "Bağlanıyor...";

        try
        {
            // The identity is loaded from storage, or registered with the server and saved when
            // none exists, so registration happens once per machine.
            if (App.Identity == null)
            {
                App.Identity = DeviceIdentity.Load() ?? await RegisterAsync();
            }
            // A token callback is passed instead of a value, so the channel reads the current
            // token (null when logged out) each time it needs it.
            await App.Signal.ConnectAsync(App.Identity, () => App.Api.Session?.Token);
            MyIdText.Text = App.Identity.FormattedCode;
            OfflineBanner.Visibility = Visibility.Collapsed;
            // A successful connect resets the backoff, so the next outage starts again at 15
            // seconds.
            _retryIndex = 0;
            StatusText.Text = "Hazır";
            // Auto-login only runs once the channel is up, because several follow-up steps
            // reconnect it with a token.
            if (!LoggedIn && !_autoLoginTried) await TryAutoLoginAsync();
            // Service and autostart setup happens after the first successful connection, since it
            // may reload the identity and reconnect.
            await EnsureBackgroundAsync();
        }
        catch (Exception ex)
        {
            // Registration, connection and auto-login errors all land here and start the countdown
            // to the next attempt.
            AppLog.Warn("Sunucuya bağlanılamadı: " + ConnectionErrors.Detail(ex));
            ShowOffline(ex);
        }
        finally
        {
            // Always cleared, so a later tick or click can start a new attempt.
            _connecting = false;
            RetryButton.IsEnabled = true;
        }
    }

    private void ShowOffline(Exception? ex)
    {
        OfflineTitle.Text = ConnectionErrors.FriendlyMessage(ex);
        // The detail line appears only when an exception is present, for example when the channel
        // dropped without one.
        OfflineDetail.Text = "Sunucu: " + App.Config.ServerUrl + (ex == null ? "" : "\n" + ConnectionErrors.Detail(ex));
        OfflineBanner.Visibility = Visibility.Visible;
        StatusText.Text = "Bağlantı yok";
        if (App.Identity == null) MyIdText.Text = "Bağlanıyor...";

        // Example: the first failure has _retryIndex 0 and waits 15 s; the fifth has index 4,
        // clamped to 3, and waits 120 s.
        int seconds = RetryDelays[Math.Min(_retryIndex, RetryDelays.Length - 1)];
        _retryIndex++;
        // The deadline is stored so the one-second ticks can show the remaining time and know when
        // to reconnect.
        _nextRetryAt = DateTime.Now.AddSeconds(seconds);
        UpdateCountdown();
        _retryTimer.Start();
    }

    private void UpdateCountdown()
    {
        // Rounds up so 14.2 seconds left shows "15", and clamps to 0 once the deadline has passed.
        int left = Math.Max(0, (int)Math.Ceiling((_nextRetryAt - DateTime.Now).TotalSeconds));
        OfflineCountdown.Text = $"{left} sn sonra tekrar denenecek";
    }

    private async Task RetryTickAsync()
    {
        // Ticks before the deadline only refresh the countdown text.
        if (DateTime.Now < _nextRetryAt)
        {
            UpdateCountdown();
            return;
        }
        // Past the deadline the attempt runs; ConnectAsync stops the timer itself.
        await ConnectAsync();
    }

    /// <summary>
    /// The manual Retry skips the remaining wait; ConnectAsync catches its own errors, so this
    /// async void handler does not throw.
    /// </summary>
    private async void Retry_Click(object sender, RoutedEventArgs e) => await ConnectAsync();

    /// <summary>Bağlantı yokken giriş/şifre gibi sunucu gerektiren işlemleri dener durdurur.</summary>
    private bool EnsureOnline()
    {
        // Server-bound actions check the live channel state, not the login state.
        if (App.Signal.IsConnected) return true;
        Toast("Sunucuya bağlı değilsiniz.");
        return false;
    }

    /// <summary>Pencerenin altında ~5 sn görünen bilgi satırı.</summary>
    public void Toast(string text)
    {
        // Showing a new toast restarts the five-second window. The handler is removed before being
        // added, so repeated toasts keep exactly one subscription.
        ToastText.Text = text;
        ToastBar.Visibility = Visibility.Visible;
        _toastTimer.Stop();
        _toastTimer.Tick -= HideToast;
        _toastTimer.Tick += HideToast;
        _toastTimer.Start();
    }

    private void HideToast(object? s, EventArgs e)
    {
        // Stopping the timer makes it one-shot until Toast starts it again.
        _toastTimer.Stop();
        ToastBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The new identity is saved before it is returned, so a crash after registration does not
    /// register the machine a second time.
    /// </summary>
    private static async Task<DeviceIdentity> RegisterAsync()
    {
        var reg = await App.Api.RegisterDeviceAsync();
        var id = new DeviceIdentity(reg.DeviceId, reg.DeviceCode, reg.DeviceSecret);
        id.Save();
        AppLog.Info("Yeni cihaz kaydı: " + reg.DeviceCode);
        return id;
    }

    // ---- Hazır (gelen bağlantı) ----

    private string _tempPassword = "";

    /// <summary>
    /// Six characters drawn uniformly with RandomNumberGenerator from a 31-character alphabet give
    /// 31^6, about 887 million, combinations.
    /// </summary>
    private void NewTempPassword()
    {
        // Karışmayacak karakterler (0/O, 1/I vb. yok).
        const string chars = "abcdefghjkmnpqrstuvwxyz23456789";
        _tempPassword = new string(Enumerable.Range(0, 6)
            .Select(_ => chars[System.Security.Cryptography.RandomNumberGenerator.GetInt32(chars.Length)]).ToArray());
        // Only the on-screen copy and _tempPassword hold the value. OnIncoming compares incoming
        // passwords against the field.
        MyPasswordText.Text = _tempPassword;
    }

    private void RefreshPassword_Click(object sender, RoutedEventArgs e) => NewTempPassword();

    /// <summary>
    /// Keeps the viewer label from acceptance until SessionStarted arrives; OnHostSessionStarted
    /// removes each entry when it uses it.
    /// </summary>
    private readonly Dictionary<Guid, string> _incomingNames = [];
    /// <summary>
    /// Decides on an incoming request in one of three ways: pre-authorized requests are accepted, a
    /// supplied password is compared, and otherwise the local user is asked.
    /// </summary>
    private async void OnIncoming(IncomingConnection m)
    {
        string? reason = null;
        bool accept;
        if (m.PreAuthorized)
        {
            accept = true; // ön yetki: sorulmadan bağlanır
        }
        else if (!string.IsNullOrEmpty(m.Password))
        {
            // FixedTimeEquals compares the UTF-8 bytes without stopping at the first difference.
            // Inputs of different lengths return false.
            accept = System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                System.Text.Encoding.UTF8.GetBytes(m.Password), System.Text.Encoding.UTF8.GetBytes(_tempPassword));
            if (!accept) reason = RejectReasons.BadPassword;
        }
        else
        {
            // The approval window is started before the server is notified, and that notification
            // is only awaited after the window is already up.
            var ask = ApprovalWindow.AskAsync(m.SessionId, ViewerLabel(m), 30);
            // Failing to send the "shown" notice is ignored so the local decision still goes
            // ahead.
            try { await App.Signal.ApprovalShownAsync(m.SessionId); } catch { } // sunucuya "onay penceresi gösterildi"
            accept = await ask;
            if (!accept) reason = RejectReasons.Rejected;
        }

        AppLog.Info($"Gelen bağlantı {m.ViewerUserName ?? m.ViewerDeviceCode}: {(accept ? "kabul" : "ret " + reason)} (ön yetki {m.PreAuthorized})");
        // An accepted connection is first offered to the Windows service with this process's
        // Windows session id. If the service takes it, this method returns without answering, and
        // the service starts the session.
        if (accept)
        {
            try
            {
                // Hizmet bağlıysa bağlantı ona devredilir.
                if (await App.Signal.DelegateToServiceAsync(m.SessionId, Process.GetCurrentProcess().SessionId))
                {
                    AppLog.Info($"Bağlantı hizmete devredildi (oturum {m.SessionId})");
                    return; // oturumu hizmet başlatır
                }
                // The service is not connected, so the UI continues below and answers the request
                // itself.
                AppLog.Info("Hizmet bağlı değil; bağlantıyı arayüz üstleniyor");
            }
            catch (Exception ex) { AppLog.Info("Hizmete devredilemedi (sunucu eski olabilir), arayüz üstleniyor: " + ex.Message); }
        }
        // Reached for every rejection and for accepted connections the UI keeps; a failed send is
        // only logged.
        try { await App.Signal.RespondAsync(m.SessionId, accept, reason); }
        catch (Exception ex) { AppLog.Warn("Yanıt gönderilemedi: " + ex.Message); }
        // The label is stored only for accepted requests handled here, keyed by session id, for
        // the host session that follows.
        if (accept) _incomingNames[m.SessionId] = ViewerLabel(m); // oturum başlayınca gösterilecek ad
        if (accept) StatusText.Text = "Bağlantı: " + (m.ViewerUserName ?? m.ViewerDeviceCode) + " bu bilgisayarı görüntülüyor";
    }

    /// <summary>
    /// Sunucu güncelleme bildirdi: açık oturum yoksa program güncelleme için yeniden açılır.
    /// Açık oturum varken bildirim yok sayılır; aynı sürüm iki kez kurulamadıysa yeniden açılmaz.
    /// </summary>
    private bool _updateRestartPending;
    /// <summary>
    /// Runs when the server announces an update. It relaunches the program so the pending version
    /// can install, unless a session is open or that version already failed twice.
    /// </summary>
    private async void RestartForUpdate()
    {
        // Any hosted session or open RemoteWindow defers the update; a pending restart also
        // ignores repeated notices.
        if (_updateRestartPending || _host != null || Application.Current.Windows.OfType<RemoteWindow>().Any())
        {
            AppLog.Info("Güncelleme bildirimi: açık oturum var, sonraki açılışta güncellenecek");
            return;
        }
        // The flag is set before the first await so notices arriving meanwhile are ignored. Each
        // early exit clears it so a later notice can try again.
        _updateRestartPending = true;
        // Önce bekleyen sürüm sağlıklı mı bak: bozuksa yeniden açmak fayda etmez, sonsuz döngüye neden olur.
        var info = await UpdateService.FetchAsync();
        if (info == null) { _updateRestartPending = false; AppLog.Info("Güncelleme bildirimi: indirilebilir güncelleme yok"); return; }
        // Two or more recorded failures for this version stop the relaunch, so a broken build
        // cannot cause an endless restart loop.
        if (UpdateService.Failures(info.Version).Count >= 2)
        { _updateRestartPending = false; AppLog.Warn("Güncelleme bildirimi: " + info.Version + " iki kez kurulamadı, otomatik yeniden açılmıyor"); return; }
        AppLog.Info("Sunucu güncelleme bildirdi; program güncelleme için yeniden açılıyor");
        // Önce bu kopya kapatılır, sonra yeni süreç başlatılır.
        try
        {
            // The new process is started through the shell and gets "--tray" when this window is
            // hidden, so it starts hidden too.
            var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true };
            if (!IsVisible) psi.ArgumentList.Add("--tray");
            // ExitApp disposes the tray icon and asks WPF to shut down; the call returns, so the
            // new process is still started below.
            ExitApp();
            Process.Start(psi);
        }
        catch (Exception ex) { AppLog.Warn("Güncelleme için yeniden açılamadı: " + ex.Message); }
    }

    /// <summary>
    /// Only the host side of a session is handled. Any previous host session is disposed first, so
    /// at most one exists.
    /// </summary>
    private void OnHostSessionStarted(SessionStarted m)
    {
        if (!m.IsHost) return;
        _host?.Dispose();
        // The stored viewer label is taken and removed; if none exists, for example after a
        // pre-authorized or service handover, "ID <code>" is shown.
        _incomingNames.Remove(m.SessionId, out var label);
        var sid = m.SessionId;
        _host = new HostSession(sid, label ?? "ID " + m.PeerDeviceCode, false);
        // The handler captures the session id in a local variable, so it ends the right session
        // even if _host is replaced later.
        _host.DisconnectRequested += async () =>
        {
            AppLog.Info("Host kullanıcısı bağlantıyı kesti");
            try { await App.Signal.EndSessionAsync(sid); } catch { }
        };
        // FileReceived may fire off the UI thread, so the status update is marshalled.
        _host.Files.FileReceived += path => Dispatcher.Invoke(() => StatusText.Text = "Dosya alındı: " + path);
    }

    /// <summary>Bağlanan tarafın gösterimi: "Ad (Firma)", "Ad" veya "ID 123 456 789".</summary>
    public static string ViewerLabel(IncomingConnection m)
        => m.ViewerUserName != null
            ? (string.IsNullOrWhiteSpace(m.ViewerCompany) ? m.ViewerUserName : $"{m.ViewerUserName} ({m.ViewerCompany})")
            : "ID " + m.ViewerDeviceCode;

    /// <summary>
    /// Any approval window for the ended session is closed, even if it was never accepted.
    /// </summary>
    private void OnSessionEnded(SessionEnded m)
    {
        ApprovalWindow.CloseFor(m.SessionId);
        // Ended sessions that are not the current host session leave _host untouched.
        if (_host == null || _host.SessionId != m.SessionId) return;
        _host.Dispose();
        _host = null;
        StatusText.Text = "Hazır";
    }

    // ---- Gözetimsiz erişim ----

    private async void SaveUnattended_Click(object sender, RoutedEventArgs e)
    {
        // The unattended password and company-trust flag are sent over the signal channel, so the
        // action needs a live connection.
        if (!EnsureOnline()) return;
        await Guard("Gözetimsiz erişim", async () =>
        {
            // A null reply is treated as success and replaced by the default confirmation text.
            string? msg = await App.Signal.SetUnattendedAsync(UnattendedPassword.Password, TrustCompanyCheck.IsChecked == true);
            MessageBox.Show(this, msg ?? "Gözetimsiz erişim ayarları kaydedildi.", "quaroRo Destek");
        });
    }

    // ---- Windows hizmeti ("her zaman erişim") ----

    private void RefreshServiceStatus()
    {
        // There are three texts: installed, not installed but installable (elevated or opted out),
        // and not installed while the app only runs from tray autostart.
        bool installed = Unattended.ServiceInstaller.IsInstalled;
        ServiceStatusText.Text = installed
            ? Unattended.ServiceInstaller.StatusText() + ". Program kapalıyken, kilit/giriş ekranında ve yönetici (UAC) pencerelerinde de bağlanılabilir."
            : Native.Win32.IsCurrentProcessElevated() || _ui.BackgroundOptOut
                ? "Kurulu değil. Kurulursa program kapalıyken de (bilgisayar açık olduğu sürece) bağlanılabilir."
                : "Kurulu değil (yönetici yetkisi yok). Program oturum açılışında tepside başlar; kapatılsa da tepside çalışır.";
        // When the service is installed the same button reinstalls it; the uninstall button is
        // shown only then.
        InstallServiceButton.Content = installed ? "Güncelle / yeniden kur" : "Kur";
        UninstallServiceButton.Visibility = installed ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void InstallService_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Bu bilgisayara her zaman erişim için quaroRo Destek Windows hizmeti olarak kurulacak (yönetici onayı istenir).\n\n" +
                "• Program kapalıyken, oturum açılmamışken ve kilit ekranında da bağlanılabilir.\n" +
                "• Şifresiz bağlantı isteklerinde ekranda onay sorulur; şirket erişimi veya sabit şifre ile onaysız bağlanılır.\n" +
                "• Bağlantı sırasında ekranın köşesinde bilgi kutusu görünür.\n\nDevam edilsin mi?",
                "Windows ile başlat", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // The button stays disabled until the finally block, so only one elevation prompt runs at
        // a time.
        InstallServiceButton.IsEnabled = false;
        // The opt-out is cleared and saved before elevation, so it stays cleared even if consent
        // is refused.
        _ui.BackgroundOptOut = false; // kullanıcı kurulum istedi: arka plan kapatma tercihi kalkar
        _ui.Save();
        try
        {
            int code = await Unattended.ServiceInstaller.RunElevatedAsync(["--install-service", "--server", App.Config.ServerUrl]);
            AppLog.Info($"Hizmet kurulumu çıkış kodu {code}");
            // -1 from the elevated run means the user refused the UAC prompt.
            if (code == -1)
            {
                MessageBox.Show(this, "Yönetici onayı verilmedi; hizmet kurulmadı.", "Windows ile başlat");
                return;
            }
            // Other failure codes return silently; the finally block still re-enables the button
            // and refreshes the status.
            if (code != 0) return; // kurulum başarısız
            // Installing may change the stored identity; the toast then shows whatever ID is
            // current.
            await ReloadIdentityAsync();
            Toast("Hizmet kuruldu. Bu bilgisayarın ID'si: " + App.Identity!.FormattedCode);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Hizmet kurulamadı");
        }
        finally
        {
            InstallServiceButton.IsEnabled = true;
            RefreshServiceStatus();
        }
    }

    private async void UninstallService_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Hizmet kaldırılsın mı? Program kapalıyken bu bilgisayara artık bağlanılamaz. (ID değişmez.)",
                "Windows ile başlat", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Uninstall needs elevation as well and uses the same exit-code meanings as install.
        int code = await Unattended.ServiceInstaller.RunElevatedAsync(["--uninstall-service"]);
        if (code == -1) MessageBox.Show(this, "Yönetici onayı verilmedi.", "Windows ile başlat");
        else if (code != 0) MessageBox.Show(this, $"Hizmet kaldırılamadı (çıkış kodu {code}).", "Windows ile başlat");
        else
        {
            // After a successful uninstall the opt-out keeps EnsureBackgroundAsync from offering
            // the service or setting autostart again.
            _ui.BackgroundOptOut = true; // kullanıcı kaldırdı: program kendiliğinden arka plana alınmasın
            _ui.Save();
            Autostart.Remove(); // oturum açılışındaki otomatik başlatma da kaldırılır
        }
        // Runs after every answer, including refusal and failure.
        RefreshServiceStatus();
    }

    /// <summary>Hizmet kurulumu ID'yi değiştirmiş olabilir: yeni ID varsa gösterilir ve açık oturum yoksa
    /// sunucuya yeni ID ile yeniden bağlanılır.</summary>
    private async Task ReloadIdentityAsync()
    {
        // Nothing changes when no identity is stored or the stored one equals the current one
        // under DeviceIdentity's == operator.
        var fresh = DeviceIdentity.Load();
        if (fresh == null || fresh == App.Identity) return;
        App.Identity = fresh;
        MyIdText.Text = fresh.FormattedCode;
        // The channel reconnects under the new ID only when no session is hosted; otherwise only
        // the label changes.
        if (_host == null) await App.Signal.ConnectAsync(App.Identity, () => App.Api.Session?.Token);
    }

    /// <summary>Ortak hata kalkanı: hiçbir tıklama uygulamayı sessizce çökertmemeli.</summary>
    private async Task Guard(string title, Func<Task> action)
    {
        // Exceptions are logged and shown as a warning box with a friendly message and the detail,
        // so async void handlers do not crash the app.
        try { await action(); }
        catch (Exception ex)
        {
            AppLog.Error(title, ex);
            MessageBox.Show(this, ConnectionErrors.FriendlyMessage(ex) + "\n\nAyrıntı: " + ConnectionErrors.Detail(ex), title,
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // ---- Bağlan (karşı ID + şifre) ----

    private void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureOnline()) return;
        // Spaces are removed for the code, so "123 456 789" becomes "123456789". The dialog title
        // keeps the typed form, trimmed.
        string code = TargetIdText.Text.Replace(" ", "");
        if (code.Length == 0) { TargetIdText.Focus(); return; }
        // A manual connect always starts right away, with whatever password was typed, including
        // an empty one.
        OpenConnectDialog(code, TargetIdText.Text.Trim(), TargetPassword.Password, autoStart: true, openFiles: false);
    }

    private void OpenConnectDialog(string code, string title, string? password, bool autoStart, bool openFiles, string? error = null)
    {
        // The dialog is modeless and owned by this window; several can be open at once.
        var dlg = new ConnectDialog(code, title, password, autoStart, openFiles, error) { Owner = this };
        // Each successful connection in the dialog opens its own RemoteWindow.
        dlg.Connected += (sid, t, files) => new RemoteWindow(sid, t, files).Show();
        dlg.Show();
    }

    /// <summary>
    /// Default uses a remembered password; Password and Approval ignore it and open the connect
    /// dialog.
    /// </summary>
    public enum ConnectMode { Default, Password, Approval } // Hatırlanan / Şifre / Kullanıcı onayı ile

    /// <summary>Listedeki cihaza bağlan: programda hatırlanan şifre varsa onu kullanır (yoksa diyalog açılır).</summary>
    private async Task ConnectToDeviceAsync(SavedDeviceDto d, bool openFiles, ConnectMode mode = ConnectMode.Default)
    {
        // Offline devices are rejected before the server check, with no network call.
        string title = d.DisplayName + " (" + d.DeviceCode + ")";
        if (!d.IsOnline) { Toast(d.DisplayName + " şu anda kapalı."); return; }
        if (!EnsureOnline()) return;

        // Only Default mode looks up a stored password for the device code.
        string? remembered = mode == ConnectMode.Default ? DevicePasswords.Get(d.DeviceCode) : null;
        // Şifre hatırlanmamış firma cihazına kullanıcı onayıyla bağlanılır.
        if (remembered == null && mode == ConnectMode.Default && d.CompanyName != null) mode = ConnectMode.Approval;
        // Without a password the dialog opens. It starts by itself only in Approval mode, so
        // Password mode waits for the user to type one.
        if (remembered == null)
        {
            // Hatırlanan şifre yoksa bağlantı ekranı yine de açılır: oradan Şifre veya Kullanıcı onayı ile bağlanılır.
            OpenConnectDialog(d.DeviceCode, title, null, autoStart: mode == ConnectMode.Approval, openFiles);
            return;
        }

        StatusText.Text = d.DisplayName + ": bağlanıyor...";
        try
        {
            // With a remembered password the request is sent directly and the dialog is skipped
            // when it succeeds.
            var result = await App.Signal.RequestConnectAsync(d.DeviceCode, remembered);
            AppLog.Info("Bağlantı isteği " + d.DeviceCode + " (hatırlanan şifre): " + (result.Success ? "başarılı" : result.Error));
            if (result.Success)
            {
                // The session id is non-null on success.
                new RemoteWindow(result.SessionId!.Value, title, openFiles).Show();
            }
            else if (result.Error?.StartsWith(RejectReasons.Message(RejectReasons.BadPassword)) ?? false)
            {
                // A reply starting with the bad-password message means the stored password is
                // stale, so the dialog opens with a notice and an empty password.
                OpenConnectDialog(d.DeviceCode, title, null, autoStart: false, openFiles, "Hatırlanan şifre artık geçerli değil.");
            }
            else Toast(d.DisplayName + ": " + result.Error);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Bağlantı isteği " + d.DeviceCode + ": " + ConnectionErrors.Detail(ex));
            Toast(d.DisplayName + ": " + ConnectionErrors.FriendlyMessage(ex));
        }
        finally
        {
            // The status line returns to the channel state whether the request succeeded, failed
            // or threw.
            StatusText.Text = App.Signal.IsConnected ? "Hazır" : "Bağlantı yok";
        }
    }

    private void LoginPassword_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter in the password box acts like pressing the login button.
        if (e.Key == Key.Enter) Login_Click(sender, e);
    }

    private void Target_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Enter is marked handled here, so the key does not also reach other handlers.
        if (e.Key == Key.Enter) { e.Handled = true; Connect_Click(sender, e); }
    }

    // ---- Giriş ----

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureOnline()) return;
        // Both fields must be filled; the email is checked for whitespace only and the password
        // for length.
        if (string.IsNullOrWhiteSpace(EmailText.Text) || LoginPassword.Password.Length == 0)
        {
            MessageBox.Show(this, "E-posta ve şifreyi girin.", "Giriş");
            return;
        }
        // The button is re-enabled in finally, even when Guard reports an error or the login is
        // refused.
        LoginButton.IsEnabled = false;
        try
        {
            await Guard("Giriş", async () =>
            {
                bool remember = RememberCheck.IsChecked == true;
                // A false result shows the server's login error if it gave one, otherwise a
                // generic message.
                if (!await App.Api.LoginAsync(EmailText.Text.Trim(), LoginPassword.Password, remember))
                {
                    MessageBox.Show(this, App.Api.LoginError ?? "E-posta veya şifre hatalı.", "Giriş");
                    return;
                }
                // The password box is cleared only on success. The saved login is replaced with
                // the trimmed email, the remember flag and the session's refresh token.
                LoginPassword.Clear();
                _saved = new SavedLogin { Email = EmailText.Text.Trim(), RememberMe = remember, RefreshToken = App.Api.Session!.RefreshToken };
                _saved.Save();
                await AfterLoginAsync();
            });
        }
        finally
        {
            LoginButton.IsEnabled = true;
        }
    }

    /// <summary>Program açılışta: kayıtlı oturumdan sessizce giriş yapar. Kayıtlı oturum geçersizse onu siler.</summary>
    private async Task TryAutoLoginAsync()
    {
        // Without a stored token there is nothing to try, so the attempt counts as done.
        if (string.IsNullOrEmpty(_saved.RefreshToken)) { _autoLoginTried = true; return; }
        StatusText.Text = "Giriş yapılıyor...";
        var result = await App.Api.RefreshAsync(_saved.RefreshToken);
        // The token is kept on a network error and the flag stays false, so the next successful
        // ConnectAsync retries.
        if (result == ApiClient.RefreshResult.NetworkError)
        {
            AppLog.Warn("Otomatik giriş: sunucuya ulaşılamadı, sonra denenecek");
            return; // bağlantı kurulunca tekrar denenir
        }
        _autoLoginTried = true;
        // A rejected token is cleared and saved, so auto-login does not try it again.
        if (result == ApiClient.RefreshResult.Invalid)
        {
            AppLog.Info("Otomatik giriş: kayıtlı oturum geçersiz (süresi dolmuş, çıkış yapılmış veya şifre değişmiş)");
            _saved.RefreshToken = null;
            _saved.Save();
            StatusText.Text = "Hazır";
            return;
        }
        // The refresh returns a new session, whose refresh token replaces the stored one.
        _saved.RefreshToken = App.Api.Session!.RefreshToken;
        _saved.Save();
        AppLog.Info("Otomatik giriş yapıldı");
        await Guard("Giriş", AfterLoginAsync);
    }

    /// <summary>Giriş yapılmış durumdayken liste yenilenir; eskiyen oturum da yenilenir.</summary>
    private async Task PeriodicRefreshAsync()
    {
        // Runs every minute but does nothing while logged out or disconnected.
        if (!LoggedIn || !App.Signal.IsConnected) return;
        try
        {
            // 10 saati geçen oturum, süresi dolmadan yenilenir.
            if (DateTime.UtcNow - App.Api.SessionIssuedAt > TimeSpan.FromHours(10) && !string.IsNullOrEmpty(_saved.RefreshToken) && _host == null)
            {
                // Example: a session issued 10 h 5 min ago is refreshed when no session is hosted,
                // and the channel reconnects so it carries the new token.
                if (await App.Api.RefreshAsync(_saved.RefreshToken) == ApiClient.RefreshResult.Success)
                {
                    _saved.RefreshToken = App.Api.Session!.RefreshToken;
                    _saved.Save();
                    await App.Signal.ConnectAsync(App.Identity!, () => App.Api.Session?.Token);
                }
            }
            // The lists are reloaded on every tick; errors are only logged and the next tick tries
            // again.
            await LoadListsAsync();
        }
        catch (Exception ex) { AppLog.Warn("Liste yenilenemedi: " + ex.Message); }
    }

    /// <summary>
    /// Switches the window into its logged-in layout, reconnects with the token and loads the
    /// lists. Errors propagate to the caller's Guard.
    /// </summary>
    private async Task AfterLoginAsync()
    {
        LoginPanel.Visibility = Visibility.Collapsed;
        DeviceTree.Visibility = UserPanel.Visibility = ListTools.Visibility = ListHint.Visibility = Visibility.Visible;
        // Shows the session's display name and role name in the user panel.
        UserNameText.Text = App.Api.Session!.DisplayName + " (" + UserRoles.Name(App.Api.Session.Role) + ")";
        // Users is shown to admins and Companies only to system admins.
        UsersButton.Visibility = App.Api.IsAdmin ? Visibility.Visible : Visibility.Collapsed;
        CompaniesButton.Visibility = App.Api.IsSystemAdmin ? Visibility.Visible : Visibility.Collapsed;
        // Reconnecting attaches the new token to the channel; it is skipped while a session is
        // hosted so that session is not dropped.
        if (_host == null) await App.Signal.ConnectAsync(App.Identity!, () => App.Api.Session?.Token);
        await LoadListsAsync();
        // The timer starts only after the first load, so the first refresh comes a minute later.
        _listTimer.Start(); // liste dakikada bir yenilenir
        StatusText.Text = "Hazır";
    }

    private void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        new ChangePasswordWindow { Owner = this }.ShowDialog();
        // The change-password dialog may have stored a new refresh token, so the saved login is
        // reloaded after it closes.
        _saved = SavedLogin.Load(); // şifre değişince kayıtlı oturum yenilenmiş olabilir
    }

    /// <summary>
    /// Reports opens modeless; Companies and Users below open as modal dialogs.
    /// </summary>
    private void Reports_Click(object sender, RoutedEventArgs e) => new ReportsWindow { Owner = this }.Show();

    private void Companies_Click(object sender, RoutedEventArgs e) => new CompaniesWindow { Owner = this }.ShowDialog();

    private void Users_Click(object sender, RoutedEventArgs e) => new UsersWindow { Owner = this }.ShowDialog();

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        // The timer is stopped first, so no periodic refresh runs against a session that is
        // ending.
        _listTimer.Stop();
        UsersButton.Visibility = Visibility.Collapsed;
        CompaniesButton.Visibility = Visibility.Collapsed;
        // The server logout receives the stored refresh token, which may be null.
        await App.Api.LogoutAsync(_saved.RefreshToken);
        _saved.RefreshToken = null; // çıkış yapıldı: otomatik giriş yapılmasın
        _saved.Save();
        // The lists and tree are cleared, so no data from the old account stays visible.
        _devices = [];
        _colleagues = [];
        DeviceTree.ItemsSource = null;
        LoginPanel.Visibility = Visibility.Visible;
        DeviceTree.Visibility = UserPanel.Visibility = ListTools.Visibility = ListHint.Visibility = Visibility.Collapsed;

        // The channel reconnects with a null token so it drops the login, unless a session is
        // hosted. A failure shows the offline banner and starts retries.
        if (App.Identity != null && _host == null)
        {
            try
            {
                await App.Signal.ConnectAsync(App.Identity, () => null);
            }
            catch (Exception ex)
            {
                ShowOffline(ex);
            }
        }
    }

    private async Task LoadListsAsync()
    {
        // A failure loading devices propagates to the caller. A failure loading colleagues is only
        // logged and keeps the previous list.
        _devices = await App.Api.GetSavedDevicesAsync();
        try { _colleagues = await App.Api.GetColleaguesAsync(); }
        catch (Exception ex) { AppLog.Warn("Yetkililer alınamadı: " + ex.Message); }
        RebuildTree();
    }

    // ---- Liste ağacı ----

    /// <summary>Cihazın müşteri adı; yoksa grup adı, o da yoksa "Diğer".</summary>
    private static string CustomerOf(SavedDeviceDto d)
        => !string.IsNullOrWhiteSpace(d.CustomerName) ? d.CustomerName!.Trim()
            : !string.IsNullOrWhiteSpace(d.GroupName) ? d.GroupName!.Trim()
            : "Diğer";

    /// <summary>
    /// Builds every tree root from the cached lists: one for devices without a company, one per
    /// company, and a colleagues root. It then sets them as the tree's source.
    /// </summary>
    private void RebuildTree()
    {
        if (!LoggedIn) return;
        // One culture-aware, case-insensitive comparer is used for both grouping and sorting, so
        // "abc" and "ABC" end up in the same group.
        var cmp = StringComparer.CurrentCultureIgnoreCase;
        string q = SearchText.Text.Trim();
        bool showOffline = ShowOfflineCheck.IsChecked == true;

        // Filtreden geçenleri topla; arama metni varsa tüm gruplar açık görünür.
        bool Match(SavedDeviceDto d) => q.Length == 0
            || CustomerOf(d).Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || d.DisplayName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || d.DeviceCode.Contains(q.Replace(" ", ""))
            || (d.GroupName?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false)
            || d.MachineName.Contains(q, StringComparison.CurrentCultureIgnoreCase);

        // While a search is active every node is open; otherwise a node is open unless its key is
        // in CollapsedGroups.
        bool Expanded(TreeNode n) => q.Length > 0 || !_ui.CollapsedGroups.Contains(n.Key);
        void TrackExpansion(TreeNode n)
        {
            // The initial state is applied before the callback is assigned.
            n.InitExpanded(Expanded(n));
            n.ExpandedChanged = OnNodeExpanded; // kullanıcı açıp kapatınca hatırlanır
        }

        // Groups the given devices under customer nodes, sorted by customer name, and accumulates
        // the counts into the root.
        RootNode BuildRoot(string key, string title, IEnumerable<SavedDeviceDto> devs)
        {
            var root = new RootNode(key, title);
            TrackExpansion(root);
            foreach (var g in devs.GroupBy(CustomerOf, cmp).OrderBy(g => g.Key, cmp))
            {
                // Total and Online count the whole group before filtering, so headers keep full
                // counts while the list is filtered.
                var cust = new CustomerNode(g.Key, key) { Total = g.Count(), Online = g.Count(d => d.IsOnline) };
                TrackExpansion(cust);
                // Offline devices are hidden unless shown, only search matches are kept, and
                // online devices come first, then by name.
                foreach (var d in g.Where(d => (showOffline || d.IsOnline) && Match(d))
                    .OrderByDescending(d => d.IsOnline).ThenBy(d => d.DisplayName, cmp))
                {
                    cust.Devices.Add(new DeviceNode(d));
                }
                root.Total += cust.Total;
                root.Online += cust.Online;
                // Example: with a search that matches nothing in a group, that customer node is
                // dropped; with "show offline" on and no search, empty customers still appear.
                if (cust.Devices.Count > 0 || (showOffline && q.Length == 0)) root.Children.Add(cust);
            }
            return root;
        }

        // The root keys are saved in CollapsedGroups; company roots use "firma:" plus the company
        // name as their key.
        var myRoot = BuildRoot("müşteriler", "Müşteriler", _devices.Where(d => d.CompanyName == null));
        var companyRoots = _devices.Where(d => d.CompanyName != null)
            .GroupBy(d => d.CompanyName!, cmp).OrderBy(g => g.Key, cmp)
            .Select(g => BuildRoot("firma:" + g.Key, g.Key + " — müşteriler", g)).ToList();

        // Yetkililer: kullanıcı listesi.
        var usrRoot = new RootNode("yetkililer", "Yetkililer");
        TrackExpansion(usrRoot);
        // These three values decide which colleagues are listed flat and which are grouped by
        // company.
        bool sys = App.Api.IsSystemAdmin;
        int? myCompany = App.Api.Session?.CompanyId;
        int? myUser = App.Api.Session?.UserId;
        bool UserMatch(ColleagueDto u) => q.Length == 0
            || u.DisplayName.Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || (u.CompanyName?.Contains(q, StringComparison.CurrentCultureIgnoreCase) ?? false);
        // Non-system admins list every colleague flat. System admins list only colleagues without
        // a company or in their own company flat.
        bool IsOwnCompany(ColleagueDto u) => !sys || u.CompanyId == null || u.CompanyId == myCompany;
        foreach (var u in _colleagues.Where(IsOwnCompany).Where(UserMatch))
            usrRoot.Children.Add(new UserNode(u, sys && u.Id != myUser));
        if (sys)
        {
            // Colleagues in other companies are grouped by company name, with "-" when the name is
            // missing.
            foreach (var g in _colleagues.Where(u => u.CompanyId != null && u.CompanyId != myCompany)
                .GroupBy(u => u.CompanyName ?? "-", cmp).OrderBy(g => g.Key, cmp))
            {
                var sub = new CompanyUsersNode(g.Key) { Total = g.Count(), Online = g.Count(u => u.IsOnline) };
                TrackExpansion(sub);
                foreach (var u in g.Where(UserMatch)) sub.Users.Add(new UserNode(u, true));
                // Company subgroups appear only when at least one member matches the search.
                if (sub.Users.Count > 0) usrRoot.Children.Add(sub);
            }
        }
        // Root counts cover all colleagues regardless of search and company filters.
        usrRoot.Total = _colleagues.Count;
        usrRoot.Online = _colleagues.Count(u => u.IsOnline);

        var roots = new List<object> { myRoot };
        roots.AddRange(companyRoots);
        roots.Add(usrRoot);
        DeviceTree.ItemsSource = roots;

        // The hint depends only on the own-devices root: empty list, nothing online while offline
        // devices are hidden, or usage help.
        ListHint.Text = myRoot.Total == 0
            ? "Listeniz boş. \"+ Cihaz ekle\" ile karşı bilgisayarın ID'sini ekleyin."
            : (!showOffline && myRoot.Online == 0)
                ? "Şu anda açık bilgisayar yok. Kapalı olanları görmek için \"Kapalı bilgisayarları da göster\"i işaretleyin."
                : "Bağlanmak için cihaza çift tıklayın. Sağ tık: dosya gönder/al, düzenle, kaldır.";
        // Yetkililer'e çift tıklayınca kullanıcının açık bilgisayarına bağlantı isteği gider.
        if (sys) ListHint.Text += " Yetkililer: programı açık bir kullanıcıya çift tıklayınca bilgisayarına bağlantı isteği gider.";
    }

    private void OnNodeExpanded(TreeNode n, bool expanded)
    {
        // Expansion changes during a search are not saved, since a search opens every node.
        if (SearchText.Text.Trim().Length > 0) return; // arama sırasındaki otomatik açılış ayarlara yazılmaz
        // Keys of collapsed nodes are stored, so nodes that never appear in the set stay open by
        // default.
        if (expanded) _ui.CollapsedGroups.Remove(n.Key);
        else _ui.CollapsedGroups.Add(n.Key);
        _ui.Save();
    }

    // Sunucudan gelen çevrimiçi/kapalı bildirimi.
    private void OnDeviceStatus(DeviceStatusChanged m)
    {
        // Every entry with the device id gets a record copy with the new state. The tree is
        // rebuilt only when a state actually changed.
        bool changed = false;
        for (int i = 0; i < _devices.Count; i++)
            if (_devices[i].DeviceId == m.DeviceId && _devices[i].IsOnline != m.IsOnline)
            { _devices[i] = _devices[i] with { IsOnline = m.IsOnline }; changed = true; }
        if (changed) RebuildTree();
    }

    private void OnUserStatus(UserStatusChanged m)
    {
        // Only the first colleague with the user id is updated. Unknown users or an unchanged
        // state are ignored.
        int i = _colleagues.FindIndex(u => u.Id == m.UserId);
        if (i < 0 || _colleagues[i].IsOnline == m.IsOnline) return;
        _colleagues[i] = _colleagues[i] with { IsOnline = m.IsOnline };
        RebuildTree();
    }

    /// <summary>
    /// Each keystroke rebuilds the whole tree from the cached lists, with no server call.
    /// </summary>
    private void Search_TextChanged(object sender, TextChangedEventArgs e) => RebuildTree();

    private void ShowOffline_Changed(object sender, RoutedEventArgs e)
    {
        // The checkbox state is saved so the next start restores it in InitAsync.
        _ui.ShowOffline = ShowOfflineCheck.IsChecked == true;
        _ui.Save();
        RebuildTree();
    }

    private DeviceNode? SelectedDevice => DeviceTree.SelectedItem as DeviceNode;

    // Sağ tıklanan öğe seçilsin (menü o öğe için açılsın).
    private void DeviceTree_PreviewRightDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Walks up the visual tree from the clicked element to its TreeViewItem and selects it, so
        // the context menu acts on the node under the cursor.
        var src = e.OriginalSource as DependencyObject;
        while (src != null && src is not TreeViewItem) src = System.Windows.Media.VisualTreeHelper.GetParent(src);
        if (src is TreeViewItem item) { item.IsSelected = true; item.Focus(); }
    }

    private void DeviceTree_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var d = SelectedDevice;
        bool sel = d != null;
        // Connect, files and update entries are enabled only for a selected online device; with no
        // selection they are disabled.
        MenuConnect.IsEnabled = MenuConnectPassword.IsEnabled = MenuConnectApproval.IsEnabled = MenuFiles.IsEnabled = MenuUpdate.IsEnabled = d?.Dto.IsOnline ?? false;
        // Edit and delete are enabled only for devices without a company name.
        MenuEdit.IsEnabled = MenuDelete.IsEnabled = sel && d!.Dto.CompanyName == null; // firma cihazı düzenlenemez/kaldırılamaz
        // Handling the event with nothing selected keeps the menu from opening.
        if (!sel) e.Handled = true; // hiçbir şey seçili değilken boş menü gösterme
    }

    private async void DeviceUpdate_Click(object sender, RoutedEventArgs e)
    {
        var d = SelectedDevice;
        if (d == null || !EnsureOnline()) return;
        await Guard("Güncelleme isteği gönderilemedi", async () =>
        {
            // The server's reply text is logged and shown as is.
            string res = await App.Signal.RequestDeviceUpdateAsync(d.Dto.DeviceId);
            AppLog.Info("Cihaz güncelleme isteği " + d.Dto.DeviceCode + ": " + res);
            MessageBox.Show(this, res, d.Dto.DisplayName + " güncelleme", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private async void DeviceUpdateAll_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureOnline()) return;
        if (MessageBox.Show(this, "Listenizdeki, çevrimiçi ve eski sürümdeki tüm cihazlara güncelleme gönderilsin mi?\nCihazlar kullanıcıya sormadan güncellenip yeniden bağlanır; açık uzak bağlantısı olanlar bağlantı bitince güncellenir.",
            "Toplu güncelleme", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        await Guard("Güncelleme isteği gönderilemedi", async () =>
        {
            // The server returns how many devices were asked to update; 0 gets its own message.
            int n = await App.Signal.RequestUpdateAllAsync();
            AppLog.Info($"Toplu güncelleme isteği: {n} cihaz");
            MessageBox.Show(this, n == 0 ? "Eski sürümde çevrimiçi cihaz yok." : $"{n} cihaza güncelleme isteği gönderildi.",
                "Toplu güncelleme", MessageBoxButton.OK, MessageBoxImage.Information);
        });
    }

    private async void DeviceTree_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Boş alana çift tık hiçbir şey yapmasın.
        var src = e.OriginalSource as DependencyObject;
        // A click that is not inside a tree item container, for example on empty space, is
        // ignored.
        if (src != null && ItemsControl.ContainerFromElement(DeviceTree, src) == null) return;
        // A device node connects in Default mode. Otherwise a colleague node is used, but only
        // when it allows requests.
        if (SelectedDevice is { } d) { e.Handled = true; await ConnectToDeviceAsync(d.Dto, openFiles: false); return; }
        if (DeviceTree.SelectedItem is UserNode un && un.CanRequest) { e.Handled = true; await RequestUserConnectAsync(un.User); }
    }

    /// <summary>Yetkililer listesindeki çalışana bağlantı isteği: programı açık cihazına gider,
    /// kişi kabul ederse bağlantı kurulur.</summary>
    private async Task RequestUserConnectAsync(ColleagueDto u)
    {
        if (!EnsureOnline()) return;
        // The colleague list is reloaded at request time, so the online state checked below is
        // current. If loading fails, the cached list is used.
        try { _colleagues = await App.Api.GetColleaguesAsync(); RebuildTree(); } // talep anındaki canlı durum
        catch (Exception ex) { AppLog.Warn("Yetkililer alınamadı: " + ex.Message); }
        // Falls back to the passed entry if the user is not in the reloaded list.
        var fresh = _colleagues.FirstOrDefault(x => x.Id == u.Id) ?? u;
        string title = fresh.CompanyName != null ? fresh.DisplayName + " (" + fresh.CompanyName + ")" : fresh.DisplayName;
        // A request needs the user online and with a known device code.
        if (!fresh.IsOnline || fresh.DeviceCode == null) { Toast(title + ": programı şu anda açık değil."); return; }
        if (MessageBox.Show(this, title + " kullanıcısının bilgisayarına bağlantı isteği gönderilsin mi?\n\nKişi isteği kabul ederse bağlantı kurulur.",
            "Bağlantı isteği", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        AppLog.Info($"Kullanıcıya bağlantı isteği: {fresh.Id} -> {fresh.DeviceCode}");
        // The dialog opens with no password and starts at once, so the request goes out as an
        // approval request.
        OpenConnectDialog(fresh.DeviceCode, title, null, autoStart: true, openFiles: false);
    }

    private async void DeviceConnect_Click(object sender, RoutedEventArgs e)
    {
        // The context-menu handlers below differ only in mode and in whether the file view opens.
        if (SelectedDevice is { } d) await ConnectToDeviceAsync(d.Dto, openFiles: false);
    }

    private async void DeviceConnectPassword_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedDevice is { } d) await ConnectToDeviceAsync(d.Dto, openFiles: false, mode: ConnectMode.Password);
    }

    private async void DeviceConnectApproval_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedDevice is { } d) await ConnectToDeviceAsync(d.Dto, openFiles: false, mode: ConnectMode.Approval);
    }

    private async void DeviceFiles_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedDevice is { } d) await ConnectToDeviceAsync(d.Dto, openFiles: true);
    }

    /// <summary>
    /// Customer names, or group names when there is none, of the user's own devices, with empty
    /// names dropped; duplicates are left in.
    /// </summary>
    private IEnumerable<string> KnownCustomers()
        => _devices.Where(d => d.CompanyName == null).Select(d => d.CustomerName ?? d.GroupName ?? "").Where(s => s.Length > 0);

    private async void AddDevice_Click(object sender, RoutedEventArgs e)
    {
        // A null device opens the edit window in add mode.
        var dlg = new DeviceEditWindow(KnownCustomers(), null) { Owner = this };
        // The list is reloaded only when the dialog closes with true; load errors are reported by
        // Guard.
        if (dlg.ShowDialog() == true) await Guard("Liste", LoadListsAsync);
    }

    private async void DeviceEdit_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedDevice is not { } d) return;
        var dlg = new DeviceEditWindow(KnownCustomers(), d.Dto) { Owner = this };
        if (dlg.ShowDialog() == true) await Guard("Liste", LoadListsAsync);
    }

    private async void DeviceDelete_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedDevice is not { } d) return;
        // Devices with company scope get an extra note that removal affects everyone in the
        // company.
        string companyNote = d.Dto.Visibility == DeviceScope.Company ? "\nŞirket cihazıdır: şirketteki herkesin listesinden kaldırılır." : "";
        if (MessageBox.Show(this, $"{d.Dto.DisplayName} listeden kaldırılsın mı?{companyNote}",
            "Onay", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        await Guard("Cihaz kaldırılamadı", async () =>
        {
            // The saved entry is deleted by its own id, not the device id, and the list is then
            // reloaded.
            await App.Api.DeleteSavedDeviceAsync(d.Dto.Id);
            await LoadListsAsync();
        });
    }
}

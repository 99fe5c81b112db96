using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Destek.Client.Windows.Services;
using Destek.Shared;

namespace Destek.Client.Windows.Views;

/// <summary>
/// Karşı bilgisayarın ekranı (izleyici). Gelen JPEG kareler pencereye sığdırılarak gösterilir; fare ve klavye
/// karşıya gider. Araç çubuğu: dosyalar, sohbet, Ctrl+Alt+Del, yeniden başlatma, bağlantıyı kesme.
/// Pencereye bırakılan dosyalar gönderilir; pano metni iki yönlü, karşıda kopyalanan dosyalar "İndir" ile alınır.
/// Pencere kapanınca oturum biter.
/// </summary>
public partial class RemoteWindow : Window
{
    private readonly Guid _sessionId;
    private readonly string _title;

    private FileManagerWindow? _files;
    private ChatWindow? _chat;
    private List<ClipFile>? _hostFiles; // karşıda kopyalanan, indirilmeyi bekleyen dosyalar

    private bool _ended;      // oturum bitti (sunucu bildirdi ya da biz bitirdik)
    private bool _closed;
    private bool _restarting; // karşı bilgisayar yeniden başlatılıyor, geri gelmesi bekleniyor

    // Görüntü: gelen kareler arka planda çözülür; çözücü yetişemezse yalnızca en son kare çözülür.
    private byte[]? _nextFrame;
    private int _decoding;
    private bool _decodeErrorLogged;
    private int _frameWidth, _frameHeight;

    // Fare hareketleri seyreltilir: en fazla 30 ms'de bir gönderilir, arada kalan son konum zamanlayıcıyla gider.
    private static readonly TimeSpan MoveInterval = TimeSpan.FromMilliseconds(30);
    private readonly Stopwatch _sinceMove = Stopwatch.StartNew();
    private readonly DispatcherTimer _moveTimer = new() { Interval = MoveInterval };
    private (int X, int Y)? _pendingMove;

    private readonly HashSet<ushort> _keysDown = [];

    // Pano: yerel metin değişince karşıya gider; karşıdan gelen metin geri gönderilmez.
    private readonly DispatcherTimer _clipTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private string? _lastClipText;
    private const int MaxClipText = 1_000_000; // sunucunun ileti sınırını aşmasın

    private bool _sendErrorLogged;

    public RemoteWindow(Guid sessionId, string title, bool openFiles)
    {
        InitializeComponent();
        _sessionId = sessionId;
        _title = title;
        Title = title + " - quaroRo Destek";

        _moveTimer.Tick += (_, _) =>
        {
            _moveTimer.Stop();
            if (_pendingMove is { } p) SendMove(p.X, p.Y);
        };
        _lastClipText = ReadClipboardText(); // yalnızca bundan sonraki değişiklikler gönderilir
        _clipTimer.Tick += (_, _) => CheckClipboard();

        App.Signal.PacketReceived += OnPacket;
        App.Signal.SessionEnded += OnSessionEnded;

        Loaded += (_, _) =>
        {
            _clipTimer.Start();
            Screen.Focus();
            if (openFiles) OpenFiles();
        };
        // Pencere odağı kaybedince basılı kalan tuşlar karşıda takılı kalmasın.
        Deactivated += (_, _) => ReleaseKeys();
        Closed += (_, _) => OnClosed();
        AppLog.Info($"Uzak bağlantı penceresi açıldı: {title} (oturum {sessionId})");
    }

    // ---------------------------------------------------------------- gelen paketler

    /// <summary>Sunucunun iş parçacığında çağrılır; yalnızca bu oturumun paketleri işlenir.</summary>
    private void OnPacket(Guid sessionId, byte[] packet)
    {
        if (sessionId != _sessionId || packet.Length == 0 || _closed) return;
        try
        {
            switch ((PacketType)packet[0])
            {
                case PacketType.VideoFrame:
                    QueueFrame(packet);
                    break;
                case PacketType.Chat:
                    var chat = Packets.ReadJson<ChatMessage>(packet);
                    Dispatcher.BeginInvoke(() => OnChat(chat));
                    break;
                case PacketType.Clipboard:
                    var clip = Packets.ReadJson<ClipboardData>(packet);
                    Dispatcher.BeginInvoke(() => OnHostClipboard(clip));
                    break;
                // Dosya paketlerini dosya yöneticisi (RemoteFileClient) işler.
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Paket okunamadı ({(PacketType)packet[0]}): {ex.Message}");
        }
    }

    private void QueueFrame(byte[] packet)
    {
        Interlocked.Exchange(ref _nextFrame, packet);
        if (Interlocked.CompareExchange(ref _decoding, 1, 0) == 0)
            _ = Task.Run(DecodeLoop);
    }

    /// <summary>Bekleyen son kareyi çözer ve gösterilmek üzere arayüze verir; bekleyen kare kalmayınca biter.</summary>
    private void DecodeLoop()
    {
        while (true)
        {
            var packet = Interlocked.Exchange(ref _nextFrame, null);
            if (packet == null)
            {
                Volatile.Write(ref _decoding, 0);
                // Bu arada yeni kare geldiyse ve başka çözücü başlamadıysa devam edilir.
                if (Volatile.Read(ref _nextFrame) == null || Interlocked.CompareExchange(ref _decoding, 1, 0) != 0) return;
                continue;
            }
            if (_closed) continue;
            try
            {
                var frame = Decode(packet);
                Dispatcher.BeginInvoke(() => ShowFrame(frame));
            }
            catch (Exception ex)
            {
                if (!_decodeErrorLogged) AppLog.Warn("Görüntü karesi çözülemedi: " + ex.Message);
                _decodeErrorLogged = true;
            }
        }
    }

    /// <summary>[tür][JPEG] paketinden dondurulmuş (iş parçacıkları arası kullanılabilir) resim.</summary>
    private static BitmapSource Decode(byte[] packet)
    {
        using var ms = new MemoryStream(packet, 1, packet.Length - 1, writable: false);
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.StreamSource = ms;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }

    private void ShowFrame(BitmapSource frame)
    {
        if (_closed) return;
        Screen.Source = frame;
        _frameWidth = frame.PixelWidth;
        _frameHeight = frame.PixelHeight;
        if (!_restarting) StatePanel.Visibility = Visibility.Collapsed;
    }

    private void OnChat(ChatMessage m)
    {
        if (_closed) return;
        Chat().AddIncoming(m.Text);
    }

    private void OnHostClipboard(ClipboardData c)
    {
        if (_closed) return;
        if (!string.IsNullOrEmpty(c.Text))
        {
            _lastClipText = c.Text; // karşıdan geldi: geri gönderilmez
            try { Clipboard.SetText(c.Text); }
            catch (Exception ex) { AppLog.Warn("Pano yazılamadı: " + ex.Message); }
        }
        if (c.Files is { Count: > 0 } files)
        {
            _hostFiles = files;
            DownloadText.Text = files.Count == 1
                ? $"Karşı bilgisayarda \"{Path.GetFileName(files[0].Path)}\" kopyalandı."
                : $"Karşı bilgisayarda {files.Count} öğe kopyalandı.";
            DownloadBanner.Visibility = Visibility.Visible;
        }
    }

    private void OnSessionEnded(SessionEnded m)
    {
        if (m.SessionId != _sessionId) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (_closed) return;
            _ended = true;
            if (_restarting)
            {
                // Yeniden başlatmanın doğal sonucu: pencere açık kalır, yeni bağlantı beklenir.
                AppLog.Info($"Yeniden başlatılan bilgisayarın oturumu bitti ({m.Reason}); geri gelmesi bekleniyor");
                return;
            }
            AppLog.Info($"Uzak bağlantı bitti ({_title}): {m.Reason}");
            MessageBox.Show(this, string.IsNullOrWhiteSpace(m.Reason) ? "Bağlantı sona erdi." : "Bağlantı sona erdi: " + m.Reason,
                _title, MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
        });
    }

    // ---------------------------------------------------------------- gönderme

    private async void Send(byte[] packet)
    {
        if (_ended) return;
        try
        {
            await App.Signal.SendPacketAsync(_sessionId, packet);
            _sendErrorLogged = false;
        }
        catch (Exception ex)
        {
            if (!_sendErrorLogged) AppLog.Warn("Paket gönderilemedi: " + ex.Message);
            _sendErrorLogged = true;
        }
    }

    private void SendMouse(int x, int y, byte button, byte action, int wheel = 0)
        => Send(Packets.Json(PacketType.MouseEvent, new MouseInput(x, y, button, action, wheel)));

    private void SendMove(int x, int y)
    {
        _pendingMove = null;
        _sinceMove.Restart();
        SendMouse(x, y, 0, 0);
    }

    // ---------------------------------------------------------------- fare

    /// <summary>
    /// Görüntüdeki konumu karşı ekranın piksellerine çevirir (konum × kare boyutu / gösterilen boyut).
    /// Resmin dışındaki boş şerit için null; clamp ise sınırlara yaklaştırır (bırakma kaybolmasın).
    /// </summary>
    private (int X, int Y)? ToFrame(MouseEventArgs e, bool clamp = false)
    {
        if (_frameWidth <= 0 || _frameHeight <= 0 || Screen.ActualWidth <= 0 || Screen.ActualHeight <= 0) return null;
        var p = e.GetPosition(Screen);
        double scale = Math.Min(Screen.ActualWidth / _frameWidth, Screen.ActualHeight / _frameHeight);
        double offX = (Screen.ActualWidth - _frameWidth * scale) / 2;
        double offY = (Screen.ActualHeight - _frameHeight * scale) / 2;
        double x = (p.X - offX) / scale, y = (p.Y - offY) / scale;
        if (!clamp && (x < 0 || y < 0 || x >= _frameWidth || y >= _frameHeight)) return null;
        return ((int)Math.Clamp(x, 0, _frameWidth - 1), (int)Math.Clamp(y, 0, _frameHeight - 1));
    }

    private static byte ButtonCode(MouseButton b) => b switch
    {
        MouseButton.Left => 1,
        MouseButton.Right => 2,
        MouseButton.Middle => 3,
        _ => 0,
    };

    private void Screen_MouseMove(object sender, MouseEventArgs e)
    {
        // Basılı tutarken (fare yakalıyken) görüntünün dışına çıkılırsa konum kenarda tutulur.
        if (_ended || ToFrame(e, clamp: Screen.IsMouseCaptured) is not { } p) return;
        if (_sinceMove.Elapsed >= MoveInterval)
        {
            _moveTimer.Stop();
            SendMove(p.X, p.Y);
        }
        else
        {
            _pendingMove = p;
            if (!_moveTimer.IsEnabled) _moveTimer.Start();
        }
    }

    private void Screen_MouseDown(object sender, MouseButtonEventArgs e)
    {
        Screen.Focus();
        e.Handled = true;
        byte button = ButtonCode(e.ChangedButton);
        if (_ended || button == 0 || ToFrame(e) is not { } p) return;
        _pendingMove = null;
        Screen.CaptureMouse(); // görüntünün dışında bırakılsa da bırakma gelsin
        SendMouse(p.X, p.Y, button, 1);
    }

    private void Screen_MouseUp(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        if (e.LeftButton == MouseButtonState.Released && e.RightButton == MouseButtonState.Released
            && e.MiddleButton == MouseButtonState.Released)
            Screen.ReleaseMouseCapture();
        byte button = ButtonCode(e.ChangedButton);
        if (_ended || button == 0 || ToFrame(e, clamp: true) is not { } p) return;
        _pendingMove = null;
        SendMouse(p.X, p.Y, button, 2);
    }

    private void Screen_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        e.Handled = true;
        if (_ended || ToFrame(e) is not { } p) return;
        SendMouse(p.X, p.Y, 0, 3, e.Delta);
    }

    // ---------------------------------------------------------------- klavye

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e) => OnKey(e, down: true);
    private void Window_PreviewKeyUp(object sender, KeyEventArgs e) => OnKey(e, down: false);

    /// <summary>Görüntü odaktayken tuşlar (Alt, F10 dahil) yerelde işlenmez, karşıya sanal tuş kodu olarak gider.</summary>
    private void OnKey(KeyEventArgs e, bool down)
    {
        if (!Screen.IsKeyboardFocused) return;
        e.Handled = true;
        if (_ended) return;
        int vk = KeyInterop.VirtualKeyFromKey(e.Key == Key.System ? e.SystemKey : e.Key);
        if (vk <= 0 || vk > 0xFF) return;
        if (down) _keysDown.Add((ushort)vk);
        else _keysDown.Remove((ushort)vk);
        Send(Packets.Json(PacketType.KeyEvent, new KeyInput((ushort)vk, down)));
    }

    private void ReleaseKeys()
    {
        if (_keysDown.Count == 0) return;
        foreach (var vk in _keysDown) Send(Packets.Json(PacketType.KeyEvent, new KeyInput(vk, false)));
        _keysDown.Clear();
    }

    // ---------------------------------------------------------------- pano

    private static string? ReadClipboardText()
    {
        try { return Clipboard.ContainsText() ? Clipboard.GetText() : null; }
        catch { return null; } // pano başka programda meşgul olabilir
    }

    private void CheckClipboard()
    {
        if (_ended) return;
        var text = ReadClipboardText();
        if (string.IsNullOrEmpty(text) || text == _lastClipText) return;
        _lastClipText = text;
        if (text.Length > MaxClipText)
        {
            AppLog.Info($"Pano metni çok uzun ({text.Length} karakter); karşıya gönderilmedi");
            return;
        }
        Send(Packets.Json(PacketType.Clipboard, new ClipboardData(text)));
    }

    // ---------------------------------------------------------------- dosyalar

    /// <summary>Bu bağlantının dosya yöneticisi (tek pencere); kapalıysa açılır.</summary>
    private FileManagerWindow OpenFiles()
    {
        if (_files == null)
        {
            var w = new FileManagerWindow(_sessionId, _title) { Owner = this };
            w.Closed += (_, _) => { if (_files == w) _files = null; };
            _files = w;
            w.Show();
        }
        else
        {
            if (_files.WindowState == WindowState.Minimized) _files.WindowState = WindowState.Normal;
            _files.Activate();
        }
        return _files;
    }

    private void Files_Click(object sender, RoutedEventArgs e)
    {
        if (!_ended) OpenFiles();
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        e.Effects = !_ended && e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (_ended || e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } paths) return;
        e.Handled = true;
        OpenFiles().SetPendingUpload(paths);
    }

    private void DownloadBanner_Click(object sender, RoutedEventArgs e)
    {
        DownloadBanner.Visibility = Visibility.Collapsed;
        if (_ended || _hostFiles is not { } files) return;
        _hostFiles = null;
        OpenFiles().SetPendingDownload(files);
    }

    private void DownloadBannerClose_Click(object sender, RoutedEventArgs e)
    {
        DownloadBanner.Visibility = Visibility.Collapsed;
        _hostFiles = null;
    }

    // ---------------------------------------------------------------- sohbet

    /// <summary>Bu bağlantının sohbet penceresi (tek pencere; kapatılınca gizlenir).</summary>
    private ChatWindow Chat()
    {
        if (_chat == null)
        {
            _chat = new ChatWindow(_title);
            _chat.Send += text => Send(Packets.Json(PacketType.Chat, new ChatMessage(text)));
        }
        return _chat;
    }

    private void Chat_Click(object sender, RoutedEventArgs e)
    {
        if (!_ended) Chat().ShowAndActivate();
    }

    // ---------------------------------------------------------------- komutlar

    private async void CtrlAltDel_Click(object sender, RoutedEventArgs e)
    {
        if (_ended) return;
        try
        {
            if (!await App.Signal.SendCtrlAltDelAsync(_sessionId))
                MessageBox.Show(this, "Karşı bilgisayarda quaroRo Destek hizmeti kurulu olmadığı için Ctrl+Alt+Del gönderilemiyor.",
                    "Ctrl+Alt+Del", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Ctrl+Alt+Del gönderilemedi: " + ConnectionErrors.Detail(ex));
            MessageBox.Show(this, ConnectionErrors.FriendlyMessage(ex), "Ctrl+Alt+Del gönderilemedi",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async void Restart_Click(object sender, RoutedEventArgs e) => await RestartAsync(safe: false);
    private async void SafeRestart_Click(object sender, RoutedEventArgs e) => await RestartAsync(safe: true);

    /// <summary>
    /// Karşı bilgisayarı yeniden başlatır ve geri gelmesini bekler: birkaç saniyede bir yeniden bağlanmayı dener,
    /// bağlanınca yeni bir pencere açılır ve bu pencere kapanır.
    /// </summary>
    private async Task RestartAsync(bool safe)
    {
        if (_ended || _restarting) return;
        string what = safe ? "Güvenli modda yeniden başlat" : "Yeniden başlat";
        string ask = safe
            ? "Karşı bilgisayar güvenli modda (ağ desteğiyle) yeniden başlatılsın mı?\n\nKaydedilmemiş çalışmalar kaybolabilir. Bilgisayar açılınca bağlantı kendiliğinden yeniden kurulur."
            : "Karşı bilgisayar yeniden başlatılsın mı?\n\nKaydedilmemiş çalışmalar kaybolabilir. Bilgisayar açılınca bağlantı kendiliğinden yeniden kurulur.";
        if (MessageBox.Show(this, ask, what, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // İstek sürerken karşı bilgisayar kapanmaya başlarsa gelen oturum sonu pencereyi kapatmasın.
        _restarting = true;
        RestartResult r;
        try
        {
            r = await App.Signal.RequestRestartAsync(_sessionId, safe);
        }
        catch (Exception ex)
        {
            _restarting = false;
            if (_closed) return;
            AppLog.Warn("Yeniden başlatma isteği gönderilemedi: " + ConnectionErrors.Detail(ex));
            MessageBox.Show(this, ConnectionErrors.FriendlyMessage(ex), what, MessageBoxButton.OK, MessageBoxImage.Warning);
            if (_ended) Close();
            return;
        }
        if (_closed) return;
        if (r.Error != null || r.Token == null)
        {
            _restarting = false;
            AppLog.Info($"Yeniden başlatma yapılamadı ({_title}): {r.Error}");
            MessageBox.Show(this, r.Error ?? "Karşı bilgisayar yeniden başlatılamadı.", what, MessageBoxButton.OK, MessageBoxImage.Warning);
            if (_ended) Close();
            return;
        }

        AppLog.Info($"Karşı bilgisayar yeniden başlatılıyor ({_title}, güvenli mod {safe}, hizmet {r.ViaService})");
        Tools.IsEnabled = false;
        DownloadBanner.Visibility = Visibility.Collapsed;
        Screen.Opacity = 0.3;
        StateProgress.Visibility = Visibility.Visible;
        StatePanel.Visibility = Visibility.Visible;
        string hint = r.ViaService
            ? "Bilgisayar açılınca bağlantı kendiliğinden kurulacak."
            : "Karşı bilgisayarda hizmet kurulu olmadığından bağlantı, kullanıcı oturum açıp program başladığında kurulabilir.";
        var started = Stopwatch.StartNew();
        var deadline = TimeSpan.FromMinutes(11); // sunucu 10 dakika sonra "süre doldu" der; bağlantı yoksa da bitsin

        while (!_closed)
        {
            StateText.Text = $"Karşı bilgisayar yeniden başlatılıyor... ({(int)started.Elapsed.TotalMinutes:0}:{started.Elapsed.Seconds:00})\n{hint}";
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (_closed) return;

            ConnectResult res;
            try
            {
                res = await App.Signal.ReconnectAfterRestartAsync(r.Token);
            }
            catch (Exception ex)
            {
                // Sunucu bağlantısı geçici olarak kopmuş olabilir; süre dolana kadar denenir.
                AppLog.Warn("Yeniden bağlanma denemesi: " + ex.Message);
                if (started.Elapsed < deadline) continue;
                res = new ConnectResult(false, null, RestartCodes.Expired);
            }
            if (_closed) return;
            if (res.Success && res.SessionId is { } newSid)
            {
                AppLog.Info($"Yeniden başlatılan bilgisayara yeniden bağlanıldı ({_title}), oturum {newSid}");
                _ended = true; // eski oturum zaten bitti
                new RemoteWindow(newSid, _title, false).Show();
                Close();
                return;
            }
            if (res.Error == RestartCodes.Wait) continue;

            string msg = res.Error == RestartCodes.Expired
                ? "Karşı bilgisayar yeniden başladıktan sonra 10 dakika içinde bağlanmadı. Daha sonra listeden yeniden bağlanmayı deneyin."
                : res.Error ?? "Karşı bilgisayara yeniden bağlanılamadı.";
            AppLog.Info($"Yeniden başlatma sonrası bağlanılamadı ({_title}): {res.Error}");
            StateProgress.Visibility = Visibility.Collapsed;
            StateText.Text = msg;
            MessageBox.Show(this, msg, what, MessageBoxButton.OK, MessageBoxImage.Warning);
            Close();
            return;
        }
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e) => Close();

    // ---------------------------------------------------------------- kapanış

    /// <summary>Pencere kapandı: oturum bitmediyse bitirilir, dosya ve sohbet pencereleri kapanır.</summary>
    private void OnClosed()
    {
        _closed = true;
        _clipTimer.Stop();
        _moveTimer.Stop();
        App.Signal.PacketReceived -= OnPacket;
        App.Signal.SessionEnded -= OnSessionEnded;
        if (!_ended)
        {
            ReleaseKeys();
            _ended = true;
            _ = EndSessionAsync();
        }
        _files?.Close();
        _chat?.ForceClose();
        AppLog.Info($"Uzak bağlantı penceresi kapandı: {_title}");
    }

    private async Task EndSessionAsync()
    {
        try { await App.Signal.EndSessionAsync(_sessionId); }
        catch (Exception ex) { AppLog.Warn("Oturum sonlandırılamadı: " + ex.Message); }
    }
}

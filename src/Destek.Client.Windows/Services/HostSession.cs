using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Destek.Client.Windows.Services.Native;
using Destek.Client.Windows.Views;
using Destek.Shared;

namespace Destek.Client.Windows.Services;

/// <summary>
/// Oturumun host (müşteri) tarafı: ekranı yakalayıp değiştikçe JPEG olarak gönderir, viewer'dan gelen
/// fare/klavye olaylarını uygular, sohbeti ve panoyu taşır, dosya paketlerini <see cref="HostFileSystem"/>'e verir.
/// Kullanıcıya bağlantıyı bildiren şeridi (AgentWindow) gösterir. UI iş parçacığında oluşturulur ve kapatılır.
/// </summary>
public sealed class HostSession : IDisposable
{
    private const uint GenericAll = 0x10000000;
    private const int MinFrameIntervalMs = 100;   // saniyede en fazla ~10 kare
    private const int JpegQuality = 70;
    private const int MaxClipboardText = 1_000_000; // sunucu 8 MB'tan büyük mesajı kabul etmez

    private readonly Dispatcher _ui;
    private readonly AgentWindow _agent;
    private readonly ChatWindow _chat;
    private readonly DispatcherTimer _clipTimer;
    private readonly CancellationTokenSource _stop = new();
    private readonly BlockingCollection<byte[]> _input = new();

    // Yakalama → kodlama el değiştirme: kodlayıcı meşgulken gelen yeni kare bekleyenin yerine geçer.
    private readonly object _frameGate = new();
    private readonly AutoResetEvent _frameReady = new(false);
    private byte[]? _pendingFrame;
    private int _pendingW, _pendingH;
    private bool _hasPending;

    // Yakalanan birincil ekranın piksel boyutu; viewer'ın kare pikselleri bu ekrana ölçeklenir.
    private volatile int _screenW, _screenH;

    private int _unread;
    private string? _lastClip;   // son görülen pano içeriği (metin + dosya yolları); null = henüz okunmadı
    private bool _clipWarned;
    private volatile bool _disposed;

    public Guid SessionId { get; }
    public HostFileSystem Files { get; }
    public event Action? DisconnectRequested;

    public HostSession(Guid sessionId, string viewerName, bool isSystem)
    {
        SessionId = sessionId;
        _ui = Dispatcher.CurrentDispatcher;
        AppLog.Info($"Host oturumu başladı: {sessionId} ({viewerName}), SYSTEM={isSystem}");

        Files = new HostFileSystem(sessionId, impersonateConsoleUser: isSystem);
        Files.FileReceived += OnFileReceived;

        _chat = new ChatWindow(viewerName);
        _chat.Send += text => Send(Packets.Json(PacketType.Chat, new ChatMessage(text)));
        _chat.Activated += (_, _) => SetUnread(0);

        _agent = new AgentWindow(viewerName);
        _agent.DisconnectRequested += () => DisconnectRequested?.Invoke();
        _agent.ChatRequested += () =>
        {
            try { _chat.ShowAndActivate(); }
            catch (Exception ex) { AppLog.Warn("Sohbet penceresi açılamadı: " + ex.Message); }
            SetUnread(0);
        };
        try { _agent.Show(); }
        catch (Exception ex) { AppLog.Warn("Bildirim şeridi gösterilemedi: " + ex.Message); }

        App.Signal.PacketReceived += OnPacket;

        // Pano: şimdiki içerik taban alınır, yalnız sonraki değişiklikler gönderilir.
        OnClipboardTick(null, EventArgs.Empty);
        _clipTimer = new DispatcherTimer(TimeSpan.FromSeconds(1), DispatcherPriority.Background, OnClipboardTick, _ui);

        StartThread(CaptureLoop, "Ekran yakalama");
        StartThread(EncodeLoop, "Ekran kodlama");
        StartThread(InputLoop, "Uzak girdi");
    }

    private static void StartThread(ThreadStart loop, string name)
        => new Thread(loop) { IsBackground = true, Name = name }.Start();

    // ------------------------------------------------------------------ paketler

    /// <summary>SignalR iş parçacığında çağrılır; hiçbir durumda hata fırlatmaz.</summary>
    private void OnPacket(Guid sessionId, byte[] p)
    {
        if (sessionId != SessionId || p.Length == 0 || _disposed) return;
        try
        {
            if (Files.Handle(p)) return;
            switch ((PacketType)p[0])
            {
                case PacketType.MouseEvent:
                case PacketType.KeyEvent:
                    // Girdi, girdi masaüstüne bağlı kendi iş parçacığında sırayla uygulanır.
                    _input.TryAdd(p);
                    break;
                case PacketType.Chat:
                {
                    var msg = Packets.ReadJson<ChatMessage>(p);
                    _ui.BeginInvoke(() => OnChat(msg.Text));
                    break;
                }
                case PacketType.Clipboard:
                {
                    var clip = Packets.ReadJson<ClipboardData>(p);
                    _ui.BeginInvoke(() => OnViewerClipboard(clip.Text));
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Paket işlenemedi ({(PacketType)p[0]}): {ex.Message}");
        }
    }

    private void Send(byte[] packet) => _ = SendAsync(packet);

    private async Task SendAsync(byte[] packet)
    {
        try { await App.Signal.SendPacketAsync(SessionId, packet); }
        catch (Exception ex) { AppLog.Warn($"Paket gönderilemedi ({(PacketType)packet[0]}): {ex.Message}"); }
    }

    private async void OnFileReceived(string path)
    {
        try
        {
            long size = 0;
            try { size = new FileInfo(path).Length; } catch { }
            await App.Signal.LogFileAsync(SessionId, Path.GetFileName(path), size);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Dosya aktarımı kaydedilemedi: " + ex.Message);
        }
    }

    // -------------------------------------------------------------------- sohbet

    private void OnChat(string text)
    {
        if (_disposed) return;
        try
        {
            _chat.AddIncoming(text);
            if (!_chat.IsActive) SetUnread(_unread + 1);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Sohbet mesajı gösterilemedi: " + ex.Message);
        }
    }

    private void SetUnread(int n)
    {
        _unread = n;
        try { _agent.SetUnread(n); }
        catch (Exception ex) { AppLog.Warn("Okunmamış sayısı gösterilemedi: " + ex.Message); }
    }

    // ---------------------------------------------------------------------- pano

    /// <summary>Viewer'ın panosundaki metin bu bilgisayarın panosuna konur (UI iş parçacığı).</summary>
    private void OnViewerClipboard(string? text)
    {
        if (_disposed || string.IsNullOrEmpty(text)) return;
        try
        {
            Clipboard.SetText(text);
            // Zamanlayıcı bunu yeni değişiklik sanıp geri göndermesin.
            _lastClip = ClipKey(text, []);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Pano ayarlanamadı: " + ex.Message);
        }
    }

    /// <summary>Panodaki metni ve kopyalanan dosyaları okur; değiştiyse viewer'a gönderir.</summary>
    private void OnClipboardTick(object? sender, EventArgs e)
    {
        if (_disposed) return;
        string text = "";
        var paths = new List<string>();
        try
        {
            if (Clipboard.ContainsText()) text = Clipboard.GetText();
            if (Clipboard.ContainsFileDropList())
                foreach (var f in Clipboard.GetFileDropList())
                    if (!string.IsNullOrEmpty(f)) paths.Add(f);
            _clipWarned = false;
        }
        catch (Exception ex)
        {
            // Pano başka bir programda açık olabilir; bir sonraki turda yeniden denenir.
            if (!_clipWarned) AppLog.Warn("Pano okunamadı: " + ex.Message);
            _clipWarned = true;
            return;
        }

        var key = ClipKey(text, paths);
        if (key == _lastClip) return;
        var first = _lastClip is null;
        _lastClip = key;
        if (first || (text.Length == 0 && paths.Count == 0)) return;
        if (text.Length > MaxClipboardText)
        {
            AppLog.Info($"Panodaki metin çok uzun ({text.Length} karakter); gönderilmedi");
            text = "";
            if (paths.Count == 0) return;
        }

        var files = paths.Count == 0 ? null : paths.Select(ToClipFile).ToList();
        Send(Packets.Json(PacketType.Clipboard, new ClipboardData(text, files)));
    }

    private static string ClipKey(string text, List<string> paths) => text + "\0" + string.Join("\n", paths);

    private static ClipFile ToClipFile(string path)
    {
        try
        {
            return Directory.Exists(path) ? new ClipFile(path, true, 0) : new ClipFile(path, false, new FileInfo(path).Length);
        }
        catch
        {
            return new ClipFile(path, false, 0);
        }
    }

    // ------------------------------------------------------------ ekran yakalama

    /// <summary>
    /// Yakalama iş parçacığı: girdi masaüstüne bağlanır, DXGI çoğaltmayı kurar, kare değiştikçe
    /// (en fazla ~10/sn) kodlayıcıya verir. Erişim kaybında (UAC, kilit ekranı, çözünürlük) yeniden kurar.
    /// JPEG burada kodlanmaz: WPF görüntü nesneleri iş parçacığına görünmez bir pencere açar,
    /// penceresi olan iş parçacığı da SetThreadDesktop ile masaüstü değiştiremez.
    /// </summary>
    private void CaptureLoop()
    {
        var desktop = new InputDesktop();
        var clock = Stopwatch.StartNew();
        DxgiCapture? cap = null;
        byte[]? buffer = null, sent = null;
        var dirty = false;
        long lastFrame = -MinFrameIntervalMs;
        try
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    if (cap is null)
                    {
                        desktop.Attach();
                        cap = DxgiCapture.Create();
                        if (cap is null)
                        {
                            _stop.Token.WaitHandle.WaitOne(1000);
                            continue;
                        }
                        var size = cap.Width * cap.Height * 4;
                        if (buffer is null || buffer.Length != size)
                        {
                            buffer = new byte[size];
                            sent = null;
                        }
                        _screenW = cap.Width;
                        _screenH = cap.Height;
                        AppLog.Info($"Ekran yakalama kuruldu: {cap.Width}x{cap.Height} ({desktop.Name ?? "?"})");
                    }

                    var timeout = dirty
                        ? (int)Math.Clamp(MinFrameIntervalMs - (clock.ElapsedMilliseconds - lastFrame), 1, MinFrameIntervalMs)
                        : MinFrameIntervalMs;
                    var frame = buffer!;
                    var r = cap.Acquire(frame, timeout);
                    if (r == DxgiCapture.Result.Lost)
                    {
                        AppLog.Info("Ekran yakalama kesildi; yeniden kuruluyor");
                        cap.Dispose();
                        cap = null;
                        _stop.Token.WaitHandle.WaitOne(100);
                        continue;
                    }
                    if (r == DxgiCapture.Result.Frame) dirty = true;

                    var now = clock.ElapsedMilliseconds;
                    if (dirty && now - lastFrame >= MinFrameIntervalMs)
                    {
                        dirty = false;
                        // Yalnız pikseller gerçekten değiştiyse gönderilir.
                        if (sent is null || !frame.AsSpan().SequenceEqual(sent))
                        {
                            sent ??= new byte[frame.Length];
                            frame.CopyTo(sent, 0);
                            HandOff(frame, cap.Width, cap.Height);
                            lastFrame = now;
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Error("Ekran yakalama hatası", ex);
                    try { cap?.Dispose(); } catch { }
                    cap = null;
                    _stop.Token.WaitHandle.WaitOne(1000);
                }
            }
        }
        finally
        {
            try { cap?.Dispose(); } catch { }
            desktop.ReleaseAfterExit();
        }
    }

    private void HandOff(byte[] pixels, int w, int h)
    {
        lock (_frameGate)
        {
            if (_pendingFrame is null || _pendingFrame.Length != pixels.Length) _pendingFrame = new byte[pixels.Length];
            pixels.CopyTo(_pendingFrame, 0);
            _pendingW = w;
            _pendingH = h;
            _hasPending = true;
        }
        _frameReady.Set();
    }

    /// <summary>Kodlama iş parçacığı: bekleyen kareyi JPEG yapıp [VideoFrame][JPEG] olarak gönderir.</summary>
    private void EncodeLoop()
    {
        byte[]? work = null;
        var failing = false;
        var waits = new[] { _frameReady, _stop.Token.WaitHandle };
        try
        {
            while (WaitHandle.WaitAny(waits) == 0)
            {
                int w, h;
                lock (_frameGate)
                {
                    if (!_hasPending) continue;
                    (work, _pendingFrame) = (_pendingFrame, work);
                    w = _pendingW;
                    h = _pendingH;
                    _hasPending = false;
                }
                try
                {
                    var packet = EncodeJpeg(work!, w, h);
                    if (_stop.IsCancellationRequested) break;
                    App.Signal.SendPacketAsync(SessionId, packet).GetAwaiter().GetResult();
                    failing = false;
                }
                catch (Exception ex)
                {
                    if (!failing) AppLog.Warn("Ekran görüntüsü gönderilemedi: " + ex.Message);
                    failing = true;
                }
            }
        }
        finally
        {
            try { Dispatcher.FromThread(Thread.CurrentThread)?.InvokeShutdown(); } catch { }
        }
    }

    private static byte[] EncodeJpeg(byte[] pixels, int w, int h)
    {
        // Bgr32: çoğaltılan masaüstünün alfa baytı tanımsız olabilir, yok sayılır.
        var src = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null, pixels, w * 4);
        src.Freeze();
        var enc = new JpegBitmapEncoder { QualityLevel = JpegQuality };
        enc.Frames.Add(BitmapFrame.Create(src));
        using var ms = new MemoryStream();
        ms.WriteByte((byte)PacketType.VideoFrame);
        enc.Save(ms);
        return ms.ToArray();
    }

    // --------------------------------------------------------------------- girdi

    /// <summary>Girdi iş parçacığı: fare/klavye paketlerini sırayla SendInput ile uygular.</summary>
    private void InputLoop()
    {
        var desktop = new InputDesktop();
        desktop.Attach();
        var size = Marshal.SizeOf<Win32.INPUT>();
        var failing = false;
        try
        {
            foreach (var p in _input.GetConsumingEnumerable())
            {
                try
                {
                    // UAC/kilit ekranında girdi masaüstü değişir; olaylar o masaüstüne gitsin.
                    var current = Win32.InputDesktopName();
                    if (current != null && !string.Equals(current, desktop.Name, StringComparison.OrdinalIgnoreCase))
                        desktop.Attach();

                    var input = (PacketType)p[0] == PacketType.MouseEvent
                        ? MouseToInput(Packets.ReadJson<MouseInput>(p))
                        : KeyToInput(Packets.ReadJson<KeyInput>(p));
                    if (input is null) continue;
                    if (Win32.SendInput(1, [input.Value], size) == 0)
                    {
                        if (!failing) AppLog.Warn($"Girdi uygulanamadı ({Marshal.GetLastWin32Error()})");
                        failing = true;
                    }
                    else failing = false;
                }
                catch (Exception ex)
                {
                    AppLog.Warn("Girdi uygulanamadı: " + ex.Message);
                }
            }
        }
        finally
        {
            desktop.ReleaseAfterExit();
        }
    }

    /// <summary>
    /// Viewer'ın kare pikselleri birincil ekranın pikselleridir; SendInput'un mutlak koordinatları
    /// (0..65535) birincil ekranı kaplar. Button: 0 yok, 1 sol, 2 sağ, 3 orta; Action: 0 hareket,
    /// 1 bas, 2 bırak, 3 tekerlek (Wheel = adım).
    /// </summary>
    private Win32.INPUT? MouseToInput(MouseInput m)
    {
        uint flags = m.Action switch
        {
            1 => m.Button switch
            {
                1 => Win32.MOUSEEVENTF_LEFTDOWN,
                2 => Win32.MOUSEEVENTF_RIGHTDOWN,
                3 => Win32.MOUSEEVENTF_MIDDLEDOWN,
                _ => 0,
            },
            2 => m.Button switch
            {
                1 => Win32.MOUSEEVENTF_LEFTUP,
                2 => Win32.MOUSEEVENTF_RIGHTUP,
                3 => Win32.MOUSEEVENTF_MIDDLEUP,
                _ => 0,
            },
            3 => Win32.MOUSEEVENTF_WHEEL,
            _ => 0,
        };
        int dx = 0, dy = 0;
        int w = _screenW, h = _screenH;
        if (w > 1 && h > 1)
        {
            flags |= Win32.MOUSEEVENTF_MOVE | Win32.MOUSEEVENTF_ABSOLUTE;
            dx = (int)(Math.Clamp(m.X, 0, w - 1) * 65535L / (w - 1));
            dy = (int)(Math.Clamp(m.Y, 0, h - 1) * 65535L / (h - 1));
        }
        if (flags == 0) return null;
        return new Win32.INPUT
        {
            type = Win32.INPUT_MOUSE,
            u = new Win32.INPUTUNION
            {
                mi = new Win32.MOUSEINPUT
                {
                    dx = dx,
                    dy = dy,
                    mouseData = m.Action == 3 ? unchecked((uint)m.Wheel) : 0,
                    dwFlags = flags,
                },
            },
        };
    }

    private static Win32.INPUT? KeyToInput(KeyInput k)
    {
        if (k.VirtualKey == 0) return null;
        var flags = k.Down ? 0 : Win32.KEYEVENTF_KEYUP;
        if (IsExtendedKey(k.VirtualKey)) flags |= Win32.KEYEVENTF_EXTENDEDKEY;
        return new Win32.INPUT
        {
            type = Win32.INPUT_KEYBOARD,
            u = new Win32.INPUTUNION { ki = new Win32.KEYBDINPUT { wVk = k.VirtualKey, dwFlags = flags } },
        };
    }

    /// <summary>Genişletilmiş tuşlar (ana bloktaki eşlerinden ayrılanlar).</summary>
    private static bool IsExtendedKey(ushort vk) => vk is
        0x03                                  // Ctrl+Break
        or 0x21 or 0x22 or 0x23 or 0x24       // Page Up, Page Down, End, Home
        or 0x25 or 0x26 or 0x27 or 0x28       // oklar
        or 0x2C or 0x2D or 0x2E               // Print Screen, Insert, Delete
        or 0x5B or 0x5C or 0x5D               // sol/sağ Windows, menü
        or 0x6F or 0x90                       // sayısal / , Num Lock
        or 0xA3 or 0xA5;                      // sağ Ctrl, sağ Alt

    /// <summary>Bir iş parçacığını girdi masaüstüne (Default, Winlogon…) bağlar.</summary>
    private sealed class InputDesktop
    {
        private IntPtr _handle;
        private bool _warned;

        public string? Name { get; private set; }

        public void Attach()
        {
            try
            {
                var desk = Win32.OpenInputDesktop(0, false, GenericAll);
                if (desk == IntPtr.Zero)
                {
                    if (!_warned) AppLog.Warn($"Girdi masaüstü açılamadı ({Marshal.GetLastWin32Error()})");
                    _warned = true;
                    return;
                }
                if (!Win32.SetThreadDesktop(desk))
                {
                    if (!_warned) AppLog.Warn($"Girdi masaüstüne geçilemedi ({Marshal.GetLastWin32Error()})");
                    _warned = true;
                    Win32.CloseDesktop(desk);
                    return;
                }
                // Önceki masaüstünden ayrıldık; tutamacı kapatılabilir.
                if (_handle != IntPtr.Zero) Win32.CloseDesktop(_handle);
                _handle = desk;
                _warned = false;
                var name = Win32.DesktopName(desk);
                if (name != Name) AppLog.Info($"{Thread.CurrentThread.Name}: girdi masaüstü {name ?? "?"}");
                Name = name;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Girdi masaüstüne bağlanılamadı: " + ex.Message);
            }
        }

        /// <summary>İş parçacığı bağlıyken masaüstü tutamacı kapatılamaz; iş parçacığı bitince kapatılır.</summary>
        public void ReleaseAfterExit()
        {
            var h = _handle;
            _handle = IntPtr.Zero;
            if (h == IntPtr.Zero) return;
            var thread = Thread.CurrentThread;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { thread.Join(); Win32.CloseDesktop(h); } catch { }
            });
        }
    }

    // ------------------------------------------------------------------- kapanış

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        App.Signal.PacketReceived -= OnPacket;
        Files.FileReceived -= OnFileReceived;
        _clipTimer.Stop();
        _stop.Cancel();
        _input.CompleteAdding();
        try { _agent.Close(); }
        catch (Exception ex) { AppLog.Warn("Bildirim şeridi kapatılamadı: " + ex.Message); }
        try { _chat.ForceClose(); }
        catch (Exception ex) { AppLog.Warn("Sohbet penceresi kapatılamadı: " + ex.Message); }
        Files.Dispose();
        AppLog.Info($"Host oturumu kapandı: {SessionId}");
    }
}

using System.Media;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Destek.Client.Windows.Services;

namespace Destek.Client.Windows.Views;

/// <summary>
/// Yönetici bağlanmak istediğinde bu bilgisayarın kullanıcısının önüne gelen onay penceresi.
/// Üstte durur; cevap gelmezse süresi dolunca reddedilir.
/// </summary>
public partial class ApprovalWindow : Window
{
    private static readonly List<ApprovalWindow> Open = new();

    public Guid SessionId { get; }
    private readonly TaskCompletionSource<bool> _result = new();
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    private int _left;

    private ApprovalWindow(Guid sessionId, string who, int seconds)
    {
        InitializeComponent();
        SessionId = sessionId;
        WhoText.Text = who + " bu bilgisayara bağlanmak istiyor.";

        _left = seconds;
        UpdateCountdown();
        _timer.Tick += (_, _) =>
        {
            _left--;
            UpdateCountdown();
            if (_left <= 0) Finish(false);
        };
        Closed += (_, _) => { _timer.Stop(); _result.TrySetResult(false); };
        Loaded += (_, _) =>
        {
            _timer.Start();
            BringToFront();
            AcceptButton.Focus();
        };
    }

    /// <summary>Windows odak kilidi: arka plandaki bir süreç kendi penceresini normalde öne
    /// getiremez. Önce Topmost ve Activate denenir; pencere hâlâ arkadaysa Alt tuşu taklit
    /// edilip tekrar denenir.</summary>
    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    private void BringToFront()
    {
        nint h = new WindowInteropHelper(this).Handle;
        Topmost = true;
        Activate();
        if (GetForegroundWindow() != h)
        {
            // Arka plan sürecinin öne çıkma hakkı yoktur; alt tuşu ön planın "son kullanıcı girdisi"
            // sayılmasını sağlayan klasik atlatma.
            keybd_event(0x12, 0, 0, UIntPtr.Zero);
            SetForegroundWindow(h);
            keybd_event(0x12, 0, Native.Win32.KEYEVENTF_KEYUP, UIntPtr.Zero);
            Activate();
        }

        var fi = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(), hwnd = h,
            dwFlags = 0x0000000F /*FLASHW_ALL | TIMERNOFG*/, uCount = 10,
        };
        FlashWindowEx(ref fi);
        try { SystemSounds.Exclamation.Play(); } catch { }
        AppLog.Info($"Onay penceresi: ön planda={GetForegroundWindow() == h}");
    }

    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO f);
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize; public nint hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout;
    }

    private void UpdateCountdown()
        => CountdownText.Text = $"Yanıt vermezseniz {_left} sn sonra reddedilecek.";

    /// <summary>Kullanıcı kabul ya da red kararını verene kadar bekler. Onay penceresi başka bir
    /// pencerenin arkasında kalmasın diye her zaman önde açılır.</summary>
    public static Task<bool> AskAsync(Guid sessionId, string who, int seconds = 30)
    {
        var w = new ApprovalWindow(sessionId, who, seconds);
        Open.Add(w);
        w.Closed += (_, _) => Open.Remove(w);
        w.Show();
        return w._result.Task;
    }

    /// <summary>Oturumun isteği başka yerden sonlandıysa onay penceresi açık kalmasın.</summary>
    public static void CloseFor(Guid sessionId)
    {
        foreach (var w in Open.Where(w => w.SessionId == sessionId).ToList()) w.Finish(false);
    }

    private void Finish(bool accept)
    {
        _result.TrySetResult(accept);
        Close();
    }

    private void Accept_Click(object s, RoutedEventArgs e) => Finish(true);
    private void Reject_Click(object s, RoutedEventArgs e) => Finish(false);
}

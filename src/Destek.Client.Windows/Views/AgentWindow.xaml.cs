using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using Destek.Client.Windows.Services;

namespace Destek.Client.Windows.Views;

/// <summary>
/// Müşteri tarafındaki bildirim şeridi: uzaktan bağlantı sürerken ekranın üstünde duran ince şerit.
/// Şerit `WDA_EXCLUDEFROMCAPTURE` ile ekran yakalamalarından gizlenir.
/// </summary>
public partial class AgentWindow : Window
{
    private const uint WdaExcludeFromCapture = 0x11;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetWindowDisplayAffinity(nint hwnd, uint affinity);

    public event Action? DisconnectRequested;
    public event Action? ChatRequested;

    public AgentWindow(string viewerName)
    {
        InitializeComponent();
        TitleText.Text = viewerName;
        TitleText.ToolTip = InfoText.Text = viewerName + " bu bilgisayara uzaktan bağlı.";

        // The window handle exists only once SourceInitialized fires, so the affinity is set here
        // rather than in the constructor. If it fails, only a warning is logged and the bar still
        // shows.
        SourceInitialized += (_, _) =>
        {
            if (!SetWindowDisplayAffinity(new WindowInteropHelper(this).Handle, WdaExcludeFromCapture))
            {
                AppLog.Warn($"Bildirim şeridi görüntüden gizlenemedi " +
                            $"({Marshal.GetLastWin32Error()})");
            }
        };
        Loaded += (_, _) =>
        {
            // Çalışma alanının üst ortasına yerleşir.
            var wa = SystemParameters.WorkArea;
            // ActualWidth is known only after layout, hence Loaded. Example: a work area 1920 wide
            // and a bar 400 wide give Left = 760.
            Left = wa.Left + (wa.Width - ActualWidth) / 2;
            Top = wa.Top;
        };
    }

    /// <summary>Şerit sürüklenerek taşınabilir.</summary>
    private void Bar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws InvalidOperationException when the left button is not down, for example
        // on a right click, so that case is ignored.
        try { DragMove(); } catch (InvalidOperationException) { }
    }

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        bool show = Details.Visibility != Visibility.Visible;
        Details.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ToggleText.Text = show ? "▲" : "▼";
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e) => DisconnectRequested?.Invoke();

    private void Chat_Click(object sender, RoutedEventArgs e) => ChatRequested?.Invoke();

    /// <summary>Okunmamış sohbet sayısı — şeritte dikkat çekici, uygulamayı açmaya gerek kalmadan.</summary>
    public void SetUnread(int n)
    {
        // Zero or a negative count shows only the icon.
        ChatText.Text = n > 0 ? $"💬 {n}" : "💬";
        ChatButton.Content = n > 0 ? $"Sohbet ({n})" : "Sohbet";
    }
}

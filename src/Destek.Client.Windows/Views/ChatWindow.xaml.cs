using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Destek.Client.Windows.Views;

/// <summary>
/// Bağlı iki taraf arasındaki canlı sohbet penceresi. Mesajlar saklanmaz.
/// </summary>
public partial class ChatWindow : Window
{
    private readonly string _peer;
    public event Action<string>? Send;

    /// <summary>Kapatma düğmesi pencereyi kapatmaz, gizler; bağlantı bitince
    /// <see cref="ForceClose"/> gerçekten kapatır.</summary>
    private bool _forceClose;

    public ChatWindow(string peer)
    {
        InitializeComponent();
        _peer = peer;
        Title = "Sohbet - " + peer;
        Activated += (_, _) => InputBox.Focus();
        // Hiding instead of closing keeps the message list for the whole connection. Only
        // ForceClose lets the window actually close.
        Closing += (_, e) =>
        {
            if (!_forceClose)
            {
                e.Cancel = true;
                Hide();
            }
        };
    }

    /// <summary>Bağlantı sonlanınca pencere gerçekten kapanır.</summary>
    public void ForceClose()
    {
        _forceClose = true;
        Close();
    }

    /// <summary>Sohbet butonu: gizliyse gösterir + öne getirir.</summary>
    public void ShowAndActivate()
    {
        ShowActivated = true; // AddIncoming odak çalmasın diye false bırakmış olabilir
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void AddOwn(string text) => Add("Siz", text, own: true);
    [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO f);
    [StructLayout(LayoutKind.Sequential)]
    private struct FLASHWINFO
    {
        public uint cbSize; public nint hwnd; public uint dwFlags; public uint uCount; public uint dwTimeout;
    }

    /// <summary>
    /// Karşıdan gelen mesajda pencere odak çalmadan görünür; etkin değilse ses çıkar ve
    /// görev çubuğunda yanıp söner.
    /// </summary>
    public void AddIncoming(string text)
    {
        Add(_peer, text, own: false);
        if (!IsVisible)
        {
            ShowActivated = false; // başka işle uğraşırken odak çalmasın
            Show();
        }
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // The sound and the flash happen only when the window is not in front. A failed sound is
        // ignored so the flash still runs.
        if (!IsActive)
        {
            try { System.Media.SystemSounds.Asterisk.Play(); } catch { }
            Flash();
        }
    }

    /// <summary>Gri, italik bilgi satırı.</summary>
    public void AddInfo(string text)
    {
        Messages.Children.Add(new TextBlock { Text = text, Foreground = System.Windows.Media.Brushes.Gray,
            FontStyle = System.Windows.FontStyles.Italic, Margin = new Thickness(0, 4, 0, 4), TextWrapping = TextWrapping.Wrap });
    }

    private void Add(string who, string text, bool own)
    {
        var meta = new TextBlock
        {
            Margin = new Thickness(0, 6, 0, 0), FontSize = 11,
            Foreground = own ? System.Windows.Media.Brushes.SteelBlue : System.Windows.Media.Brushes.DarkGreen,
        };
        meta.Inlines.Add(new System.Windows.Documents.Run(who) { FontWeight = System.Windows.FontWeights.SemiBold });
        // The time shown is this computer's clock when the message is added, not the sender's
        // time.
        meta.Inlines.Add(new System.Windows.Documents.Run("  " + DateTime.Now.ToString("HH:mm"))
        {
            Foreground = System.Windows.Media.Brushes.Gray,
        });
        Messages.Children.Add(meta);

        // A read-only TextBox is used instead of a TextBlock so the message text can be selected
        // and copied.
        Messages.Children.Add(new TextBox
        {
            Text = text, TextWrapping = TextWrapping.Wrap, IsReadOnly = true,
            BorderThickness = new Thickness(0), Background = System.Windows.Media.Brushes.Transparent,
            Padding = new Thickness(0), Margin = new Thickness(0, 1, 0, 0),
        });
        Scroller.ScrollToEnd();
    }

    /// <summary>Görev çubuğundaki düğmeyi yanıp söndürür.</summary>
    private void Flash()
    {
        var h = new WindowInteropHelper(this).Handle;
        // The handle is zero before the window is first shown, so there is nothing to flash.
        if (h == IntPtr.Zero) return;
        var fi = new FLASHWINFO
        {
            cbSize = (uint)Marshal.SizeOf<FLASHWINFO>(), hwnd = h,
            dwFlags = 0x0000000F/*FLASHW_ALL|TIMERNOFG*/, uCount = 5,
        };
        FlashWindowEx(ref fi);
    }

    private void Send_Click(object s, RoutedEventArgs e) => DoSend();

    private void Input_KeyDown(object s, KeyEventArgs e)
    {
        // Shift+Enter is not handled here and goes to the TextBox.
        if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
        {
            e.Handled = true;
            DoSend();
        }
    }

    private void DoSend()
    {
        string text = InputBox.Text.Trim();
        // Whitespace-only input sends nothing and stays in the box. Otherwise the trimmed text is
        // sent.
        if (text.Length == 0) return;
        InputBox.Clear();
        // Your own copy is shown before Send is raised, so it appears even when no handler is
        // attached.
        AddOwn(text);
        Send?.Invoke(text);
    }
}

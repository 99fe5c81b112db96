using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace Destek.Client.Windows.Services;

/// <summary>
/// Bildirim alanı simgesi (WinForms NotifyIcon): menü Aç / Gözetimsiz erişim / Çıkış,
/// çift tıklama pencereyi açar. Arayüz iş parçacığında oluşturulur; olaylar da orada gelir.
/// </summary>
public sealed class TrayIcon : IDisposable
{
    private readonly Forms.NotifyIcon _icon;
    private readonly Forms.ContextMenuStrip _menu;
    private readonly Drawing.Icon? _ownIcon;
    private bool _disposed;

    public TrayIcon(Action open, Action openUnattended, Action exit)
    {
        _ownIcon = LoadOwnIcon();
        _menu = new Forms.ContextMenuStrip();
        _menu.Items.Add("Aç", null, (_, _) => open());
        _menu.Items.Add("Gözetimsiz erişim", null, (_, _) => openUnattended());
        _menu.Items.Add(new Forms.ToolStripSeparator());
        _menu.Items.Add("Çıkış", null, (_, _) => exit());

        _icon = new Forms.NotifyIcon
        {
            Icon = _ownIcon ?? Drawing.SystemIcons.Application,
            Text = "quaroRo Destek",
            ContextMenuStrip = _menu,
            Visible = true
        };
        _icon.MouseDoubleClick += (_, e) =>
        {
            if (e.Button == Forms.MouseButtons.Left) open();
        };
    }

    /// <summary>Simgenin üstünde kısa bilgi balonu gösterir.</summary>
    public void Balloon(string text)
    {
        if (_disposed) return;
        try
        {
            _icon.ShowBalloonTip(5000, "quaroRo Destek", text, Forms.ToolTipIcon.Info);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Bildirim balonu gösterilemedi: " + ex.Message);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _icon.Visible = false; // simge bildirim alanında asılı kalmasın
        _icon.Dispose();
        _menu.Dispose();
        _ownIcon?.Dispose();
    }

    /// <summary>Exe'nin kendi simgesi; alınamazsa null (Windows'un varsayılan uygulama simgesi kullanılır).</summary>
    private static Drawing.Icon? LoadOwnIcon()
    {
        try
        {
            return Environment.ProcessPath is { } exe ? Drawing.Icon.ExtractAssociatedIcon(exe) : null;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Program simgesi okunamadı: " + ex.Message);
            return null;
        }
    }
}

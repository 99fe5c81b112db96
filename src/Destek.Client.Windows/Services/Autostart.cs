using Microsoft.Win32;

namespace Destek.Client.Windows.Services;

/// <summary>
/// Oturum açılışında programı tepside başlatan kullanıcıya özel Run kaydı
/// (HKCU\Software\Microsoft\Windows\CurrentVersion\Run, "eltaZa" → exe --tray).
/// Hizmet kurulu değilken kullanılır; hatalar günlüğe yazılır, fırlatılmaz.
/// </summary>
public static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "eltaZa";

    /// <summary>Run kaydını bu exe'ye (--tray) yazar; zaten aynıysa dokunmaz.</summary>
    public static void Set()
    {
        try
        {
            var command = $"\"{Environment.ProcessPath}\" --tray";
            using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (key.GetValue(ValueName) as string == command) return;
            key.SetValue(ValueName, command);
            AppLog.Info("Oturum açılışında otomatik başlatma eklendi: " + command);
        }
        catch (Exception ex)
        {
            AppLog.Warn("Otomatik başlatma eklenemedi: " + ex.Message);
        }
    }

    /// <summary>Run kaydını siler (yoksa bir şey yapmaz).</summary>
    public static void Remove()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (key?.GetValue(ValueName) == null) return;
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            AppLog.Info("Oturum açılışındaki otomatik başlatma kaldırıldı");
        }
        catch (Exception ex)
        {
            AppLog.Warn("Otomatik başlatma kaldırılamadı: " + ex.Message);
        }
    }
}

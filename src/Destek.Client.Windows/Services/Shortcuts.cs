using System.Runtime.InteropServices;

namespace Destek.Client.Windows.Services;

/// <summary>Masaüstü kısayolları ("quaroRo Destek.lnk"); WScript.Shell COM nesnesiyle oluşturulur.</summary>
public static class Shortcuts
{
    private const string FileName = "quaroRo Destek.lnk";

    /// <summary>Kullanıcının masaüstündeki kısayol yolu.</summary>
    public static string UserDesktop =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), FileName);

    /// <summary>Ortak (tüm kullanıcılar) masaüstündeki kısayol yolu.</summary>
    public static string PublicDesktop =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), FileName);

    /// <summary>path konumuna target'ı açan kısayol yazar; çalışma klasörü target'ın klasörüdür.
    /// Başarısızsa günlüğe yazar ve false döner.</summary>
    public static bool Create(string path, string target)
    {
        object? shell = null;
        object? link = null;
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell")
                       ?? throw new InvalidOperationException("WScript.Shell bulunamadı");
            shell = Activator.CreateInstance(type)!;
            link = ((dynamic)shell).CreateShortcut(path);
            dynamic shortcut = link;
            shortcut.TargetPath = target;
            shortcut.WorkingDirectory = Path.GetDirectoryName(target) ?? "";
            shortcut.Save();
            AppLog.Info($"Masaüstü kısayolu oluşturuldu: {path} → {target}");
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Warn($"Kısayol oluşturulamadı ({path}): {ex.Message}");
            return false;
        }
        finally
        {
            if (link != null && Marshal.IsComObject(link)) Marshal.FinalReleaseComObject(link);
            if (shell != null && Marshal.IsComObject(shell)) Marshal.FinalReleaseComObject(shell);
        }
    }
}

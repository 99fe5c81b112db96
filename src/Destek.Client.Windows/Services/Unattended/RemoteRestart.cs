using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace Destek.Client.Windows.Services.Unattended;

/// <summary>
/// Uzaktan yeniden başlatma: olağan kapat-aç veya <b>güvenli mod</b> (ağ ile). Güvenli modda
/// hizmetin de açılabilmesi için SafeBoot\Network altına kayıt yapılır; bırakılan bayrak dosyası
/// sayesinde hizmet sonraki başlangıçta safeboot ayarını geri alır, böylece yalnız bir açılış
/// güvenli modda olur.
/// </summary>
public static class RemoteRestart
{
    private const string SafeBootKey = @"SYSTEM\CurrentControlSet\Control\SafeBoot\Network\eltaZa";

    private const int SM_CLEANBOOT = 67;

    /// <summary>Güvenli mod bayrağı: varsa hizmet başlarken safeboot ayarı geri alınır.</summary>
    private static string FlagFile => Path.Combine(DeviceIdentity.MachineDir, "guvenli-mod.flag");

    /// <summary>Bilgisayar şu an güvenli modda mı (SM_CLEANBOOT).</summary>
    public static bool IsSafeMode => GetSystemMetrics(SM_CLEANBOOT) != 0;

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int index);

    private static bool IsAdmin =>
        WindowsIdentity.GetCurrent().IsSystem || Native.Win32.IsCurrentProcessElevated();

    /// <summary>Yeniden başlatmayı uygular; başlatılamadıysa hata metni, uygulandıysa null.</summary>
    public static string? Execute(bool safeMode)
    {
        try
        {
            if (Environment.GetEnvironmentVariable("DESTEK_TEST_NO_RESTART") == "1")
            {
                AppLog.Info($"Test: yeniden başlatma istendi (güvenli mod {safeMode}), uygulanmadı");
                return null;
            }
            if (safeMode)
            {
                if (!IsAdmin)
                    return "Güvenli mod için karşı bilgisayarda yönetici yetkisi (hizmet) gerekiyor.";
                RegisterSafeBoot();
                var (k, o) = Run("bcdedit.exe", "/set", "{current}", "safeboot", "network");
                if (k != 0) return $"Güvenli mod ayarlanamadı (bcdedit {k}): {o.Trim()}";
                Directory.CreateDirectory(DeviceIdentity.MachineDir);
                File.WriteAllText(FlagFile, DateTime.Now.ToString("O"));
            }
            var (code, output) = Run("shutdown.exe", "/r", "/f", "/t", "5", "/d", "p:4:1", "/c",
                "quaroRo Destek: uzaktan yeniden başlatma");
            if (code != 0)
            {
                if (safeMode) ClearSafeBoot(); // uygulanmadıysa geri alınsın
                return $"Yeniden başlatılamadı (shutdown {code}): {output.Trim()}";
            }
            AppLog.Info($"Uzaktan yeniden başlatma uygulanıyor (güvenli mod {safeMode})");
            return null;
        }
        catch (Exception ex)
        {
            AppLog.Error("Yeniden başlatma uygulanamadı", ex);
            return "Yeniden başlatılamadı: " + ex.Message;
        }
    }

    /// <summary>Hizmet başlarken çağrılır. Bayrak varsa sonraki açılış normale dönsün diye
    /// safeboot değeri silinir ve bayrak kaldırılır.</summary>
    public static void CleanupOnServiceStart()
    {
        try
        {
            if (!File.Exists(FlagFile)) return;
            AppLog.Info($"Güvenli mod bayrağı bulundu (şu an güvenli mod: {IsSafeMode}); sonraki açılış normal moda alınıyor");
            ClearSafeBoot();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Güvenli mod ayarı geri alınamadı: " + ex.Message);
        }
    }

    private static void ClearSafeBoot()
    {
        var (k, o) = Run("bcdedit.exe", "/deletevalue", "{current}", "safeboot");
        AppLog.Info($"bcdedit safeboot kaldırma: {k} {o.Trim()}");
        try
        {
            File.Delete(FlagFile);
        }
        catch
        {
        }
    }

    /// <summary>Hizmeti güvenli modda (ağ ile) da başlatılacak şekilde SafeBoot\Network altına kaydeder.</summary>
    public static void RegisterSafeBoot()
    {
        try
        {
            using var sub = Registry.LocalMachine.CreateSubKey(SafeBootKey, true);
            sub.SetValue("", "Service");
        }
        catch (Exception ex)
        {
            AppLog.Warn("Güvenli mod hizmet kaydı yapılamadı: " + ex.Message);
        }
    }

    public static void UnregisterSafeBoot()
    {
        try
        {
            Registry.LocalMachine.DeleteSubKeyTree(SafeBootKey, throwOnMissingSubKey: false);
        }
        catch
        {
        }
    }

    internal static (int Code, string Output) Run(string exe, params string[] args)
    {
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, exe))
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit(15000);
        return (p.ExitCode, output);
    }
}

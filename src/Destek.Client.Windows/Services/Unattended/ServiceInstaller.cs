using System.ComponentModel;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Destek.Client.Windows.Services.Unattended;

/// <summary>
/// "eltaZa" Windows hizmetinin kurulumu ve kaldırılması (yönetici olarak --install-service /
/// --uninstall-service ile çalışır). Program Program Files altına kopyalanır, hizmet oradan
/// "--service" ile SYSTEM hesabında otomatik başlar.
/// </summary>
public static class ServiceInstaller
{
    private const string ServiceName = "eltaZa";
    private const string DisplayName = "quaroRo Destek";

    /// <summary>Hizmetin çalıştırdığı exe: %ProgramFiles%\quaroRo Destek\eltaZa.exe.</summary>
    public static string InstalledExe =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "quaroRo Destek", "eltaZa.exe");

    public static bool IsInstalled
    {
        get
        {
            using var sc = Find();
            return sc != null;
        }
    }

    /// <summary>Kurulu hizmet ya da null; dönen nesneyi çağıran kapatır.</summary>
    public static ServiceController? Find()
    {
        var sc = new ServiceController(ServiceName);
        try
        {
            _ = sc.Status; // hizmet yoksa InvalidOperationException
            return sc;
        }
        catch (Exception)
        {
            sc.Dispose();
            return null;
        }
    }

    /// <summary>Hizmetin durumu, kullanıcıya gösterilecek metin olarak.</summary>
    public static string StatusText()
    {
        try
        {
            using var sc = Find();
            if (sc == null) return "Hizmet kurulu değil";
            return sc.Status switch
            {
                ServiceControllerStatus.Running => "Hizmet kurulu, çalışıyor",
                ServiceControllerStatus.Stopped => "Hizmet kurulu, durdurulmuş",
                ServiceControllerStatus.StartPending or ServiceControllerStatus.ContinuePending => "Hizmet kurulu, başlatılıyor",
                ServiceControllerStatus.StopPending => "Hizmet kurulu, durduruluyor",
                _ => "Hizmet kurulu, duraklatılmış",
            };
        }
        catch (Exception ex)
        {
            AppLog.Warn("Hizmet durumu okunamadı: " + ex.Message);
            return "Hizmet kurulu, durumu okunamadı";
        }
    }

    /// <summary>
    /// Programı yönetici olarak (UAC onayıyla) verilen parametrelerle çalıştırır ve bitmesini bekler.
    /// Çıkış kodu döner; onay verilmezse -1.
    /// </summary>
    public static async Task<int> RunElevatedAsync(string[] args)
    {
        var psi = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true, Verb = "runas" };
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            using var p = Process.Start(psi);
            if (p == null)
            {
                AppLog.Warn("Yönetici olarak başlatılan süreç izlenemedi: " + string.Join(" ", args));
                return 1;
            }
            await p.WaitForExitAsync();
            AppLog.Info($"Yönetici olarak çalışan {string.Join(" ", args)} bitti, çıkış kodu {p.ExitCode}");
            return p.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED: UAC reddedildi
        {
            AppLog.Info("Yönetici onayı verilmedi: " + string.Join(" ", args));
            return -1;
        }
        catch (Exception ex)
        {
            AppLog.Error("Yönetici olarak çalıştırılamadı: " + string.Join(" ", args), ex);
            return 1;
        }
    }

    /// <summary>
    /// Hizmeti kurar ya da günceller: programı kopyalar, ayar dosyasını yazar, makine kimliğini
    /// oluşturur, hizmeti kaydedip başlatır. 0 başarı; aksi hâlde hata kodu (ayrıntısı günlükte).
    /// </summary>
    public static int Install(string? server)
    {
        try
        {
            server = string.IsNullOrWhiteSpace(server) ? App.Config.ServerUrl : server.Trim();
            AppLog.Info($"Hizmet kurulumu başladı: {InstalledExe}, sunucu {server}, kaynak {ClientConfig.ExeDir}");

            // 1. Çalışan hizmet durdurulur (exe kilidi kalksın, yeni ayarlarla başlasın).
            using (var existing = Find())
            {
                if (existing != null) StopService(existing);
            }

            // 2. Program dosyaları
            CopyProgram();

            // 3. Ayar dosyası (sunucu adresi)
            WriteConfig(server);

            // 4. Makine kimliği
            EnsureMachineIdentity(server);

            // 5. Hizmet kaydı
            var binPath = $"\"{InstalledExe}\" --service";
            bool exists;
            using (var sc = Find()) exists = sc != null;
            var (code, output) = exists
                ? Sc("config", ServiceName, "binPath=", binPath, "start=", "auto", "DisplayName=", DisplayName)
                : Sc("create", ServiceName, "binPath=", binPath, "start=", "auto", "DisplayName=", DisplayName);
            if (code != 0)
            {
                AppLog.Warn($"Hizmet kaydedilemedi (sc {code}): {output.Trim()}");
                return code;
            }
            AppLog.Info(exists ? "Hizmet kaydı güncellendi" : "Hizmet oluşturuldu");
            // Çökerse yeniden başlasın (başarısızsa yalnız günlüğe yazılır).
            var (fc, fo) = Sc("failure", ServiceName, "reset=", "86400", "actions=", "restart/5000/restart/10000/restart/60000");
            if (fc != 0) AppLog.Warn($"Hizmet hata ayarı yapılamadı (sc {fc}): {fo.Trim()}");

            // 6. Güvenli modda da başlasın
            RemoteRestart.RegisterSafeBoot();

            // 7. Başlat
            using (var sc = Find())
            {
                if (sc == null) throw new InvalidOperationException("Hizmet oluşturuldu ama bulunamadı");
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                AppLog.Info("Hizmet başlatıldı: " + sc.Status);
            }
            AppLog.Info("Hizmet kurulumu tamamlandı");
            return 0;
        }
        catch (Exception ex)
        {
            AppLog.Error("Hizmet kurulamadı", ex);
            return 1;
        }
    }

    /// <summary>Hizmeti durdurur ve siler; program dosyaları ve makine kimliği kalır (ID değişmez).</summary>
    public static int Uninstall()
    {
        try
        {
            AppLog.Info("Hizmet kaldırılıyor");
            using (var sc = Find())
            {
                if (sc == null)
                {
                    AppLog.Info("Hizmet zaten kurulu değil");
                    RemoteRestart.UnregisterSafeBoot();
                    return 0;
                }
                StopService(sc);
            }
            var (code, output) = Sc("delete", ServiceName);
            if (code != 0)
            {
                AppLog.Warn($"Hizmet silinemedi (sc {code}): {output.Trim()}");
                return code;
            }
            RemoteRestart.UnregisterSafeBoot();
            AppLog.Info("Hizmet kaldırıldı");
            return 0;
        }
        catch (Exception ex)
        {
            AppLog.Error("Hizmet kaldırılamadı", ex);
            return 1;
        }
    }

    private static void StopService(ServiceController sc)
    {
        sc.Refresh();
        if (sc.Status == ServiceControllerStatus.Stopped) return;
        AppLog.Info("Hizmet durduruluyor (" + sc.Status + ")");
        if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        AppLog.Info("Hizmet durduruldu");
    }

    /// <summary>
    /// Programı kurulum klasörüne kopyalar; zaten oradan çalışıyorsa atlanır. Tek dosyalık
    /// yayında yalnız exe kopyalanır (exe örneğin İndirilenler klasöründen çalışıyor olabilir),
    /// değilse exe klasöründeki her dosya (alt klasörleriyle).
    /// </summary>
    private static void CopyProgram()
    {
        var src = Path.GetFullPath(ClientConfig.ExeDir).TrimEnd('\\', '/');
        var dst = Path.GetDirectoryName(InstalledExe)!;
        if (string.Equals(src, Path.GetFullPath(dst).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase))
        {
            AppLog.Info("Program zaten kurulum klasöründen çalışıyor; kopyalama atlandı");
            return;
        }
        Directory.CreateDirectory(dst);
        bool singleFile = string.IsNullOrEmpty(typeof(ServiceInstaller).Assembly.Location);
        if (singleFile)
        {
            CopyFile(Environment.ProcessPath!, InstalledExe);
            AppLog.Info("Program kopyalandı: " + InstalledExe);
            return;
        }
        int count = 0;
        foreach (var file in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(dst, Path.GetRelativePath(src, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            CopyFile(file, target);
            count++;
        }
        AppLog.Info($"Program kopyalandı: {count} dosya → {dst}");
    }

    /// <summary>Dosyayı üzerine yazar; hedef kullanımdaysa (ör. açık agent) eskisi .old adıyla kenara alınır.</summary>
    private static void CopyFile(string source, string target)
    {
        try
        {
            File.Copy(source, target, overwrite: true);
        }
        catch (IOException) when (File.Exists(target))
        {
            var old = target + ".old";
            try { File.Delete(old); } catch { old = $"{target}.{DateTime.Now:yyyyMMddHHmmss}.old"; }
            File.Move(target, old);
            AppLog.Info($"Kullanımdaki dosya kenara alındı: {old}");
            File.Copy(source, target, overwrite: true);
        }
    }

    /// <summary>Kurulu exe'nin yanına destek.config.json: verilen sunucu, diğer ayarlar bu programınkiler.</summary>
    private static void WriteConfig(string server)
    {
        var path = Path.Combine(Path.GetDirectoryName(InstalledExe)!, "destek.config.json");
        var json = JsonSerializer.Serialize(new
        {
            ServerUrl = server,
            App.Config.CheckForUpdates,
            App.Config.UpdateCheckUrl,
        }, new JsonSerializerOptions { WriteIndented = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });
        File.WriteAllText(path, json);
        AppLog.Info("Ayar dosyası yazıldı: " + path);
    }

    /// <summary>Makine kimliği yoksa kullanıcının kimliği, o da yoksa yeni bir kayıt makine kimliği olarak saklanır.</summary>
    private static void EnsureMachineIdentity(string server)
    {
        if (DeviceIdentity.LoadMachine() is { } machine)
        {
            AppLog.Info("Makine kimliği mevcut: " + machine.DeviceCode);
            return;
        }
        var id = DeviceIdentity.LoadUser();
        if (id != null)
        {
            AppLog.Info("Kullanıcının cihaz kimliği makine kimliği olarak kullanılıyor: " + id.DeviceCode);
        }
        else
        {
            AppLog.Info("Cihaz kimliği yok; sunucuya yeni cihaz kaydı yapılıyor");
            // Arayüz iş parçacığında bekleniyor: devamlar dağıtıcıya dönmesin diye havuzda çalıştırılır.
            var reg = Task.Run(() => new ApiClient(server).RegisterDeviceAsync()).GetAwaiter().GetResult();
            id = new DeviceIdentity(reg.DeviceId, reg.DeviceCode, reg.DeviceSecret);
            AppLog.Info("Yeni cihaz kaydı: " + reg.DeviceCode);
        }
        id.SaveMachine();
        AppLog.Info("Makine kimliği kaydedildi");
    }

    /// <summary>sc.exe'yi çalıştırır; çıkış kodu ve çıktısı döner.</summary>
    private static (int Code, string Output) Sc(params string[] args)
    {
        var r = RemoteRestart.Run("sc.exe", args);
        AppLog.Info($"sc {string.Join(" ", args)} → {r.Code}");
        return r;
    }
}

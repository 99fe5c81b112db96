/*
 * Checks the server for a newer build, downloads it, verifies its SHA-256, and then hands the file
 * swap to a hidden PowerShell script. The script waits for this process to exit, replaces the
 * files and relaunches the program. The usual order is FetchAsync, then DownloadAsync, then
 * Install, which ends by shutting the WPF application down so the running exe is released. When
 * the exe folder is protected, the client can signal the running service instead, and
 * ServiceUpdateAsync, running inside the service, does the swap as SYSTEM. Every script records
 * failures in a shared marker file as "version|count|reason", and Failures reads that file back.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using Destek.Client.Windows.Services.Unattended;
using Destek.Shared;
using Microsoft.Win32;

namespace Destek.Client.Windows.Services;

/// <summary>
/// Uygulama güncellemesi: sunucudan sürüm bilgisi ("latest"), paketi indir ve kendi kendini
/// yer değiştirip yeniden başlat. Exe'nin bulunduğu klasöre yazılabiliyorsa oradaki çalışan
/// exe yeniden adlandırılarak eski sürüm .old olarak saklanır ve dosya değiştirilir. Exe
/// klasörü korumalıysa yönetici hizmetiyle güncellenir ya da yedek kopyadan kurulur.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// If the assembly carries no version, this falls back to 0.0, so nearly any version string the
    /// server sends counts as newer.
    /// </summary>
    public static Version Current => typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);

    /// <summary>
    /// ProcessPath is the running exe. It is the file that gets swapped, the folder that is probed
    /// for write access, and the program the zip script relaunches.
    /// </summary>
    private static string ExePath => Environment.ProcessPath!;

    /// <summary>Exe'ye yazılamadığında kurulacak yedek klasör (DataDir\app).</summary>
    private static string FallbackDir => Path.Combine(ClientConfig.DataDir, "app");

    /// <summary>Güncelleme script'lerinin çıktısı (test/tanı için).</summary>
    public static string LogPath => Path.Combine(Path.GetTempPath(), "eltaZa-update.log");

    /// <summary>Sunucuda daha yeni sürüm varsa bilgisini döndürür; yoksa null.</summary>
    public static async Task<UpdateInfo?> FetchAsync()
    {
        // Runs on every check, even when updates are turned off, so leftover .old backups from an
        // earlier swap are removed at startup.
        CleanupOldFiles();
        var cfg = App.Config;
        if (!cfg.CheckForUpdates) return null;
        // An empty UpdateCheckUrl means the endpoint is built from ServerUrl. The trailing slash
        // is trimmed first, so a server URL ending in "/" does not produce "//api".
        var url = string.IsNullOrWhiteSpace(cfg.UpdateCheckUrl)
            ? cfg.ServerUrl.TrimEnd('/') + "/api/updates/latest?platform=Windows"
            : cfg.UpdateCheckUrl;
        try
        {
            // A new client is created for each check. The 10-second timeout surfaces as an
            // exception, which the catch below turns into null.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var info = await http.GetFromJsonAsync<UpdateInfo>(url);
            if (info is null || !Version.TryParse(info.Version, out var remote) || remote <= Current) return null;
            // ToString(3) logs only major.minor.build, so the revision number is not shown.
            AppLog.Info($"Yeni sürüm var: {info.Version} (kurulu {Current.ToString(3)})");
            return info;
        }
        catch (Exception ex)
        {
            // Network, HTTP and JSON errors are all swallowed, so callers cannot tell "check
            // failed" apart from "no update".
            AppLog.Warn("Güncelleme denetlenemedi: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// The extension comes from the URL path alone, so a query string is ignored;
    /// ".../eltaZa.EXE?x=1" yields ".exe". A relative DownloadUrl makes the Uri constructor throw.
    /// </summary>
    private static string ExtOf(UpdateInfo info)
    {
        var path = new Uri(info.DownloadUrl).AbsolutePath;
        return Path.GetExtension(path).ToLowerInvariant();
    }

    /// <summary>Paketi indirir ve SHA-256 özetini doğrular; ilerleme 0-1 arası bildirilir.</summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, string dir, IProgress<double>? progress, CancellationToken ct = default)
    {
        // Both checks run before anything is downloaded. An unsupported type or a missing hash
        // stops the update without writing a file.
        var ext = ExtOf(info);
        if (ext is not (".exe" or ".zip" or ".msi"))
            throw new InvalidOperationException("Desteklenmeyen paket türü: " + ext);
        if (string.IsNullOrWhiteSpace(info.Sha256))
            throw new InvalidOperationException("Sunucu güncelleme paketinin SHA-256 özetini bildirmedi; güvenlik nedeniyle güncelleme yapılmadı.");
        Directory.CreateDirectory(dir);
        // The file name depends only on version and extension, and File.Create truncates, so
        // downloading the same version again overwrites the earlier file.
        var file = Path.Combine(dir, "eltaZa-" + info.Version + ext);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // ResponseHeadersRead lets the body be streamed instead of buffered in memory, which is
        // what makes the progress reports below possible.
        using var res = await http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        // With no Content-Length header, total is 0, so no partial progress is reported and only
        // the final 1 is sent.
        var total = res.Content.Headers.ContentLength ?? 0;
        await using (var src = await res.Content.ReadAsStreamAsync(ct))
        await using (var fs = File.Create(file))
        {
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await fs.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                // Progress is a fraction of the bytes received. For example, 40 MB received of 80
                // MB reports 0.5.
                if (total > 0) progress?.Report((double)done / total);
            }
        }
        string got;
        // The hash is computed by reading the file again after the write streams are closed, so it
        // covers exactly the bytes stored on disk.
        await using (var fs = File.OpenRead(file))
        {
            var hash = await System.Security.Cryptography.SHA256.HashDataAsync(fs, ct);
            got = Convert.ToHexString(hash);
        }
        // Convert.ToHexString returns uppercase hex, so the server's hash is trimmed and compared
        // case-insensitively.
        if (!got.Equals(info.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // A mismatched file is deleted so it can never be installed later.
            File.Delete(file);
            throw new InvalidOperationException("İndirilen dosyanın doğrulaması başarısız (SHA-256 uyuşmuyor).");
        }
        // The final report of 1 comes only after the hash check passes.
        progress?.Report(1);
        return file;
    }

    /// <summary>İndirilen paketi kurar ve uygulamayı yeniden başlatır. Exe klasörüne yazılamıyorsa
    /// yönetici hizmeti (kuruluysa) ya da yedek klasör (DataDir\app) üzerinden kurulup oradan başlatılır.</summary>
    public static void Install(Window owner, UpdateInfo info, string file)
    {
        // DownloadAsync only accepts .exe, .zip or .msi, so the default branch in practice handles
        // the .msi installer.
        switch (ExtOf(info))
        {
            case ".exe":
                LaunchExeSwap(owner, file, info.Version);
                break;
            case ".zip":
                LaunchZipExtract(file, info.Version);
                break;
            default: // .msi vb. -> kurucuyu ayrıca başlat
                // UseShellExecute opens the package through its file association instead of
                // running it as a program.
                Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                break;
        }
        AppLog.Info("Güncelleme " + info.Version + " kuruluyor, uygulama kapanıyor");
        // Shutdown must come after the script has started: the script waits for this process ID
        // before it touches any files.
        Application.Current.Shutdown();
    }

    /// <summary>Yönetici hizmetini (kuruluysa) yeni sürüme güncelle. Hizmetin SYSTEM hesabı exe'ye her
    /// zaman yazabilir. Yeni sürüm yoksa veya paket .exe değilse false.</summary>
    public static async Task<bool> ServiceUpdateAsync(CancellationToken ct)
    {
        // Uses the same check as the client, including the CheckForUpdates setting and the rule
        // that only a strictly newer version counts.
        var info = await FetchAsync();
        if (info is null) return false;
        if (ExtOf(info) != ".exe")
        {
            AppLog.Warn("Hizmet sadece .exe paketiyle güncellenir (" + info.DownloadUrl + ")");
            return false;
        }
        // The package and guncelle.ps1 are both stored under the machine-wide folder, not the
        // per-user temp folder.
        var dir = Path.Combine(DeviceIdentity.MachineDir, "guncelleme");
        var file = await DownloadAsync(info, dir, null, ct);
        var target = ExePath;
        var svc = "eltaZa";
        var logPath = Path.Combine(DeviceIdentity.MachineDir, "logs", "guncelleme.log");
        // The script stops the service and waits up to 30 seconds for this process to end. It then
        // renames the exe to .old and copies the new one in, retrying up to 30 times one second
        // apart. If a backup cannot be deleted, it switches to a timestamped name. After a failed
        // attempt it moves the backup back. The service is started again whether or not the swap
        // worked.
        RunHiddenScript($$"""
            $ErrorActionPreference = 'Continue'
            $log = {{Q(logPath)}}
            function Log($m) { Add-Content -Path $log -Value ("{0:yyyy-MM-dd HH:mm:ss} {1}" -f (Get-Date), $m) -Encoding UTF8 }
            Log 'Hizmet güncellemesi başladı: {{info.Version}}'
            $new = {{Q(file)}}; $target = {{Q(target)}}; $old = "$target.old"
            Stop-Service -Name {{Q(svc)}} -Force -ErrorAction SilentlyContinue
            try { Wait-Process -Id {{Environment.ProcessId}} -Timeout 30 -ErrorAction SilentlyContinue } catch {}
            # Açık agent'lar (süren destek oturumları) kapatılmaz: çalışan exe yeniden adlandırılabilir; eski yedek
            # kilitliyse benzersiz adla yedeklenir.
            $ok = $false
            for ($i = 0; $i -lt 30 -and -not $ok; $i++) {
                try {
                    $old = "$target.old"
                    if (Test-Path -LiteralPath $old) {
                        try { Remove-Item -LiteralPath $old -Force -ErrorAction Stop }
                        catch { $old = "$target.{0:yyyyMMddHHmmss}.old" -f (Get-Date); Log "Önceki yedek silinemedi, yeni yedek adı: $old" }
                    }
                    if (Test-Path $target) { Move-Item -LiteralPath $target -Destination $old -ErrorAction Stop }
                    Copy-Item -LiteralPath $new -Destination $target -Force -ErrorAction Stop
                    $ok = $true
                } catch {
                    Log ("Deneme {0}: {1}" -f $i, $_.Exception.Message)
                    if ((Test-Path $old) -and -not (Test-Path $target)) { Move-Item -LiteralPath $old -Destination $target -Force -ErrorAction SilentlyContinue }
                    Start-Sleep -Seconds 1
                }
            }
            if ($ok) { Remove-Item -LiteralPath $new -Force -ErrorAction SilentlyContinue; Log 'Yeni exe yerleştirildi' } else { Log 'Güncelleme başarısız, eski sürüm kullanılacak' }
            Start-Service -Name {{Q(svc)}}
            Log ('Hizmet durumu: ' + (Get-Service -Name {{Q(svc)}}).Status)
            """, Path.Combine(dir, "guncelle.ps1"));
        // The result only means the script was started; whether the swap worked is recorded in
        // guncelleme.log.
        AppLog.Info("Hizmet " + info.Version + " sürümüne güncelleniyor");
        return true;
    }

    /// <summary>
    /// Picks one of three routes: swap in place when the folder is writable, hand off to the
    /// running service, or install a copy into the fallback folder under DataDir.
    /// </summary>
    private static void LaunchExeSwap(Window owner, string newExe, string version)
    {
        var current = ExePath;
        var dir = Path.GetDirectoryName(current)!;
        string target;
        // Writability is tested by actually creating a file, not by reading permissions.
        if (CanWriteTo(dir))
        {
            target = current; // eski sürüm .old yedeğiyle yerinde değiştirilir
        }
        else if (TryServiceUpdate(current, version))
        {
            // TryServiceUpdate has already started the waiter script, so the swap script must not
            // run as well.
            return; // yönetici hizmeti güncelliyor; bekleyici betik ardından programı yeniden açar
        }
        else
        {
            // exe klasörü korumalı ve hizmet yok: yazılabilir yedek klasöre kur, oradan başlat.
            target = Path.Combine(FallbackDir, Path.GetFileName(current));
            AppLog.Info($"Exe klasörüne yazılamıyor ({dir}); yeni sürüm {target} konumuna kurulup oradan başlatılacak");
        }
        // destek.config.json travels with the exe. The script copies it only when the target
        // folder has none, so in the in-place case, where both paths match, nothing is copied.
        var cfgSrc = Path.Combine(dir, "destek.config.json");
        var cfgDst = Path.Combine(Path.GetDirectoryName(target)!, "destek.config.json");
        // The failure marker path is passed in, so a failed swap increments the same counter that
        // Failures reads.
        var ps = BuildExeSwapScript(newExe, target, version, cfgSrc, cfgDst, Environment.ProcessId, LogPath, FailureFile);
        RunHiddenScript(ps);
    }

    /// <summary>Çalışan istemci hizmetine güncelleme isteği gönderir: hizmet SYSTEM olarak kurulu
    /// exe'yi değiştirir, küçük bekleyici süreç dosya yerleştikten sonra programı yeniden açar.</summary>
    private static bool TryServiceUpdate(string current, string version)
    {
        // Only the exe the service installed can be updated through the service. Full paths are
        // compared case-insensitively, so a copy in another folder returns false.
        if (!string.Equals(Path.GetFullPath(current), Path.GetFullPath(ServiceInstaller.InstalledExe), StringComparison.OrdinalIgnoreCase))
            return false;
        try
        {
            // The controller is disposed before signalling; the update only continues if the
            // service is in the Running state.
            using (var sc = ServiceInstaller.Find())
            {
                if (sc is null || sc.Status != System.ServiceProcess.ServiceControllerStatus.Running)
                {
                    AppLog.Info("Hizmet çalışmıyor; hizmet üzerinden güncellenemez");
                    return false;
                }
            }
            // OpenExisting throws if the service never created this global event. The catch turns
            // that into false, so the fallback folder route is used instead.
            using var ev = EventWaitHandle.OpenExisting("Global\\eltaZa-HizmetGuncelle");
            ev.Set();
        }
        catch (Exception ex)
        {
            AppLog.Info("Hizmete güncelleme isteği gönderilemedi: " + ex.Message);
            return false;
        }
        AppLog.Info($"Güncelleme {version} hizmete devredildi ({current})");
        // The waiter polls the target's file version once per second for up to 180 seconds. It
        // relaunches the program either way and counts a failure when the version never reaches
        // the target.
        var ps = BuildServiceWaitScript(current, version, Environment.ProcessId, LogPath, FailureFile);
        RunHiddenScript(ps);
        return true;
    }

    /// <summary>Yerel program kapanınca çalışan bekleyici: hizmetin exe dosyasını yeni sürümle
    /// değiştirmesini bekler (en fazla timeoutSec sn). Olmazsa başarısızlık işaretlenir; her iki
    /// durumda da program hedef yoldan açılır.</summary>
    internal static string BuildServiceWaitScript(string target, string version, int waitPid, string logPath, string fail, int timeoutSec = 180) => $$"""
        $ErrorActionPreference = 'Continue'
        $log = {{Q(logPath)}}; $target = {{Q(target)}}; $ver = [version]{{Q(version)}}; $fail = {{Q(fail)}}
        function Log($m) { Add-Content -Path $log -Value ("{0:yyyy-MM-dd HH:mm:ss} [hizmet bekleyici] {1}" -f (Get-Date), $m) -Encoding UTF8 }
        Log "Başladı: hedef $target, beklenen sürüm $ver, pid {{waitPid}}"
        try { Wait-Process -Id {{waitPid}} -Timeout 30 -ErrorAction SilentlyContinue } catch {}
        $ok = $false; $fv = $null
        for ($i = 0; $i -lt {{timeoutSec}} -and -not $ok; $i++) {
            try {
                $fv = (Get-Item -LiteralPath $target -ErrorAction Stop).VersionInfo.FileVersion
                if ($fv -and ([version]$fv) -ge $ver) { $ok = $true; break }
            } catch {}
            Start-Sleep -Seconds 1
        }
        if ($ok) {
            Remove-Item -LiteralPath $fail -Force -ErrorAction SilentlyContinue
            Log "Hizmet exe'yi güncelledi (sürüm $fv); program açılıyor"
        } else {
            $n = 1
            try { $p = (Get-Content -LiteralPath $fail -Raw -ErrorAction Stop).Trim().Split('|'); if ($p[0] -eq {{Q(version)}}) { $n = [int]$p[1] + 1 } } catch {}
            Set-Content -LiteralPath $fail -Value ({{Q(version)}} + '|' + $n + '|Hizmet exe dosyasını güncellemedi (sürüm ' + $fv + '). Hizmet günlüğü: %ProgramData%\quaroRo Destek\logs') -Encoding UTF8
            Log "Zaman aşımı: dosya sürümü $fv ($n. başarısızlık); eski sürüm açılıyor"
        }
        Start-Process -FilePath $target
        """;

    /// <summary>Çalışan programı yeni sürümle değiştiren gizli PowerShell betiği. Program kapanınca
    /// hedef exe'den veya .old yedeklerinden çalışan diğer örnekler kapatılır, exe yeniden adlandırılıp
    /// yenisi kopyalanır (en fazla 20 deneme). Başarılıysa ayar dosyası taşınır, başarısızlık işareti
    /// silinir ve yeni sürüm açılır; değilse başarısızlık sayısı işaretlenir ve eski sürüm açılır.</summary>
    internal static string BuildExeSwapScript(string newExe, string target, string version, string cfgSrc, string cfgDst, int waitPid, string logPath, string fail) => $$"""
        $ErrorActionPreference = 'Stop'
        $log = {{Q(logPath)}}
        function Log($m) { Add-Content -Path $log -Value ("{0:yyyy-MM-dd HH:mm:ss} {1}" -f (Get-Date), $m) -Encoding UTF8 }
        $ver = {{Q(version)}}; $fail = {{Q(fail)}}
        $new = {{Q(newExe)}}; $target = {{Q(target)}}
        Log "Güncelleme başladı: $ver -> $target"
        try { Wait-Process -Id {{waitPid}} -Timeout 60 -ErrorAction SilentlyContinue } catch {}
        # Aynı exe'den veya önceki güncellemenin yedeğinden (.old) çalışan diğer örnekler dosyayı kilitler: kapat
        $others = @(Get-Process -ErrorAction SilentlyContinue | Where-Object { $_.Id -ne $PID -and $_.Path -and ($_.Path -ieq $target -or $_.Path -ilike "$target*.old") })
        foreach ($p in $others) { Log ("Açık örnek kapatılıyor: pid {0} {1}" -f $p.Id, $p.Path); Stop-Process -Id $p.Id -Force -ErrorAction SilentlyContinue }
        if ($others.Count -gt 0) { Start-Sleep -Seconds 2 }
        New-Item -ItemType Directory -Force -Path (Split-Path $target) | Out-Null
        $ok = $false; $err = ''
        for ($i = 0; $i -lt 20 -and -not $ok; $i++) {
            try {
                $old = "$target.old"
                if (Test-Path -LiteralPath $old) {
                    try { Remove-Item -LiteralPath $old -Force -ErrorAction Stop }
                    catch { $old = "$target.{0:yyyyMMddHHmmss}.old" -f (Get-Date); Log "Önceki yedek silinemedi (kullanımda), yeni yedek adı: $old" }
                }
                if (Test-Path -LiteralPath $target) { Move-Item -LiteralPath $target -Destination $old -ErrorAction Stop }
                Copy-Item -LiteralPath $new -Destination $target -Force -ErrorAction Stop
                $ok = $true
            } catch {
                $err = $_.Exception.Message
                Log ("Deneme {0}: {1}" -f $i, $err)
                if ((Test-Path -LiteralPath $old) -and -not (Test-Path -LiteralPath $target)) { Move-Item -LiteralPath $old -Destination $target -ErrorAction SilentlyContinue }
                Start-Sleep -Milliseconds 1000
            }
        }
        if ($ok) {
            if ((Test-Path {{Q(cfgSrc)}}) -and -not (Test-Path {{Q(cfgDst)}})) { Copy-Item -LiteralPath {{Q(cfgSrc)}} -Destination {{Q(cfgDst)}} -ErrorAction SilentlyContinue }
            Remove-Item -LiteralPath $new -Force -ErrorAction SilentlyContinue
            Remove-Item -LiteralPath $fail -Force -ErrorAction SilentlyContinue
            Log ("Yeni exe yerleştirildi: {0} (sürüm {1})" -f $target, (Get-Item -LiteralPath $target).VersionInfo.FileVersion)
            Start-Process -FilePath $target
        } else {
            # Başarısızlık sayılır; program açılınca hata ve "Manuel indir" gösterilir, 2. denemeden sonra döngüye girilmez
            $n = 0
            if (Test-Path -LiteralPath $fail) { $parts = (Get-Content -LiteralPath $fail -Raw).Trim().Split('|'); if ($parts[0] -eq $ver) { $n = [int]$parts[1] } }
            New-Item -ItemType Directory -Force -Path (Split-Path $fail) | Out-Null
            Set-Content -LiteralPath $fail -Value ("{0}|{1}|{2}" -f $ver, ($n + 1), $err) -Encoding UTF8
            Log ("Güncelleme başarısız ({0}. deneme), eski sürüm başlatılıyor" -f ($n + 1))
            if (Test-Path -LiteralPath $target) { Start-Process -FilePath $target }
        }
        """;

    /// <summary>
    /// Extracts the zip over the exe folder after this process exits, then relaunches the exe from
    /// its usual path. Unlike the exe route, write access is not checked first.
    /// </summary>
    private static void LaunchZipExtract(string zip, string version)
    {
        // A trailing backslash is removed from ExeDir; for example, "...\App\" becomes "...\App".
        var dir = ClientConfig.ExeDir.TrimEnd('\\');
        // The config file is backed up to TEMP and restored after extraction, so settings survive
        // a package that contains its own config. A failed extraction writes the same
        // "version|count|reason" marker as the exe swap.
        var ps = $$"""
            $ErrorActionPreference = 'Stop'
            try { Wait-Process -Id {{Environment.ProcessId}} -Timeout 60 -ErrorAction SilentlyContinue } catch {}
            $cfg = Join-Path {{Q(dir)}} {{Q("destek.config.json")}}
            $bak = Join-Path $env:TEMP 'destek.config.json.bak'
            if (Test-Path $cfg) { Copy-Item $cfg $bak -Force }
            try {
                Expand-Archive -LiteralPath {{Q(zip)}} -DestinationPath {{Q(dir)}} -Force
                if (Test-Path $bak) { Copy-Item $bak $cfg -Force }
            } catch {
                # Klasöre yazılamadı vb.: başarısızlık sayılır (exe güncellemesindeki gibi) ve eski sürüm açılır
                $fail = {{Q(FailureFile)}}; $n = 0
                if (Test-Path -LiteralPath $fail) { $parts = (Get-Content -LiteralPath $fail -Raw).Trim().Split('|'); if ($parts[0] -eq {{Q(version)}}) { $n = [int]$parts[1] } }
                Set-Content -LiteralPath $fail -Value ("{0}|{1}|{2}" -f {{Q(version)}}, ($n + 1), $_.Exception.Message) -Encoding UTF8
            }
            Start-Process -FilePath {{Q(ExePath)}}
            """;
        // No script path is passed, so the shared temp file name is used.
        RunHiddenScript(ps);
    }

    /// <summary>Scripti dosyaya yaz ve pencere olmadan çalıştır.</summary>
    private static void RunHiddenScript(string ps, string? scriptPath = null)
    {
        // Every client-side script shares this temp file name, so each run overwrites the previous
        // script.
        scriptPath ??= Path.Combine(Path.GetTempPath(), "eltaZa-update.ps1");
        // The byte-order mark makes Windows PowerShell read the file as UTF-8. Without it the
        // Turkish text in the log messages would be decoded with the ANSI code page.
        File.WriteAllText(scriptPath, ps, new System.Text.UTF8Encoding(true));
        // Process.Start returns as soon as PowerShell starts; the caller never waits for the
        // script to finish.
        Process.Start(new ProcessStartInfo("powershell.exe",
            $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{scriptPath}\"")
        { UseShellExecute = false, CreateNoWindow = true });
    }

    /// <summary>
    /// Wraps text as a PowerShell single-quoted literal, doubling any embedded quotes. For example,
    /// a'b becomes 'a''b'. Single quotes also stop $ in paths from being expanded.
    /// </summary>
    private static string Q(string s) => "'" + s.Replace("'", "''") + "'";

    /// <summary>
    /// Creates and deletes an empty file with a unique name. Any exception, such as access denied
    /// or a missing folder, counts as not writable.
    /// </summary>
    private static bool CanWriteTo(string dir)
    {
        try
        {
            var probe = Path.Combine(dir, $".3pd-write-test-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, Array.Empty<byte>());
            File.Delete(probe);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static void CleanupOldFiles()
    {
        // Çalışan programın üstüne bırakılan eski sürüm yedeği (exe.old) burada silinir.
        try
        {
            // The pattern "name.*old" matches both the plain .old backup and the timestamped
            // backups the scripts create. It never matches the running exe itself.
            foreach (var f in Directory.EnumerateFiles(Path.GetDirectoryName(ExePath)!, Path.GetFileName(ExePath) + ".*old"))
            {
                // A backup that is still locked, for example by an instance running from it, is
                // logged and skipped; the other backups are still tried.
                try { File.Delete(f); } catch (Exception ex) { AppLog.Info("Eski yedek silinemedi (" + Path.GetFileName(f) + "): " + ex.Message); }
            }
        }
        catch { }
    }

    /// <summary>Güncelleme betiğinin bıraktığı başarısızlık işareti (sürüm|sayı|neden).</summary>
    private static string FailureFile => Path.Combine(ClientConfig.DataDir, "guncelleme-hata.txt");

    /// <summary>
    /// Returns the recorded failure count and reason for this version, or (0, null) when there is
    /// no marker, the version differs or the data cannot be read.
    /// </summary>
    public static (int Count, string? Reason) Failures(string version)
    {
        try
        {
            if (!File.Exists(FailureFile)) return (0, null);
            // A marker last written more than 6 hours ago is ignored, so an old failure stops
            // blocking automatic retries.
            if (DateTime.Now - File.GetLastWriteTime(FailureFile) > TimeSpan.FromHours(6)) return (0, null);
            // The split is limited to 3 parts, so a reason containing "|" stays whole;
            // "1.5.0|2|access denied" gives (2, "access denied").
            var parts = File.ReadAllText(FailureFile).Trim().Split('|', 3);
            return parts.Length >= 2 && parts[0] == version && int.TryParse(parts[1], out var n)
                ? (n, parts.Length > 2 ? parts[2] : null) : (0, null);
        }
        catch
        {
            return (0, null);
        }
    }

    /// <summary>
    /// A fixed path under ServerUrl, with the trailing slash trimmed so the path is not doubled.
    /// </summary>
    public static string ManualDownloadUrl => App.Config.ServerUrl.TrimEnd('/') + "/indir/eltaZa.exe";
}

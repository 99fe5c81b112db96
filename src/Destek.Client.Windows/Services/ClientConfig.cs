using System.Text.Json;

namespace Destek.Client.Windows.Services;

/// <summary>
/// Program ayarları: exe'nin yanındaki destek.config.json (kurulum ve güncelleme bu dosyayı taşır).
/// Dosya yoksa varsayılan sunucu kullanılır.
/// </summary>
public sealed class ClientConfig
{
    private const string FileName = "destek.config.json";
    private const string DefaultServer = "http://localhost:5080";

    public string ServerUrl { get; set; } = DefaultServer;
    public bool CheckForUpdates { get; set; } = true;
    /// <summary>Boşsa sunucunun /api/updates/latest adresi kullanılır.</summary>
    public string? UpdateCheckUrl { get; set; }
    /// <summary>Sunucu adresinin nereden geldiği (günlük için): dosya ya da varsayılan.</summary>
    public string Source { get; private set; } = "varsayılan";

    /// <summary>Exe'nin bulunduğu klasör.</summary>
    public static string ExeDir => AppContext.BaseDirectory;

    /// <summary>Kullanıcı veri klasörü. Test için DESTEK_DATA_DIR ile elle gösterilebilir.</summary>
    public static string DataDir =>
        Environment.GetEnvironmentVariable("DESTEK_DATA_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "quaroRo Destek");

    public static ClientConfig Load()
    {
        var path = Path.Combine(ExeDir, FileName);
        try
        {
            if (File.Exists(path))
            {
                var cfg = JsonSerializer.Deserialize<ClientConfig>(File.ReadAllText(path),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new ClientConfig();
                if (string.IsNullOrWhiteSpace(cfg.ServerUrl)) cfg.ServerUrl = DefaultServer;
                else cfg.Source = path;
                return cfg;
            }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Ayar dosyası okunamadı (" + path + "): " + ex.Message);
        }
        return new ClientConfig();
    }
}

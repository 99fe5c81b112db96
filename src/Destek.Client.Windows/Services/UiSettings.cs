using System.Text.Json;

namespace Destek.Client.Windows.Services;

/// <summary>Arayüz tercihleri (DataDir\arayuz.json).</summary>
public sealed class UiSettings
{
    private static string FilePath => Path.Combine(ClientConfig.DataDir, "arayuz.json");

    /// <summary>"Arka planda çalışıyor" balonu bir kez gösterildi.</summary>
    public bool TrayHintShown { get; set; }
    /// <summary>Kullanıcı hizmeti kaldırdı: program kendiliğinden arka plana alınmaz.</summary>
    public bool BackgroundOptOut { get; set; }
    /// <summary>Hizmet kurulumu bir kez soruldu.</summary>
    public bool ServiceAsked { get; set; }
    public bool ShortcutCreated { get; set; }
    public bool ShowOffline { get; set; }
    /// <summary>Kullanıcının kapattığı ağaç düğümlerinin anahtarları.</summary>
    public HashSet<string> CollapsedGroups { get; set; } = new();

    public static UiSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(FilePath)) ?? new UiSettings();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Arayüz ayarları okunamadı: " + ex.Message);
        }
        return new UiSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(ClientConfig.DataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception ex)
        {
            AppLog.Warn("Arayüz ayarları kaydedilemedi: " + ex.Message);
        }
    }
}

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Destek.Client.Windows.Services;

/// <summary>
/// Kayıtlı giriş (DataDir\giris.json): e-posta, "beni hatırla" ve yenileme belirteci. Belirteç
/// DeviceIdentity gibi geçerli kullanıcı için ProtectedData ile saklanır.
/// </summary>
public sealed class SavedLogin
{
    private static string FilePath => Path.Combine(ClientConfig.DataDir, "giris.json");

    public string Email { get; set; } = "";
    public bool RememberMe { get; set; }
    [JsonIgnore] public string? RefreshToken { get; set; }
    /// <summary>Dosyadaki korumalı (DPAPI) belirteç, base64.</summary>
    public string? ProtectedToken { get; set; }

    public static SavedLogin Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new SavedLogin();
            var s = JsonSerializer.Deserialize<SavedLogin>(File.ReadAllText(FilePath)) ?? new SavedLogin();
            if (!string.IsNullOrEmpty(s.ProtectedToken))
                s.RefreshToken = Encoding.UTF8.GetString(ProtectedData.Unprotect(
                    Convert.FromBase64String(s.ProtectedToken), null, DataProtectionScope.CurrentUser));
            return s;
        }
        catch (Exception ex)
        {
            AppLog.Warn("Kayıtlı giriş okunamadı: " + ex.Message);
            return new SavedLogin();
        }
    }

    public void Save()
    {
        try
        {
            ProtectedToken = string.IsNullOrEmpty(RefreshToken) ? null : Convert.ToBase64String(ProtectedData.Protect(
                Encoding.UTF8.GetBytes(RefreshToken), null, DataProtectionScope.CurrentUser));
            Directory.CreateDirectory(ClientConfig.DataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
        catch (Exception ex)
        {
            AppLog.Warn("Giriş bilgisi kaydedilemedi: " + ex.Message);
        }
    }
}

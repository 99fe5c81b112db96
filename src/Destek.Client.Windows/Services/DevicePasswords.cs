using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Destek.Client.Windows.Services;

/// <summary>
/// Cihaz koduna göre hatırlanan bağlantı şifreleri (DataDir\sifreler.json); her şifre geçerli
/// kullanıcı için ProtectedData ile saklanır.
/// </summary>
public static class DevicePasswords
{
    private static readonly object Gate = new();
    private static string FilePath => Path.Combine(ClientConfig.DataDir, "sifreler.json");

    public static string? Get(string code)
    {
        lock (Gate)
        {
            try
            {
                return ReadAll().TryGetValue(code, out var v)
                    ? Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(v), null, DataProtectionScope.CurrentUser))
                    : null;
            }
            catch (Exception ex)
            {
                AppLog.Warn("Hatırlanan şifre okunamadı (" + code + "): " + ex.Message);
                return null;
            }
        }
    }

    public static bool Has(string code)
    {
        lock (Gate) return ReadAll().ContainsKey(code);
    }

    public static void Set(string code, string password)
    {
        lock (Gate)
        {
            var all = ReadAll();
            all[code] = Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), null, DataProtectionScope.CurrentUser));
            WriteAll(all);
        }
    }

    public static void Remove(string code)
    {
        lock (Gate)
        {
            var all = ReadAll();
            if (all.Remove(code)) WriteAll(all);
        }
    }

    private static Dictionary<string, string> ReadAll()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath)) ?? new();
        }
        catch (Exception ex)
        {
            AppLog.Warn("Hatırlanan şifreler okunamadı: " + ex.Message);
        }
        return new();
    }

    private static void WriteAll(Dictionary<string, string> all)
    {
        try
        {
            Directory.CreateDirectory(ClientConfig.DataDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(all));
        }
        catch (Exception ex)
        {
            AppLog.Warn("Hatırlanan şifreler kaydedilemedi: " + ex.Message);
        }
    }
}

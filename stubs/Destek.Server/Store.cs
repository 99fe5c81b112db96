// Ürünün kendi sunucusunun yerine geçen sade sunucu (stand-in); istemcinin çağrılarından yazıldı.
// Durum bellekte tutulur ve her değişiklikten sonra bir JSON dosyasına yazılır.
// Erişim: REST ve hub aynı nesneyi kilitler (lock (store)); bu sınıf kendisi kilitlemez.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Destek.Shared;

namespace Destek.Server;

public sealed class Device
{
    public Guid Id { get; set; }
    public string Code { get; set; } = "";
    public string SecretHash { get; set; } = "";
    public string MachineName { get; set; } = "";
    public OsType OsType { get; set; }
    public string OsVersion { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public DateTime? LastSeenAt { get; set; }
    public string? UnattendedHash { get; set; }   // gözetimsiz erişim şifresi (PBKDF2)
    public int? TrustCompanyId { get; set; }       // "şirketime güven": bu firmanın kullanıcıları onaysız bağlanır
}

public sealed class User
{
    public int Id { get; set; }
    public string Email { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public byte Role { get; set; }
    public int? CompanyId { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
    public DateTime? LastLoginAt { get; set; }
}

public sealed class Company
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public bool IsActive { get; set; } = true;
    public DateTime CreatedAt { get; set; }
}

public sealed class SavedDevice
{
    public int Id { get; set; }
    public int OwnerId { get; set; }
    public int? CompanyId { get; set; }            // Company kapsamında cihazın firması
    public Guid DeviceId { get; set; }
    public string DisplayName { get; set; } = "";
    public string? CustomerName { get; set; }
    public string? GroupName { get; set; }
    public string? Notes { get; set; }
    public DeviceScope Visibility { get; set; }
}

public sealed class RefreshToken
{
    public string Hash { get; set; } = "";
    public int UserId { get; set; }
    public DateTime ExpiresAt { get; set; }
}

public sealed class SessionRecord
{
    public Guid Id { get; set; }
    public DateTime StartedAt { get; set; }
    public DateTime? EndedAt { get; set; }
    public int? UserId { get; set; }
    public string? UserName { get; set; }
    public int? CompanyId { get; set; }
    public string? CompanyName { get; set; }
    public string ViewerCode { get; set; } = "";
    public string HostCode { get; set; } = "";
    public string? HostMachine { get; set; }
    public string? EndReason { get; set; }
    public long Bytes { get; set; }
}

public sealed class FileRecord
{
    public Guid SessionId { get; set; }
    public DateTime At { get; set; }
    public byte Direction { get; set; }
    public string FileName { get; set; } = "";
    public long Size { get; set; }
}

public sealed class StoreData
{
    public List<Device> Devices { get; set; } = [];
    public List<User> Users { get; set; } = [];
    public List<Company> Companies { get; set; } = [];
    public List<SavedDevice> Saved { get; set; } = [];
    public List<RefreshToken> RefreshTokens { get; set; } = [];
    public List<SessionRecord> Sessions { get; set; } = [];
    public List<FileRecord> Files { get; set; } = [];
}

public sealed class Store
{
    private static readonly JsonSerializerOptions FileJson = new() { WriteIndented = true };
    private readonly string _file;
    private readonly Dictionary<string, (int UserId, DateTime Expires)> _access = [];
    public StoreData Data { get; }

    public Store(string file)
    {
        _file = file;
        Data = File.Exists(file) ? JsonSerializer.Deserialize<StoreData>(File.ReadAllText(file)) ?? new() : new();
    }

    public void Save()
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(_file))!;
        Directory.CreateDirectory(dir);
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Data, FileJson));
        File.Move(tmp, _file, true);
    }

    // ---- yardımcılar ----

    public static string Random(int bytes = 32) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
    public static string Sha(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));

    public static string HashPassword(string pw)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        var hash = Rfc2898DeriveBytes.Pbkdf2(pw, salt, 100_000, HashAlgorithmName.SHA256, 32);
        return Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
    }

    public static bool VerifyPassword(string pw, string? stored)
    {
        var parts = stored?.Split(':');
        if (parts is not { Length: 2 }) return false;
        var salt = Convert.FromBase64String(parts[0]);
        var hash = Rfc2898DeriveBytes.Pbkdf2(pw, salt, 100_000, HashAlgorithmName.SHA256, 32);
        return CryptographicOperations.FixedTimeEquals(hash, Convert.FromBase64String(parts[1]));
    }

    public Device? DeviceById(Guid id) => Data.Devices.FirstOrDefault(d => d.Id == id);
    public Device? DeviceByCode(string? code) { code = code?.Replace(" ", ""); return Data.Devices.FirstOrDefault(d => d.Code == code); }
    public User? UserById(int id) => Data.Users.FirstOrDefault(u => u.Id == id);
    public User? UserByEmail(string email) => Data.Users.FirstOrDefault(u => u.Email.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase));
    public Company? CompanyById(int? id) => id == null ? null : Data.Companies.FirstOrDefault(c => c.Id == id);
    public string? CompanyName(int? id) => CompanyById(id)?.Name;

    /// <summary>Giriş yapabilir mi: kullanıcı ve (varsa) firması aktif.</summary>
    public bool CanLogIn(User u) => u.IsActive && (u.CompanyId == null || CompanyById(u.CompanyId)?.IsActive == true);

    public string NewDeviceCode()
    {
        while (true)
        {
            var code = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
            if (DeviceByCode(code) == null) return code;
        }
    }

    // ---- token'lar ----

    public string IssueAccess(int userId)
    {
        var t = Random();
        _access[t] = (userId, DateTime.UtcNow.AddHours(12));
        return t;
    }

    public string IssueRefresh(int userId)
    {
        var t = Random();
        Data.RefreshTokens.RemoveAll(r => r.ExpiresAt < DateTime.UtcNow);
        Data.RefreshTokens.Add(new RefreshToken { Hash = Sha(t), UserId = userId, ExpiresAt = DateTime.UtcNow.AddDays(30) });
        return t;
    }

    /// <summary>Refresh token'ı tüketir (döndürülen kullanıcı için yenisi verilir); geçersizse null.</summary>
    public User? TakeRefresh(string? token)
    {
        if (string.IsNullOrEmpty(token)) return null;
        var r = Data.RefreshTokens.FirstOrDefault(x => x.Hash == Sha(token));
        if (r == null) return null;
        Data.RefreshTokens.Remove(r);
        var u = UserById(r.UserId);
        return r.ExpiresAt > DateTime.UtcNow && u != null && CanLogIn(u) ? u : null;
    }

    /// <summary>Kullanıcının tüm oturumlarını kapatır (refresh ve, istenirse, erişim token'ları).</summary>
    public void RevokeUser(int userId, string? keepAccess = null)
    {
        Data.RefreshTokens.RemoveAll(r => r.UserId == userId);
        foreach (var k in _access.Where(a => a.Value.UserId == userId && a.Key != keepAccess).Select(a => a.Key).ToList())
            _access.Remove(k);
    }

    public void DropAccess(string? token) { if (token != null) _access.Remove(token); }

    /// <summary>Erişim token'ının kullanıcısı; token yok, süresi dolmuş ya da hesap pasifse null.</summary>
    public User? UserByAccess(string? token)
    {
        if (string.IsNullOrEmpty(token) || !_access.TryGetValue(token, out var a)) return null;
        if (a.Expires < DateTime.UtcNow) { _access.Remove(token); return null; }
        var u = UserById(a.UserId);
        return u != null && CanLogIn(u) ? u : null;
    }

    /// <summary>Kullanıcının kendi kişisel cihazı ya da kendi firmasının şirket cihazı (düzenleyebilir).</summary>
    public static bool IsOwn(User u, SavedDevice s) => s.Visibility == DeviceScope.Personal
        ? s.OwnerId == u.Id
        : u.CompanyId != null && s.CompanyId == u.CompanyId;

    /// <summary>
    /// Kullanıcının kayıtlı cihaz listesi: kendi kişisel cihazları ve firmasının şirket cihazları
    /// (CompanyName null); sistem yöneticisine diğer firmaların şirket cihazları da (CompanyName dolu).
    /// </summary>
    public IEnumerable<(SavedDevice S, string? CompanyName)> SavedFor(User u)
    {
        var own = Data.Saved.Where(s => IsOwn(u, s)).Select(s => (s, (string?)null));
        if (u.Role != UserRoles.SystemAdmin) return own;
        return own.Concat(Data.Saved.Where(s => s.Visibility == DeviceScope.Company && s.CompanyId != u.CompanyId)
            .Select(s => (s, CompanyName(s.CompanyId))));
    }

    /// <summary>İlk sistem yöneticisi: hiç kullanıcı yokken ayarlardan oluşturulur.</summary>
    public void SeedAdmin(string email, string password, string name)
    {
        if (Data.Users.Count > 0) return;
        Data.Users.Add(new User
        {
            Id = 1, Email = email, DisplayName = name, PasswordHash = HashPassword(password),
            Role = UserRoles.SystemAdmin, CreatedAt = DateTime.UtcNow,
        });
        Save();
    }
}

// Ürünün kendi sunucusunun yerine geçen sade sunucu (stand-in); istemcinin çağrılarından yazıldı.
// Yalnız PROTOCOL.md'deki REST yolları, güncelleme dosyaları ve SignalR hub'ı vardır.
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Destek.Shared;

namespace Destek.Server;

public sealed record Err(string Message);

public static class ServerApp
{
    public static WebApplication Build(string[] args)
    {
        var b = WebApplication.CreateBuilder(args);
        var cfg = b.Configuration;
        var root = b.Environment.ContentRootPath;
        var store = new Store(Path.Combine(root, cfg["DataFile"] ?? "destek-server.json"));
        store.SeedAdmin(cfg["Admin:Email"] ?? "admin@destek.local", cfg["Admin:Password"] ?? "Destek12345",
            cfg["Admin:DisplayName"] ?? "Sistem Yöneticisi");
        var updates = new Updates(Path.Combine(root, cfg["UpdatesDir"] ?? "updates"));
        b.Services.AddSingleton(store).AddSingleton(updates).AddSingleton<Relay>();
        b.Services.AddSignalR(o =>
        {
            o.MaximumReceiveMessageSize = 8 * 1024 * 1024;
            o.MaximumParallelInvocationsPerClient = 4;
        }).AddMessagePackProtocol();

        var app = b.Build();
        var relay = app.Services.GetRequiredService<Relay>();

        // Hub'a yalnız kayıtlı cihaz doğru şifresiyle girer; aksi 401 (istemcinin StartAsync'i hata verir).
        app.Use(async (c, next) =>
        {
            if (c.Request.Path.StartsWithSegments(HubNames.SignalHub) && relay.Refuse(c.Request.Query) is { } why)
            {
                c.Response.StatusCode = 401;
                await c.Response.WriteAsJsonAsync(new Err(why));
                return;
            }
            await next(c);
        });

        MapAuth(app, store);
        MapDevices(app, store, relay);
        MapUsers(app, store, relay);
        MapReports(app, store, relay);
        MapUpdates(app, updates);
        app.MapHub<SignalHub>(HubNames.SignalHub);
        return app;
    }

    // ---- ortak ----

    public static IResult Fail(int code, string text) => Results.Json(new Err(text), statusCode: code);

    public static string? Bearer(HttpContext c)
    {
        var h = c.Request.Headers.Authorization.ToString();
        return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? h[7..].Trim() : null;
    }

    /// <summary>Giriş yapmış kullanıcıyla, durum kilitliyken çalıştırır; token geçersizse 401.</summary>
    private static IResult Authed(Store db, HttpContext c, Func<User, IResult> f)
    {
        lock (db)
        {
            var u = db.UserByAccess(Bearer(c));
            return u == null ? Fail(401, "Oturumunuz geçersiz; lütfen yeniden giriş yapın.") : f(u);
        }
    }

    private static readonly IResult Forbidden = Fail(403, "Bu işlem için yetkiniz yok.");
    private static string? Clean(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    // ---- giriş ----

    private static void MapAuth(WebApplication app, Store db)
    {
        LoginResponse Login(User u, bool remember) =>
            new(db.IssueAccess(u.Id), u.Id, u.DisplayName, u.CompanyId, u.Role, remember ? db.IssueRefresh(u.Id) : null!);

        app.MapPost("/api/auth/login", (LoginRequest r) =>
        {
            lock (db)
            {
                var u = db.UserByEmail(r.Email ?? "");
                if (u == null || !Store.VerifyPassword(r.Password ?? "", u.PasswordHash)) return Fail(401, "E-posta veya şifre hatalı.");
                if (!u.IsActive) return Fail(401, "Hesabınız pasif; yöneticinize başvurun.");
                if (!db.CanLogIn(u)) return Fail(401, "Firmanız pasif; yöneticinize başvurun.");
                u.LastLoginAt = DateTime.UtcNow;
                var res = Login(u, r.RememberMe);
                db.Save();
                return Results.Ok(res);
            }
        });

        app.MapPost("/api/auth/refresh", (RefreshRequest r) =>
        {
            lock (db)
            {
                var u = db.TakeRefresh(r.RefreshToken);
                var res = u == null ? null : Login(u, true);
                db.Save();
                return res == null ? Fail(401, "Oturumun süresi dolmuş; lütfen yeniden giriş yapın.") : Results.Ok(res);
            }
        });

        app.MapPost("/api/auth/logout", (HttpContext c, RefreshRequest? r) =>
        {
            lock (db)
            {
                if (!string.IsNullOrEmpty(r?.RefreshToken)) db.Data.RefreshTokens.RemoveAll(t => t.Hash == Store.Sha(r.RefreshToken));
                db.DropAccess(Bearer(c));
                db.Save();
            }
            return Results.NoContent();
        });

        app.MapPost("/api/auth/change-password", (HttpContext c, ChangePasswordRequest r) => Authed(db, c, u =>
        {
            if (!Store.VerifyPassword(r.CurrentPassword ?? "", u.PasswordHash)) return Fail(400, "Mevcut şifre hatalı.");
            if ((r.NewPassword ?? "").Length < 8) return Fail(400, "Şifre en az 8 karakter olmalı.");
            u.PasswordHash = Store.HashPassword(r.NewPassword!);
            db.RevokeUser(u.Id, keepAccess: Bearer(c));
            var token = r.RememberMe ? db.IssueRefresh(u.Id) : null!;
            db.Save();
            return Results.Ok(new ChangePasswordResponse(token));
        }));
    }

    // ---- cihazlar ----

    private static void MapDevices(WebApplication app, Store db, Relay relay)
    {
        app.MapPost("/api/devices/register", (RegisterDeviceRequest r) =>
        {
            lock (db)
            {
                var secret = Store.Random();
                var d = new Device
                {
                    Id = Guid.NewGuid(), Code = db.NewDeviceCode(), SecretHash = Store.Sha(secret),
                    MachineName = r.MachineName ?? "", OsType = r.OsType, OsVersion = r.OsVersion ?? "",
                    AppVersion = r.AppVersion ?? "", LastSeenAt = DateTime.UtcNow,
                };
                db.Data.Devices.Add(d);
                db.Save();
                return Results.Ok(new RegisterDeviceResponse(d.Id, d.Code, secret));
            }
        });

        SavedDeviceDto Dto(SavedDevice s, string? company)
        {
            var d = db.DeviceById(s.DeviceId);
            return new(s.Id, s.DeviceId, d?.Code ?? "", s.DisplayName, s.CustomerName, s.GroupName, s.Notes, s.Visibility,
                d?.MachineName ?? "", d?.OsType ?? OsType.Windows, relay.IsOnline(s.DeviceId), d?.LastSeenAt, company);
        }

        IResult Write(User u, SaveDeviceRequest r, SavedDevice? s)
        {
            var code = (r.DeviceCode ?? "").Replace(" ", "");
            if (code.Length != 9 || !code.All(char.IsAsciiDigit)) return Fail(400, "Cihaz ID 9 haneli bir sayı olmalı.");
            if (db.DeviceByCode(code) is not { } dev) return Fail(400, "Bu ID ile kayıtlı bir cihaz yok.");
            if (string.IsNullOrWhiteSpace(r.DisplayName)) return Fail(400, "Görünen ad gerekli.");
            if (r.Visibility == DeviceScope.Company && u.CompanyId == null)
                return Fail(400, "Şirket cihazı eklemek için bir firmaya bağlı olmalısınız.");
            if (db.SavedFor(u).Any(x => x.CompanyName == null && x.S != s && x.S.DeviceId == dev.Id && x.S.Visibility == r.Visibility))
                return Fail(400, "Bu cihaz listenizde zaten var.");
            if (s == null)
            {
                s = new SavedDevice { Id = db.Data.Saved.Count == 0 ? 1 : db.Data.Saved.Max(x => x.Id) + 1, OwnerId = u.Id };
                db.Data.Saved.Add(s);
            }
            s.DeviceId = dev.Id;
            s.DisplayName = r.DisplayName.Trim();
            s.CustomerName = Clean(r.CustomerName);
            s.GroupName = Clean(r.GroupName);
            s.Notes = Clean(r.Notes);
            s.Visibility = r.Visibility;
            if (r.Visibility == DeviceScope.Company) s.CompanyId = u.CompanyId;
            else { s.CompanyId = null; s.OwnerId = u.Id; }
            db.Save();
            return Results.Ok();
        }

        app.MapGet("/api/devices/saved", (HttpContext c) => Authed(db, c, u =>
            Results.Ok(db.SavedFor(u).Select(x => Dto(x.S, x.CompanyName)).ToList())));

        app.MapPost("/api/devices/saved", (HttpContext c, SaveDeviceRequest r) => Authed(db, c, u => Write(u, r, null)));

        app.MapPut("/api/devices/saved/{id:int}", (HttpContext c, int id, SaveDeviceRequest r) => Authed(db, c, u =>
            db.Data.Saved.FirstOrDefault(s => s.Id == id && Store.IsOwn(u, s)) is { } s ? Write(u, r, s) : Fail(404, "Cihaz bulunamadı.")));

        app.MapDelete("/api/devices/saved/{id:int}", (HttpContext c, int id) => Authed(db, c, u =>
        {
            if (db.Data.Saved.FirstOrDefault(s => s.Id == id && Store.IsOwn(u, s)) is not { } s) return Fail(404, "Cihaz bulunamadı.");
            db.Data.Saved.Remove(s);
            db.Save();
            return Results.NoContent();
        }));
    }

    // ---- kullanıcılar ve firmalar ----

    private static void MapUsers(WebApplication app, Store db, Relay relay)
    {
        const byte Member = UserRoles.Member, CompanyAdmin = UserRoles.CompanyAdmin, SystemAdmin = UserRoles.SystemAdmin;

        // Sistem yöneticisi herkesi, şirket yöneticisi kendi firmasının (sistem yöneticisi olmayan) kullanıcılarını yönetir.
        bool Manages(User me, User x) => me.Role == SystemAdmin
            || (me.Role == CompanyAdmin && me.CompanyId != null && x.CompanyId == me.CompanyId && x.Role != SystemAdmin);

        UserDto Dto(User x) => new(x.Id, x.CompanyId, db.CompanyName(x.CompanyId)!, x.Email, x.DisplayName, x.Role,
            x.IsActive, x.CreatedAt, x.LastLoginAt);

        string? NewUserError(string? email, string? name, string? pw)
        {
            if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return "Geçerli bir e-posta girin.";
            if (string.IsNullOrWhiteSpace(name)) return "Ad gerekli.";
            if ((pw ?? "").Length < 8) return "Şifre en az 8 karakter olmalı.";
            return db.UserByEmail(email) != null ? "Bu e-posta ile kayıtlı bir kullanıcı var." : null;
        }

        void AddUser(string email, string name, string pw, byte role, int? companyId) => db.Data.Users.Add(new User
        {
            Id = db.Data.Users.Count == 0 ? 1 : db.Data.Users.Max(x => x.Id) + 1, Email = email.Trim(), DisplayName = name.Trim(),
            PasswordHash = Store.HashPassword(pw), Role = role, CompanyId = companyId, CreatedAt = DateTime.UtcNow,
        });

        app.MapGet("/api/users/colleagues", (HttpContext c) => Authed(db, c, u => Results.Ok(db.Data.Users
            .Where(x => x.IsActive && (u.Role == SystemAdmin || (u.CompanyId == null ? x.Id == u.Id : x.CompanyId == u.CompanyId)))
            .Select(x =>
            {
                var code = relay.UserDevice(x.Id);
                return new ColleagueDto(x.Id, x.DisplayName, x.Email, x.Role, code != null, x.CompanyId, db.CompanyName(x.CompanyId), code);
            }).ToList())));

        app.MapGet("/api/users", (HttpContext c) => Authed(db, c, u =>
            u.Role == Member ? Forbidden : Results.Ok(db.Data.Users.Where(x => Manages(u, x)).Select(Dto).ToList())));

        app.MapPost("/api/users", (HttpContext c, RegisterUserRequest r) => Authed(db, c, u =>
        {
            if (u.Role == Member) return Forbidden;
            if (r.Role > SystemAdmin) return Fail(400, "Geçersiz rol.");
            if (u.Role != SystemAdmin && r.Role == SystemAdmin) return Fail(403, "Sistem yöneticisi rolünü yalnız sistem yöneticisi verebilir.");
            if (u.Role != SystemAdmin && (u.CompanyId == null || (r.CompanyId != null && r.CompanyId != u.CompanyId)))
                return Fail(403, "Yalnız kendi firmanızın kullanıcılarını yönetebilirsiniz.");
            var companyId = u.Role == SystemAdmin ? r.CompanyId : u.CompanyId;
            if (companyId != null && db.CompanyById(companyId) == null) return Fail(400, "Firma bulunamadı.");
            if (r.Role == CompanyAdmin && companyId == null) return Fail(400, "Şirket yöneticisi bir firmaya bağlı olmalı.");
            if (NewUserError(r.Email, r.DisplayName, r.Password) is { } err) return Fail(400, err);
            AddUser(r.Email, r.DisplayName, r.Password, r.Role, companyId);
            db.Save();
            return Results.Ok();
        }));

        app.MapPut("/api/users/{id:int}", (HttpContext c, int id, UpdateUserRequest r) => Authed(db, c, u =>
        {
            if (u.Role == Member) return Forbidden;
            if (db.UserById(id) is not { } x) return Fail(404, "Kullanıcı bulunamadı.");
            if (!Manages(u, x)) return Fail(403, "Yalnız kendi firmanızın kullanıcılarını yönetebilirsiniz.");
            if (r.Role > SystemAdmin) return Fail(400, "Geçersiz rol.");
            if (u.Role != SystemAdmin && r.Role == SystemAdmin) return Fail(403, "Sistem yöneticisi rolünü yalnız sistem yöneticisi verebilir.");
            if (string.IsNullOrWhiteSpace(r.DisplayName)) return Fail(400, "Ad gerekli.");
            if (r.Role == CompanyAdmin && x.CompanyId == null) return Fail(400, "Şirket yöneticisi bir firmaya bağlı olmalı.");
            x.DisplayName = r.DisplayName.Trim();
            x.Role = r.Role;
            x.IsActive = r.IsActive;
            if (!x.IsActive) db.RevokeUser(x.Id);
            db.Save();
            return Results.Ok();
        }));

        app.MapPost("/api/users/{id:int}/reset-password", (HttpContext c, int id, ResetPasswordRequest r) => Authed(db, c, u =>
        {
            if (u.Role == Member) return Forbidden;
            if (db.UserById(id) is not { } x) return Fail(404, "Kullanıcı bulunamadı.");
            if (!Manages(u, x)) return Fail(403, "Yalnız kendi firmanızın kullanıcılarını yönetebilirsiniz.");
            if ((r.NewPassword ?? "").Length < 8) return Fail(400, "Şifre en az 8 karakter olmalı.");
            x.PasswordHash = Store.HashPassword(r.NewPassword!);
            db.RevokeUser(x.Id, keepAccess: x.Id == u.Id ? Bearer(c) : null);
            db.Save();
            return Results.Ok();
        }));

        app.MapGet("/api/companies", (HttpContext c) => Authed(db, c, u => u.Role == Member ? Forbidden : Results.Ok(db.Data.Companies
            .Where(x => u.Role == SystemAdmin || x.Id == u.CompanyId).OrderBy(x => x.Name)
            .Select(x => new CompanyDto(x.Id, x.Name, x.IsActive)).ToList())));

        app.MapGet("/api/companies/summary", (HttpContext c) => Authed(db, c, u => u.Role != SystemAdmin ? Forbidden : Results.Ok(db.Data.Companies
            .OrderBy(x => x.Name).Select(x =>
            {
                var users = db.Data.Users.Where(y => y.CompanyId == x.Id).ToList();
                return new CompanySummaryDto(x.Id, x.Name, x.IsActive, x.CreatedAt, users.Count, users.Count(y => y.IsActive),
                    string.Join(", ", users.Where(y => y.Role == CompanyAdmin).Select(y => y.DisplayName)));
            }).ToList())));

        string? CompanyNameError(string? name, int id) =>
            string.IsNullOrWhiteSpace(name) ? "Firma adı gerekli."
            : db.Data.Companies.Any(x => x.Id != id && x.Name.Equals(name.Trim(), StringComparison.OrdinalIgnoreCase)) ? "Bu adla bir firma zaten var."
            : null;

        app.MapPost("/api/companies", (HttpContext c, CreateCompanyRequest r) => Authed(db, c, u =>
        {
            if (u.Role != SystemAdmin) return Forbidden;
            if (CompanyNameError(r.Name, 0) is { } err) return Fail(400, err);
            var withAdmin = !string.IsNullOrWhiteSpace(r.AdminEmail) || !string.IsNullOrWhiteSpace(r.AdminName)
                || !string.IsNullOrEmpty(r.AdminPassword);
            if (withAdmin && NewUserError(r.AdminEmail, r.AdminName, r.AdminPassword) is { } adminErr) return Fail(400, adminErr);
            var co = new Company
            {
                Id = db.Data.Companies.Count == 0 ? 1 : db.Data.Companies.Max(x => x.Id) + 1, Name = r.Name.Trim(), CreatedAt = DateTime.UtcNow,
            };
            db.Data.Companies.Add(co);
            if (withAdmin) AddUser(r.AdminEmail!, r.AdminName!, r.AdminPassword!, CompanyAdmin, co.Id);
            db.Save();
            return Results.Ok();
        }));

        app.MapPut("/api/companies/{id:int}", (HttpContext c, int id, UpdateCompanyRequest r) => Authed(db, c, u =>
        {
            if (u.Role != SystemAdmin) return Forbidden;
            if (db.CompanyById(id) is not { } co) return Fail(404, "Firma bulunamadı.");
            if (CompanyNameError(r.Name, id) is { } err) return Fail(400, err);
            co.Name = r.Name.Trim();
            co.IsActive = r.IsActive;
            if (!co.IsActive) foreach (var x in db.Data.Users.Where(x => x.CompanyId == id)) db.RevokeUser(x.Id);
            db.Save();
            return Results.Ok();
        }));
    }

    // ---- raporlar ----

    private static void MapReports(WebApplication app, Store db, Relay relay)
    {
        // Üye kendi oturumlarını, şirket yöneticisi firmasınınkileri, sistem yöneticisi hepsini görür.
        IEnumerable<SessionRecord> Visible(User u) => db.Data.Sessions.Where(r => u.Role == UserRoles.SystemAdmin || r.UserId == u.Id
            || (u.Role == UserRoles.CompanyAdmin && u.CompanyId != null && r.CompanyId == u.CompanyId));

        static bool Range(string? from, string? to, out DateTime a, out DateTime z)
        {
            a = DateTime.MinValue; z = DateTime.MaxValue;
            bool Parse(string? s, out DateTime d) => DateTime.TryParse(s, CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d);
            if (!string.IsNullOrEmpty(from) && !Parse(from, out a)) return false;
            return string.IsNullOrEmpty(to) || Parse(to, out z);   // UTC anları: from ≤ t < to
        }

        static bool Match(string? q, params string?[] fields)
        {
            q = q?.Trim();
            if (string.IsNullOrEmpty(q)) return true;
            var bare = q.Replace(" ", "");
            return fields.Any(f => f != null && (f.Contains(q, StringComparison.OrdinalIgnoreCase)
                || (bare.Length > 0 && f.Contains(bare, StringComparison.OrdinalIgnoreCase))));
        }

        const string BadDate = "Tarih ISO 8601 biçiminde (UTC an) olmalı.";

        app.MapGet("/api/reports/sessions", (HttpContext c, string? from, string? to, string? q) => Authed(db, c, u =>
        {
            if (!Range(from, to, out var a, out var z)) return Fail(400, BadDate);
            var files = db.Data.Files.ToLookup(f => f.SessionId);
            return Results.Ok(Visible(u).Where(r => r.StartedAt >= a && r.StartedAt < z)
                .Where(r => Match(q, r.UserName, r.CompanyName, r.ViewerCode, r.HostCode, r.HostMachine)
                    || files[r.Id].Any(f => Match(q, f.FileName)))
                .OrderByDescending(r => r.StartedAt).Take(2000)
                .Select(r => new SessionReportRow(r.Id, r.StartedAt, r.EndedAt, r.UserName!, r.CompanyName, r.ViewerCode, r.HostCode,
                    r.HostMachine, r.EndReason, relay.LiveBytes(r.Id) ?? r.Bytes, files[r.Id].Count()))
                .ToList());
        }));

        app.MapGet("/api/reports/files", (HttpContext c, string? from, string? to, string? q) => Authed(db, c, u =>
        {
            if (!Range(from, to, out var a, out var z)) return Fail(400, BadDate);
            var sessions = Visible(u).ToDictionary(r => r.Id);
            return Results.Ok(db.Data.Files.Where(f => f.At >= a && f.At < z && sessions.ContainsKey(f.SessionId))
                .Select(f => (f, r: sessions[f.SessionId]))
                .Where(x => Match(q, x.r.UserName, x.r.CompanyName, x.r.ViewerCode, x.r.HostCode, x.r.HostMachine, x.f.FileName))
                .OrderByDescending(x => x.f.At).Take(2000)
                .Select(x => new FileReportRow(x.f.At, x.f.SessionId, x.r.UserName!, x.r.HostCode, x.r.HostMachine,
                    x.f.Direction, x.f.FileName, x.f.Size))
                .ToList());
        }));
    }

    // ---- güncellemeler ----

    private static void MapUpdates(WebApplication app, Updates updates)
    {
        app.MapGet("/api/updates/latest", (HttpRequest req, string? platform) =>
        {
            if (platform != null && !platform.Equals("Windows", StringComparison.OrdinalIgnoreCase))
                return Fail(404, "Bu platform için güncelleme yok.");
            if (updates.Latest() is not { } p) return Fail(404, "Güncelleme yok.");
            var url = $"{req.Scheme}://{req.Host}{req.PathBase}/api/updates/files/{Uri.EscapeDataString(p.Name)}";
            return Results.Ok(new UpdateInfo(p.VersionText, url, updates.Sha256(p.Path), null, false));
        });

        app.MapGet("/api/updates/files/{name}", (string name) => updates.Find(name) is { } path
            ? Results.File(path, "application/octet-stream", name, enableRangeProcessing: true)
            : Fail(404, "Dosya bulunamadı."));

        app.MapGet("/indir/eltaZa.exe", () => updates.Latest(".exe") is { } p
            ? Results.File(p.Path, "application/octet-stream", "eltaZa.exe", enableRangeProcessing: true)
            : Fail(404, "İndirilecek program yok."));
    }
}

/// <summary>Güncelleme klasörü: eltaZa-&lt;sürüm&gt;.exe|zip|msi dosyaları.</summary>
public sealed class Updates(string dir)
{
    private static readonly Regex Pattern = new(@"^eltaZa-(\d+(?:\.\d+){1,3})\.(exe|zip|msi)$", RegexOptions.IgnoreCase);
    private readonly ConcurrentDictionary<string, (DateTime Time, long Length, string Hash)> _sha = new();

    public sealed record Package(string Path, string Name, string VersionText, Version Version);

    public static Version Norm(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>En yeni paket (aynı sürümde .exe önce); ext verilirse yalnız o tür.</summary>
    public Package? Latest(string? ext = null)
    {
        if (!Directory.Exists(dir)) return null;
        return Directory.GetFiles(dir)
            .Select(p => (p, m: Pattern.Match(Path.GetFileName(p))))
            .Where(x => x.m.Success && (ext == null || ("." + x.m.Groups[2].Value).Equals(ext, StringComparison.OrdinalIgnoreCase)))
            .Select(x => new Package(x.p, Path.GetFileName(x.p), x.m.Groups[1].Value, Norm(Version.Parse(x.m.Groups[1].Value))))
            .OrderByDescending(p => p.Version)
            .ThenBy(p => "exe zip msi".IndexOf(Path.GetExtension(p.Name)[1..].ToLowerInvariant(), StringComparison.Ordinal))
            .FirstOrDefault();
    }

    public string? Find(string name)
    {
        var path = Path.Combine(dir, name);
        return Pattern.IsMatch(name) && File.Exists(path) ? path : null;
    }

    public string Sha256(string path)
    {
        var fi = new FileInfo(path);
        if (_sha.TryGetValue(path, out var c) && c.Time == fi.LastWriteTimeUtc && c.Length == fi.Length) return c.Hash;
        using var fs = File.OpenRead(path);
        var hash = Convert.ToHexString(SHA256.HashData(fs));
        _sha[path] = (fi.LastWriteTimeUtc, fi.Length, hash);
        return hash;
    }
}

using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Destek.Server;
using Destek.Client.Windows.Services;
using Destek.Shared;
using static Destek.Client.Windows.Services.ApiClient.RefreshResult;

namespace Destek.Tests;

/// <summary>Giriş, çıkış, kayıtlı cihazlar ve raporların tarih aralığı: ApiClient sunucu yerine geçene karşı.</summary>
[Collection("sunucu")]
public sealed class ApiTests(ServerFixture server)
{
    private const string Email = "admin@destek.local", Password = "Destek12345";

    private async Task<ApiClient> Admin()
    {
        var api = new ApiClient(server.Url);
        Assert.True(await api.LoginAsync(Email, Password, false));
        return api;
    }

    [Fact]
    public async Task BeniHatirla_BelirtecleYeniIstemciGirer()
    {
        var api = new ApiClient(server.Url);
        Assert.True(await api.LoginAsync(Email, Password, rememberMe: true));
        var token = api.Session!.RefreshToken;
        Assert.False(string.IsNullOrEmpty(token));

        var fresh = new ApiClient(server.Url);
        Assert.Equal(Success, await fresh.RefreshAsync(token));
        Assert.Equal(api.Session.UserId, fresh.Session!.UserId);
        Assert.False(string.IsNullOrEmpty(fresh.Session.RefreshToken)); // yenisi kaydedilir
    }

    [Fact]
    public async Task YanlisSifre_FalseVeIleti()
    {
        var api = new ApiClient(server.Url);
        Assert.False(await api.LoginAsync(Email, "yanlis-sifre", false));
        Assert.False(string.IsNullOrWhiteSpace(api.LoginError));
        Assert.Null(api.Session);
    }

    [Fact]
    public async Task Yenileme_BilinmeyenBelirtecInvalid_SunucuYoksaNetworkError()
    {
        Assert.Equal(Invalid, await new ApiClient(server.Url).RefreshAsync("bilinmeyen"));
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop(); // kapalı port: kimse yanıt vermez
        Assert.Equal(NetworkError, await new ApiClient($"http://127.0.0.1:{port}").RefreshAsync("x"));
    }

    [Fact]
    public async Task KayitliCihaz_EkleListeleGuncelleSil()
    {
        var api = await Admin();
        var code = (await api.RegisterDeviceAsync()).DeviceCode;
        var req = new SaveDeviceRequest(code, "Muhasebe PC", "Acme", "Ofis", "", DeviceScope.Personal);
        Assert.Null(await api.SaveDeviceAsync(req));
        var saved = Assert.Single(await api.GetSavedDevicesAsync(), d => d.DeviceCode == code);
        Assert.Equal(("Muhasebe PC", "Acme"), (saved.DisplayName, saved.CustomerName));

        Assert.Null(await api.UpdateSavedDeviceAsync(saved.Id, req with { DisplayName = "Kasa PC" }));
        Assert.Equal("Kasa PC", Assert.Single(await api.GetSavedDevicesAsync(), d => d.DeviceCode == code).DisplayName);

        await api.DeleteSavedDeviceAsync(saved.Id);
        Assert.DoesNotContain(await api.GetSavedDevicesAsync(), d => d.DeviceCode == code);
    }

    [Fact]
    public async Task KayitliCihaz_KayitsizKod_SunucununIletisiDoner()
    {
        var api = await Admin();
        var before = (await api.GetSavedDevicesAsync()).Select(d => d.Id);
        var err = await api.SaveDeviceAsync(new SaveDeviceRequest("000000000", "Yok", "", "", "", DeviceScope.Personal));
        Assert.Equal("Bu ID ile kayıtlı bir cihaz yok.", err);
        Assert.Equal(before, (await api.GetSavedDevicesAsync()).Select(d => d.Id));
    }

    [Fact]
    public async Task Cikis_BeniHatirlamadan_EskiErisimBelirteciGecersizOlur()
    {
        var api = await Admin();
        var token = api.Session!.Token;
        await api.LogoutAsync(null);
        Assert.Null(api.Session);
        using var http = new HttpClient { BaseAddress = new Uri(server.Url) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        Assert.Equal(HttpStatusCode.Unauthorized, (await http.GetAsync("api/devices/saved")).StatusCode);
    }

    [Fact]
    public async Task Firma_YoneticisiYalnizFirmasiniYonetir_PasifKullaniciGiremez()
    {
        var tag = Guid.NewGuid().ToString("N")[..8];
        string boss = $"yonetici-{tag}@firma.local", member = $"uye-{tag}@firma.local";
        var admin = await Admin();
        Assert.Null(await admin.CreateCompanyAsync(new CreateCompanyRequest("Firma " + tag, boss, "Yönetici", "Gecici12345")));

        var companyAdmin = new ApiClient(server.Url);
        Assert.True(await companyAdmin.LoginAsync(boss, "Gecici12345", false));
        Assert.True(companyAdmin.IsAdmin && !companyAdmin.IsSystemAdmin);
        Assert.Null(await companyAdmin.CreateUserAsync(new RegisterUserRequest(member, "Üye", "Gecici12345", null)));
        var users = await companyAdmin.GetUsersAsync();
        Assert.Equal([member, boss], users.Select(u => u.Email).Order()); // admin@destek.local ve başka firmalar yok
        var m = users.Single(u => u.Email == member);
        Assert.Equal("Sistem yöneticisi rolünü yalnız sistem yöneticisi verebilir.",
            await companyAdmin.UpdateUserAsync(m.Id, new UpdateUserRequest("Üye", UserRoles.SystemAdmin, true)));

        Assert.Null(await companyAdmin.UpdateUserAsync(m.Id, new UpdateUserRequest("Üye", UserRoles.Member, false)));
        var api = new ApiClient(server.Url);
        Assert.False(await api.LoginAsync(member, "Gecici12345", false));
        Assert.Equal("Hesabınız pasif; yöneticinize başvurun.", api.LoginError);
    }

    [Fact]
    public async Task Rapor_YerelGeceYarisindanSonrakiOturum_OGununAraligindadir()
    {
        var tz = Environment.GetEnvironmentVariable("TZ");
        Environment.SetEnvironmentVariable("TZ", "Europe/Istanbul"); // UTC+3, makinenin saat diliminden bağımsız
        TimeZoneInfo.ClearCachedData();
        try
        {
            var api = await Admin();
            var host = Guid.NewGuid().ToString("N");
            var sid = Guid.NewGuid();
            var at = new DateTime(2026, 12, 9, 22, 30, 0, DateTimeKind.Utc); // yerel 10.12 01:30
            lock (server.Store)
            {
                server.Store.Data.Sessions.Add(new SessionRecord { Id = sid, StartedAt = at, UserName = "Test", HostCode = host });
                server.Store.Data.Files.Add(new FileRecord { SessionId = sid, At = at, Direction = 1, FileName = "a.txt" });
            }
            DateTime day10 = new(2026, 12, 10), day9 = new(2026, 12, 9); // DatePicker gibi: yerel gün
            Assert.Equal(sid, Assert.Single(await api.GetSessionReportAsync(day10, day10, host)).Id);
            Assert.Equal(sid, Assert.Single(await api.GetFileReportAsync(day10, day10, host)).SessionId);
            Assert.Empty(await api.GetSessionReportAsync(day9, day9, host));
            Assert.Empty(await api.GetFileReportAsync(day9, day9, host));
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", tz);
            TimeZoneInfo.ClearCachedData();
        }
    }
}

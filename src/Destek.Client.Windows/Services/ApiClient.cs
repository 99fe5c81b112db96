using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Destek.Shared;

namespace Destek.Client.Windows.Services;

/// <summary>
/// Sunucunun REST API'si. Giriş yapılınca oturum (erişim belirteci) tutulur ve her isteğe eklenir.
/// Reddedilen istekte sunucunun Türkçe iletisi döner (string? döndüren metotlar) ya da
/// HttpRequestException olarak fırlatılır (liste metotları).
/// </summary>
public sealed class ApiClient
{
    public enum RefreshResult { Success, Invalid, NetworkError }

    private readonly HttpClient _http;

    public ApiClient(string serverUrl)
    {
        _http = new HttpClient { BaseAddress = new Uri(serverUrl.TrimEnd('/') + "/"), Timeout = TimeSpan.FromSeconds(20) };
    }

    public LoginResponse? Session { get; private set; }
    /// <summary>Oturumun alındığı an (UTC); eskiyen oturum yenilenir.</summary>
    public DateTime SessionIssuedAt { get; private set; }
    public bool IsAdmin => Session?.Role >= UserRoles.CompanyAdmin;
    public bool IsSystemAdmin => Session?.Role == UserRoles.SystemAdmin;
    /// <summary>Son başarısız girişte sunucunun iletisi.</summary>
    public string? LoginError { get; private set; }

    // ---- Cihaz ----

    public Task<RegisterDeviceResponse> RegisterDeviceAsync()
        => ReadAsync<RegisterDeviceResponse>(HttpMethod.Post, "api/devices/register", new RegisterDeviceRequest(
            Environment.MachineName, OsType.Windows, Environment.OSVersion.VersionString, UpdateService.Current.ToString(3)));

    // ---- Giriş ----

    public async Task<bool> LoginAsync(string email, string password, bool rememberMe)
    {
        LoginError = null;
        using var res = await _http.SendAsync(Request(HttpMethod.Post, "api/auth/login", new LoginRequest(email, password, rememberMe)));
        if (res.StatusCode == HttpStatusCode.Unauthorized)
        {
            LoginError = await ErrorOf(res);
            return false;
        }
        await EnsureOk(res);
        SetSession(await res.Content.ReadFromJsonAsync<LoginResponse>());
        return true;
    }

    /// <summary>Kayıtlı yenileme belirteciyle sessiz giriş.</summary>
    public async Task<RefreshResult> RefreshAsync(string refreshToken)
    {
        try
        {
            using var res = await _http.PostAsJsonAsync("api/auth/refresh", new RefreshRequest(refreshToken));
            if (res.StatusCode == HttpStatusCode.Unauthorized) return RefreshResult.Invalid;
            if (!res.IsSuccessStatusCode) return RefreshResult.NetworkError; // sunucu sorunu: sonra tekrar denenir
            SetSession(await res.Content.ReadFromJsonAsync<LoginResponse>());
            return RefreshResult.Success;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AppLog.Warn("Oturum yenilenemedi: " + ConnectionErrors.Detail(ex));
            return RefreshResult.NetworkError;
        }
    }

    /// <summary>Çıkış: yenileme belirteci sunucuda iptal edilir; sunucuya ulaşılamasa da oturum kapanır.</summary>
    public async Task LogoutAsync(string? refreshToken)
    {
        try
        {
            if (Session != null || !string.IsNullOrEmpty(refreshToken))
                using (await _http.SendAsync(Request(HttpMethod.Post, "api/auth/logout", new RefreshRequest(refreshToken ?? "")))) { }
        }
        catch (Exception ex)
        {
            AppLog.Warn("Çıkış sunucuya bildirilemedi: " + ex.Message);
        }
        Session = null;
    }

    public async Task<(string? Error, string? RefreshToken)> ChangePasswordAsync(string currentPassword, string newPassword, bool rememberMe)
    {
        using var res = await _http.SendAsync(Request(HttpMethod.Post, "api/auth/change-password",
            new ChangePasswordRequest(currentPassword, newPassword, rememberMe)));
        if (!res.IsSuccessStatusCode) return (await ErrorOf(res), null);
        return (null, (await res.Content.ReadFromJsonAsync<ChangePasswordResponse>())?.RefreshToken);
    }

    // ---- Kayıtlı cihazlar ----

    public Task<List<SavedDeviceDto>> GetSavedDevicesAsync() => ReadAsync<List<SavedDeviceDto>>(HttpMethod.Get, "api/devices/saved");
    public Task<string?> SaveDeviceAsync(SaveDeviceRequest req) => SendAsync(HttpMethod.Post, "api/devices/saved", req);
    public Task<string?> UpdateSavedDeviceAsync(int id, SaveDeviceRequest req) => SendAsync(HttpMethod.Put, $"api/devices/saved/{id}", req);

    public async Task DeleteSavedDeviceAsync(int id)
    {
        using var res = await _http.SendAsync(Request(HttpMethod.Delete, $"api/devices/saved/{id}"));
        await EnsureOk(res);
    }

    // ---- Kullanıcılar ve firmalar ----

    public Task<List<ColleagueDto>> GetColleaguesAsync() => ReadAsync<List<ColleagueDto>>(HttpMethod.Get, "api/users/colleagues");
    public Task<List<UserDto>> GetUsersAsync() => ReadAsync<List<UserDto>>(HttpMethod.Get, "api/users");
    public Task<string?> CreateUserAsync(RegisterUserRequest req) => SendAsync(HttpMethod.Post, "api/users", req);
    public Task<string?> UpdateUserAsync(int id, UpdateUserRequest req) => SendAsync(HttpMethod.Put, $"api/users/{id}", req);
    public Task<string?> ResetPasswordAsync(int id, string newPassword)
        => SendAsync(HttpMethod.Post, $"api/users/{id}/reset-password", new ResetPasswordRequest(newPassword));

    public Task<List<CompanyDto>> GetCompaniesAsync() => ReadAsync<List<CompanyDto>>(HttpMethod.Get, "api/companies");
    public Task<List<CompanySummaryDto>> GetCompanySummariesAsync() => ReadAsync<List<CompanySummaryDto>>(HttpMethod.Get, "api/companies/summary");
    public Task<string?> CreateCompanyAsync(CreateCompanyRequest req) => SendAsync(HttpMethod.Post, "api/companies", req);
    public Task<string?> UpdateCompanyAsync(int id, UpdateCompanyRequest req) => SendAsync(HttpMethod.Put, $"api/companies/{id}", req);

    // ---- Raporlar ----

    public Task<List<SessionReportRow>> GetSessionReportAsync(DateTime from, DateTime to, string? q)
        => ReadAsync<List<SessionReportRow>>(HttpMethod.Get, "api/reports/sessions" + Range(from, to, q));
    public Task<List<FileReportRow>> GetFileReportAsync(DateTime from, DateTime to, string? q)
        => ReadAsync<List<FileReportRow>>(HttpMethod.Get, "api/reports/files" + Range(from, to, q));

    private static string Range(DateTime from, DateTime to, string? q)
        => $"?from={from.Date.ToUniversalTime():o}&to={to.Date.AddDays(1).ToUniversalTime():o}&q={Uri.EscapeDataString(q?.Trim() ?? "")}";

    // ---- Yardımcılar ----

    private void SetSession(LoginResponse? session)
    {
        Session = session ?? throw new InvalidDataException("Sunucu oturum bilgisi göndermedi.");
        SessionIssuedAt = DateTime.UtcNow;
    }

    private HttpRequestMessage Request(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, path);
        if (Session != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Session.Token);
        if (body != null) req.Content = JsonContent.Create(body, body.GetType());
        return req;
    }

    private async Task<T> ReadAsync<T>(HttpMethod method, string path, object? body = null)
    {
        using var res = await _http.SendAsync(Request(method, path, body));
        await EnsureOk(res);
        return (await res.Content.ReadFromJsonAsync<T>())!;
    }

    private async Task<string?> SendAsync(HttpMethod method, string path, object body)
    {
        using var res = await _http.SendAsync(Request(method, path, body));
        return res.IsSuccessStatusCode ? null : await ErrorOf(res);
    }

    private static async Task EnsureOk(HttpResponseMessage res)
    {
        if (!res.IsSuccessStatusCode) throw new HttpRequestException(await ErrorOf(res), null, res.StatusCode);
    }

    /// <summary>Sunucunun { "message": "..." } iletisi; yoksa durum kodlu genel metin.</summary>
    private static async Task<string> ErrorOf(HttpResponseMessage res)
    {
        try
        {
            if (await res.Content.ReadFromJsonAsync<ErrorBody>() is { Message: { Length: > 0 } m }) return m;
        }
        catch (Exception) { }
        return $"Sunucu isteği reddetti ({(int)res.StatusCode}).";
    }

    private sealed record ErrorBody(string? Message);
}

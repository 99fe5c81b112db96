namespace Destek.Shared;

// ----- Auth istek/cevap modelleri (Auth akışı) --------------------------
// Not: Bu modeller hem Auth.API (controller girdisi) hem de WebUI
// (HttpClient üzerinden gönderim) tarafından kullanılır.

public record RegisterUserRequest(
    string Email,
    string DisplayName,
    string Password,
    int? CompanyId,
    // Verilmezse 0 (Üye).
    byte Role = UserRoles.Member);

public record LoginRequest(string Email, string Password, bool RememberMe = false);

// Token + RefreshToken cift: access token = "token" (JWT), refreshToken
// = "refreshToken" (ham refresh token; hesapta sadece hash'i saklanir).
// Role kullanici seviyesini tasir (0 Üye / 1 Şirket yöneticisi / 2 Sistem yöneticisi).
public record LoginResponse(string Token, int UserId, string DisplayName, int? CompanyId, byte Role = UserRoles.Member, string RefreshToken = null);

// Refresh akisinda (POST /api/auth/refresh) kullanilan istek.
public record RefreshRequest(string RefreshToken);

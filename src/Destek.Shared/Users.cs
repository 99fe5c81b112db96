namespace Destek.Shared;

// Kullanici sifre degistirme istek/cevap modelleri. ChangePasswordRequest
// govdesi: currentPassword, newPassword, rememberMe. Cevap yeni refresh
// token'i tasir.
public record ChangePasswordRequest(string CurrentPassword, string NewPassword, bool RememberMe = false);
public record ChangePasswordResponse(string RefreshToken);

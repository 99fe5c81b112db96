namespace Destek.Shared;

/// <summary>
/// Yeniden başlatma isteğinin sonucu.
/// ViaService true ise servis yoluyla başlatıldı.
/// </summary>
public record RestartResult(string? Token, string? Error, bool ViaService);

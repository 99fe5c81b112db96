namespace Destek.Shared;

// Sunucunun yayınladığı güncelleme bilgisi.
public record UpdateInfo(string Version, string DownloadUrl, string Sha256, string? ReleaseNotes, bool Mandatory);

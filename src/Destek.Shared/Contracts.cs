namespace Destek.Shared;

// sunucu -> peer'lara yayinlanan anlik online/offline bildirimi (DeviceStatus frame'i)
public record DeviceStatusChanged(Guid DeviceId, bool IsOnline);

// ---- kullanici (whatsapp'taki isim satiri) durumu — presence grubu hub'ina gider ----
public record UserStatusChanged(int UserId, bool IsOnline);

// calisma arkadasi satiri: kimlik, rol, online durumu, istege bagli sirket ve cihaz kodu
public record ColleagueDto(
    int Id, string DisplayName, string Email, byte Role, bool IsOnline,
    int? CompanyId = null, string? CompanyName = null, string? DeviceCode = null);

/// <summary>
/// Ortak, oturumdan bagimsiz paket kurallari — sunucu (relay) ve istemcinin
/// AYNI kurali kopyalamadan kullanmasi icin tek kaynak.
/// </summary>
public static class PacketRules
{
    /// <summary>Yalniz viewer'in HOST'a gonderdigi paketler.</summary>
    public static bool IsViewerOnly(PacketType t) => t is
        PacketType.MouseEvent or PacketType.KeyEvent or PacketType.FsRequest or
        PacketType.UploadBegin or PacketType.DownloadRequest or
        PacketType.SelectMonitor or PacketType.ClipboardMode or PacketType.Quality or PacketType.Ping or
        PacketType.TextInput or PacketType.ShareStart or PacketType.ShareTiles or PacketType.ShareCursor;

    /// <summary>Paylasim aktifken HOST'un YOLLAYAMADIGI paketler.</summary>
    public static bool BlockedFromHostWhileSharing(PacketType t) => t is
        PacketType.MouseEvent or PacketType.KeyEvent or PacketType.FileOffer or PacketType.Clipboard or PacketType.TextInput;
}

// viewer -> host dosya sistemi istegi (Dosya Yoneticisi sekmesi).
//   LIST{Path?}                 → FsResponse{Entries, Path=cozulmus goreli yol}
//   MKDIR/RENAME/DELETE{Path[,Path2]} → FsResponse{Error?} (basarida Path/Path2 okunur ust dizini yeniler)
//   DRIVES                      → FsResponse{Entries(IsDir=surucu)}
public record FsRequest(int Id, string Op, string? Path = null, string? Path2 = null);
// Path = cozulmus (tam yollu) DIZIN yolu; viewer ust dizin/breadcrumb icin kullanir
public record FsEntry(string Name, bool IsDir, long Size, DateTime Modified, string? FullPath = null);
public record FsResponse(int Id, string? Error, List<FsEntry>? Entries = null, string? Path = null);

/*
 * One-byte tags naming each kind of packet. The numbers are set explicitly and grouped in blocks
 * with gaps, so an existing value must stay the same for peers that read it. The byte base type
 * keeps every tag within 0x00 to 0xFF.
 */
namespace Destek.Shared;

public enum PacketType : byte
{
    VideoFrame   = 0x01,
    MouseEvent   = 0x02,
    KeyEvent     = 0x03,
    /// <summary>
    /// 0x04 is skipped, so VideoTiles does not directly follow KeyEvent.
    /// </summary>
    VideoTiles   = 0x05,
    FileOffer    = 0x0A,
    FileChunk    = 0x0B,
    FileComplete = 0x0C,
    FileCancel   = 0x0D,
    Clipboard    = 0x14,
    HostStatus   = 0x15,
    FsRequest    = 0x1E,
    FsResponse   = 0x1F,
    /// <summary>
    /// Transfer control values run from 0x20 to 0x22, directly after FsResponse.
    /// </summary>
    UploadBegin     = 0x20,
    DownloadRequest = 0x21,
    TransferAck     = 0x22,

    // ── Multi-monitor ─────────────────────────────────────────────────────
    MonitorList     = 0x32,
    SelectMonitor   = 0x33,

    // ── Settings sync ─────────────────────────────────────────────────────
    ClipboardMode   = 0x34,

    // ── Chat ──────────────────────────────────────────────────────────────
    Chat            = 0x35,

    // ── Cursor shape ──────────────────────────────────────────────────────
    Cursor          = 0x36,

    // ── Bandwidth ─────────────────────────────────────────────────────────
    Quality         = 0x37,

    // ── Responsiveness marker ─────────────────────────────────────────────
    Ping            = 0x38,
    Pong            = 0x39,
    /// <summary>
    /// TextInput at 0x3A follows Pong, and the monitor-sharing block starts at 0x3B.
    /// </summary>
    TextInput       = 0x3A,

    // ── Monitor sharing ───────────────────────────────────────────────────
    ShareStart      = 0x3B,
    ShareStop       = 0x3C,
    ShareTiles      = 0x3D,
    ShareCursor     = 0x3E,
}

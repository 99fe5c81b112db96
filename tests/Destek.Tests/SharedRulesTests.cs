using Destek.Shared;

namespace Destek.Tests;

/// <summary>Sunucu ile istemcinin ortak kuralları: paket yönleri ve red metinleri.</summary>
public class SharedRulesTests
{
    [Fact]
    public void PacketRules_ViewerOnlyAndBlockedWhileSharing()
    {
        PacketType[] viewerOnly =
        [
            PacketType.MouseEvent, PacketType.KeyEvent, PacketType.FsRequest, PacketType.UploadBegin,
            PacketType.DownloadRequest, PacketType.SelectMonitor, PacketType.ClipboardMode, PacketType.Quality,
            PacketType.Ping, PacketType.TextInput, PacketType.ShareStart, PacketType.ShareTiles, PacketType.ShareCursor,
        ];
        PacketType[] blocked =
            [PacketType.MouseEvent, PacketType.KeyEvent, PacketType.FileOffer, PacketType.Clipboard, PacketType.TextInput];
        foreach (var t in Enum.GetValues<PacketType>())
        {
            Assert.Equal(viewerOnly.Contains(t), PacketRules.IsViewerOnly(t));
            Assert.Equal(blocked.Contains(t), PacketRules.BlockedFromHostWhileSharing(t));
        }
    }

    [Theory]
    [InlineData(RejectReasons.BadPassword, "Şifre hatalı.")]
    [InlineData(RejectReasons.NoUser, "Karşı bilgisayarda oturum açılmamış; onay istenemedi.")]
    [InlineData(RejectReasons.Locked, "Karşı bilgisayar kilitli; onay istenemedi.")]
    [InlineData(RejectReasons.Cancelled, "Bağlantı isteği iptal edildi.")]
    [InlineData(RejectReasons.Rejected, "Karşı taraf bağlantıyı reddetti.")]
    [InlineData("bilinmeyen", "Karşı taraf bağlantıyı reddetti.")]
    public void RejectReasons_MessageForEachReason(string? reason, string text)
        => Assert.Equal(text, RejectReasons.Message(reason));
}

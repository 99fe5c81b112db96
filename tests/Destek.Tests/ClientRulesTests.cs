using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using Destek.Client.Windows.Services;
using Destek.Client.Windows.Views;
using Destek.Shared;

namespace Destek.Tests;

/// <summary>İşlerin dayandığı istemci kuralları: hata metinleri, paket düzeni, güncelleme işareti, yol denetimi, ağaç.</summary>
public class ClientRulesTests
{
    private const string Ssl = "Sunucuyla güvenli bağlantı kurulamadı. Bilgisayarın tarih/saatini kontrol edin.";

    [Fact]
    public void ConnectionErrors_TureGoreSadeMetin()
    {
        const string unreachable = "Sunucuya ulaşılamıyor. İnternet bağlantınızı kontrol edin.",
            server = "Sunucu şu anda yanıt vermiyor. Lütfen biraz sonra tekrar deneyin.";
        Assert.Equal(Ssl, ConnectionErrors.FriendlyMessage(new AuthenticationException()));
        Assert.Equal(unreachable, ConnectionErrors.FriendlyMessage(new SocketException()));
        Assert.Equal(unreachable, ConnectionErrors.FriendlyMessage(new TaskCanceledException()));
        Assert.Equal(server, ConnectionErrors.FriendlyMessage(new HttpRequestException("x", null, HttpStatusCode.BadGateway)));
        Assert.Equal(server, ConnectionErrors.FriendlyMessage(new InvalidOperationException()));
    }

    [Fact]
    public void ConnectionErrors_HttpClientinSslHatasi_SslMetni()
    {
        // HttpClient (ApiClient, SignalR) SSL hatasını böyle bildirir: durum kodsuz HttpRequestException içinde AuthenticationException.
        var ex = new HttpRequestException("The SSL connection could not be established, see inner exception.", new AuthenticationException());
        Assert.Equal(Ssl, ConnectionErrors.FriendlyMessage(ex));
    }

    [Fact]
    public void ConnectionErrors_DetailEnIcNedeniEkler()
    {
        Assert.Equal("InvalidOperationException: dış", ConnectionErrors.Detail(new InvalidOperationException("dış")));
        var ex = new HttpRequestException("dış", new IOException("orta", new Exception("en iç")));
        Assert.Equal("HttpRequestException: dış (en iç)", ConnectionErrors.Detail(ex));
    }

    [Fact]
    public void Packets_HostFileSystemGibiOkunur()
    {
        var id = Guid.NewGuid();
        const long offset = 0x1_0000_0002; // 4 GB üstü konum kesilmemeli
        var chunk = Packets.FileChunk(id, offset, [1, 2, 3]);
        Assert.Equal((byte)PacketType.FileChunk, chunk[0]);
        Assert.Equal(id, new Guid(chunk.AsSpan(1, 16)));
        Assert.Equal(offset, BinaryPrimitives.ReadInt64LittleEndian(chunk.AsSpan(17, 8)));
        Assert.Equal([1, 2, 3], chunk[25..]);

        var done = Packets.FileDone(id, PacketType.FileCancel);
        Assert.Equal(17, done.Length);
        Assert.Equal((byte)PacketType.FileCancel, done[0]);
        Assert.Equal(id, new Guid(done.AsSpan(1, 16)));

        var ack = new TransferAck(id, "Dosya kilitli", @"C:\a.txt", 5);
        var json = Packets.Json(PacketType.TransferAck, ack);
        Assert.Equal((byte)PacketType.TransferAck, json[0]);
        Assert.Equal(ack, Packets.ReadJson<TransferAck>(json));
    }

    [Fact]
    public void UpdateFailures_AyniSurumSayilirEskiVeBaskasiSayilmaz()
    {
        var file = Path.Combine(ClientConfig.DataDir, "guncelleme-hata.txt");
        Directory.CreateDirectory(ClientConfig.DataDir);
        File.Delete(file);
        Assert.Equal((0, null), UpdateService.Failures("1.4.2"));

        File.WriteAllText(file, "1.4.2|2|Dosya kilitli\r\n"); // betiğin yazdığı gibi
        Assert.Equal((2, "Dosya kilitli"), UpdateService.Failures("1.4.2"));
        Assert.Equal((0, null), UpdateService.Failures("1.4.3"));

        File.SetLastWriteTime(file, DateTime.Now.AddHours(-7));
        Assert.Equal((0, null), UpdateService.Failures("1.4.2"));
        File.Delete(file);
    }

    [Theory]
    [InlineData("", typeof(ArgumentException))]
    [InlineData(@"\\sunucu\paylasim", typeof(UnauthorizedAccessException))]
    [InlineData("//sunucu/paylasim", typeof(UnauthorizedAccessException))]
    [InlineData(@"\\.\PhysicalDrive0", typeof(UnauthorizedAccessException))]
    [InlineData(@"Klasör\dosya.txt", typeof(ArgumentException))]
    public void HostFileSystem_Validate_Reddeder(string path, Type error)
        => Assert.Throws(error, () => HostFileSystem.Validate(path));

    [Fact]
    public void TreeNode_AcilipKapanincaBildirir_AyniDegerdeVeIlkDurumdaSusar()
    {
        var node = new CustomerNode("Acme");
        var changes = new List<(TreeNode, bool)>();
        var props = new List<string?>();
        node.ExpandedChanged = (n, v) => changes.Add((n, v));
        node.PropertyChanged += (_, e) => props.Add(e.PropertyName);

        node.InitExpanded(false);
        node.IsExpanded = false; // aynı değer
        Assert.Empty(changes);
        Assert.Empty(props);

        node.IsExpanded = true;
        Assert.Equal([(node, true)], changes);
        Assert.Equal([nameof(TreeNode.IsExpanded)], props);
    }

    [Fact]
    public void TreeNode_MainWindowunHatirladigiAnahtarlar()
    {
        Assert.Equal("kök:müşteriler", new RootNode("müşteriler", "Müşteriler").Key);
        Assert.Equal("müşteri:Acme", new CustomerNode("Acme", "müşteriler").Key);
        Assert.Equal("firma:Beta|müşteri:Acme", new CustomerNode("Acme", "firma:Beta").Key);
        Assert.Equal("kök:yetkililer", new RootNode("yetkililer", "Yetkililer").Key);
        Assert.Equal("yetkililer|firma:Beta", new CompanyUsersNode("Beta").Key);
    }
}

using System.Buffers.Binary;
using System.Text.Json;
using Destek.Shared;

namespace Destek.Client.Windows.Services;

/// <summary>
/// Oturum paketlerinin düzeni: ilk bayt PacketType. Çoğu paket [tür][kaydın UTF-8 JSON'u];
/// dosya dilimi [tür][16 bayt Guid][8 bayt konum, little endian][veri]; bitiş/iptal [tür][16 bayt Guid].
/// </summary>
public static class Packets
{
    public static byte[] Json<T>(PacketType type, T record)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(record);
        var p = new byte[json.Length + 1];
        p[0] = (byte)type;
        json.CopyTo(p, 1);
        return p;
    }

    public static T ReadJson<T>(byte[] packet)
        => JsonSerializer.Deserialize<T>(packet.AsSpan(1))
           ?? throw new InvalidDataException("Boş paket: " + (PacketType)packet[0]);

    public static byte[] FileChunk(Guid id, long offset, ReadOnlySpan<byte> data)
    {
        var p = new byte[25 + data.Length];
        p[0] = (byte)PacketType.FileChunk;
        id.TryWriteBytes(p.AsSpan(1, 16));
        BinaryPrimitives.WriteInt64LittleEndian(p.AsSpan(17, 8), offset);
        data.CopyTo(p.AsSpan(25));
        return p;
    }

    /// <summary>Aktarım bitti (FileComplete) ya da iptal/başarısız (FileCancel).</summary>
    public static byte[] FileDone(Guid id, PacketType type)
    {
        var p = new byte[17];
        p[0] = (byte)type;
        id.TryWriteBytes(p.AsSpan(1, 16));
        return p;
    }
}

/// <summary>Karşıda aynı adlı dosya varsa ne yapılacağı (UploadBegin.Mode).</summary>
public static class TransferMode
{
    public const byte Skip = 0;
    public const byte Overwrite = 1;
    public const byte Rename = 2;
}

/*
 * Serves remote file-manager requests for one session: listing drives and folders, creating,
 * renaming and deleting items, and moving file contents in both directions in 64 KiB pieces.
 * Handle only sorts packets by their first byte and puts the relevant ones on a channel. One
 * background loop reads that channel and handles each packet in arrival order, so an upload's
 * begin, chunks and completion are processed in sequence. Open upload streams and download
 * cancellation sources live in two dictionaries keyed by transfer id, and Dispose clears both.
 * When impersonation is on, every disk access runs under the console user's token through
 * RunAsUser.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Principal;
using System.Threading.Channels;
using Destek.Client.Windows.Services.Native;
using Destek.Shared;
using Microsoft.Win32.SafeHandles;

namespace Destek.Client.Windows.Services;

/// <summary>
/// Agent tarafında dosya yöneticisi: seans açıkken hub üzerinden gelen liste/indir/yükle/sil/
/// yeniden adlandır isteklerine yanıt verir. İstenirse erişim, konsolda oturum açmış kullanıcının
/// izinleriyle yapılır; oturum açmış kullanıcı yoksa dosya işlemleri reddedilir.
/// Dosya paketleri gelir gelmez bir kuyruğa konur; sıralı işlenirler.
/// </summary>
public sealed class HostFileSystem : IDisposable
{
    /// <summary>
    /// Size of each outgoing download chunk and its read buffer; incoming chunk sizes are set by
    /// the sender.
    /// </summary>
    private const int ChunkSize = 64 * 1024;
    private readonly Guid _sessionId;
    private readonly bool _impersonate;
    /// <summary>
    /// SingleReader matches the one ProcessAsync loop that drains the queue; because the channel is
    /// unbounded, writes never wait.
    /// </summary>
    private readonly Channel<byte[]> _queue = Channel.CreateUnbounded<byte[]>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Open upload target streams, added by UploadBegin and removed by FileComplete, FileCancel or
    /// Dispose; the path is kept so a cancelled upload can be deleted.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, (FileStream Stream, string Path)> _uploads = new();
    /// <summary>
    /// Cancellation sources for running downloads, keyed by transfer id, so a FileCancel packet or
    /// Dispose can stop SendFileAsync.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _downloads = new();
    private readonly CancellationTokenSource _cts = new();

    /// <summary>
    /// Raised with the final path after an upload completes, once its stream has been closed.
    /// </summary>
    public event Action<string>? FileReceived;

    public HostFileSystem(Guid sessionId, bool impersonateConsoleUser)
    {
        _sessionId = sessionId;
        _impersonate = impersonateConsoleUser;
        // Starts the only consumer of the queue; it runs until Dispose cancels _cts.
        _ = Task.Run(ProcessAsync);
    }

    /// <summary>Paket bu sınıfı ilgilendirmiyorsa false döner.</summary>
    public bool Handle(byte[] p)
    {
        // The first byte of every packet is its PacketType.
        var type = (PacketType)p[0];
        if (type is PacketType.FileChunk or PacketType.FileComplete or PacketType.FileCancel or PacketType.FsRequest
            or PacketType.UploadBegin or PacketType.DownloadRequest)
        {
            // Queuing instead of processing here keeps the caller from waiting on disk or network
            // work.
            _queue.Writer.TryWrite(p);
            return true;
        }
        return false;
    }

    private async Task ProcessAsync()
    {
        try
        {
            await foreach (var p in _queue.Reader.ReadAllAsync(_cts.Token))
            {
                // A failure in one packet is logged and the loop moves on, so one bad request does
                // not stop later transfers.
                try { await ProcessOneAsync(p); }
                catch (Exception ex) { AppLog.Error("Dosya paketi işlenemedi", ex); }
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task ProcessOneAsync(byte[] p)
    {
        switch ((PacketType)p[0])
        {
            case PacketType.UploadBegin:
            {
                var u = Packets.ReadJson<UploadBegin>(p);
                TransferAck ack;
                try
                {
                    var path = Validate(u.Path);
                    // The directory creation, the existence check and the file open all run under
                    // the user's token, so the user's own permissions decide whether the target
                    // can be written.
                    var (fs, final) = RunAsUser(() =>
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                        var target = path;
                        if (File.Exists(target) || Directory.Exists(target))
                        {
                            // In Skip mode no stream is opened; the null stream becomes an
                            // "exists" acknowledgement. In any other mode besides Rename an
                            // existing file is truncated by FileMode.Create.
                            if (u.Mode == TransferMode.Skip) return (null, target);
                            if (u.Mode == TransferMode.Rename) target = UniquePath(target);
                        }
                        return (new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None), target);
                    });
                    // The acknowledgement reports the final path, which after Rename may differ
                    // from the requested one.
                    if (fs is null) ack = new TransferAck(u.TransferId, "exists", final, 0);
                    else
                    {
                        // Registered before the acknowledgement is sent, so chunks that follow it
                        // already find the stream.
                        _uploads[u.TransferId] = (fs, final);
                        ack = new TransferAck(u.TransferId, null, final, u.Size);
                        AppLog.Info($"Dosya alınıyor: {final} ({u.Size} bayt)");
                    }
                }
                catch (Exception ex) { ack = new TransferAck(u.TransferId, Friendly(ex), null, 0); }
                await Send(Packets.Json(PacketType.TransferAck, ack));
                break;
            }
            case PacketType.FileChunk:
            {
                // Chunk layout: byte 0 type, bytes 1–16 transfer id, bytes 17–24 little-endian
                // offset, bytes 25 onward data.
                var id = new Guid(p.AsSpan(1, 16));
                if (_uploads.TryGetValue(id, out var up))
                {
                    // Each chunk carries its own offset; a chunk at offset 65536 is written
                    // starting at byte 65536 of the target file.
                    up.Stream.Position = BinaryPrimitives.ReadInt64LittleEndian(p.AsSpan(17, 8));
                    await up.Stream.WriteAsync(p.AsMemory(25));
                }
                break;
            }
            case PacketType.FileComplete:
            case PacketType.FileCancel:
            {
                // The same layout serves both uploads and downloads, so the id is first looked up
                // among uploads and only then, for FileCancel, among downloads.
                var id = new Guid(p.AsSpan(1, 16));
                if (_uploads.TryRemove(id, out var up))
                {
                    // The stream is closed before FileReceived is raised or the file is deleted,
                    // so the file is no longer held open by this stream.
                    await up.Stream.DisposeAsync();
                    if (p[0] == (byte)PacketType.FileComplete)
                    {
                        AppLog.Info($"Dosya alındı: {up.Path}");
                        FileReceived?.Invoke(up.Path);
                    }
                    else
                    {
                        // Başarısız veya iptal edilen aktarımda eksik dosyayı bırakma.
                        try { RunAsUser(() => { File.Delete(up.Path); return 0; }); } catch { }
                    }
                }
                else if (p[0] == (byte)PacketType.FileCancel && _downloads.TryRemove(id, out var cts))
                {
                    // Stops the SendFileAsync loop for this download; its finally block also
                    // removes the entry.
                    cts.Cancel();
                }
                break;
            }
            case PacketType.DownloadRequest:
            {
                var d = Packets.ReadJson<DownloadRequest>(p);
                FileStream? fs = null;
                try
                {
                    var path = Validate(d.Path);
                    // FileShare.ReadWrite lets the file be sent while another program still has it
                    // open for writing.
                    fs = RunAsUser(() => new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                    // Linked to _cts so that Dispose also stops this download.
                    var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                    _downloads[d.TransferId] = cts;
                    await Send(Packets.Json(PacketType.TransferAck, new TransferAck(d.TransferId, null, path, fs.Length)));
                    // Runs on its own task so the queue keeps processing packets, including a
                    // FileCancel for this same download.
                    _ = Task.Run(() => SendFileAsync(d.TransferId, fs, cts.Token));
                }
                catch (Exception ex)
                {
                    // Onay gönderilemediyse açılan dosya ve iptal kaynağı bırakılır.
                    if (fs != null) await fs.DisposeAsync();
                    // Removes a registration made before the failure, which happens when sending
                    // the success acknowledgement threw.
                    if (_downloads.TryRemove(d.TransferId, out var cts)) cts.Dispose();
                    await Send(Packets.Json(PacketType.TransferAck, new TransferAck(d.TransferId, Friendly(ex), null, 0)));
                }
                break;
            }
            case PacketType.FsRequest:
            {
                var r = Packets.ReadJson<FsRequest>(p);
                FsResponse resp;
                try
                {
                    resp = Execute(r);
                }
                catch (Exception ex)
                {
                    resp = new FsResponse(r.Id, Friendly(ex), null, null);
                }
                await Send(Packets.Json(PacketType.FsResponse, resp));
                break;
            }
        }
    }

    /// <summary>İstenen dosyayı dilimler halinde gönderir.</summary>
    private async Task SendFileAsync(Guid id, FileStream fs, CancellationToken ct)
    {
        // The buffer is reused for every read; only the first read bytes are sent.
        var buf = new byte[ChunkSize];
        long offset = 0;
        try
        {
            await using (fs)
            {
                int read;
                // The offset advances by the bytes actually read, so the receiver can place each
                // chunk even when a read returns less than ChunkSize.
                while ((read = await fs.ReadAsync(buf, ct)) > 0)
                {
                    await Send(Packets.FileChunk(id, offset, buf.AsSpan(0, read)));
                    offset += read;
                }
            }
            // Sent only after the whole file has been read and the stream has been closed.
            await Send(Packets.FileDone(id, PacketType.FileComplete));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLog.Error("Dosya gönderilemedi", ex);
            // Tells the other side the download ended early; a failure to send this notice is
            // ignored.
            try { await Send(Packets.FileDone(id, PacketType.FileCancel)); } catch { }
        }
        finally
        {
            // Runs on every exit path, whether the download completed, was cancelled or failed.
            _downloads.TryRemove(id, out _);
        }
    }

    private FsResponse Execute(FsRequest r)
    {
        switch (r.Op)
        {
            // Drives needs no path check; the known-folder and drive queries run under the user's
            // token.
            case "drives":
                return new FsResponse(r.Id, null, RunAsUser(Drives), null);
            case "list":
            {
                var path = Validate(r.Path);
                // The resolved full path is returned so the client sees the normalized form of the
                // folder it listed.
                return new FsResponse(r.Id, null, RunAsUser(() => List(path)), path);
            }
            case "mkdir":
            {
                var p = Validate(r.Path);
                RunAsUser(() => Directory.CreateDirectory(p));
                return new FsResponse(r.Id, null, null, p);
            }
            case "rename":
            {
                var from = Validate(r.Path);
                // Both ends are checked, so a rename cannot move an item onto a network or device
                // path.
                var to = Validate(r.Path2);
                RunAsUser(() =>
                {
                    // Yalnız harf büyüklüğü değişiyorsa bulunan öğe kaynağın kendisidir.
                    if (!from.Equals(to, StringComparison.OrdinalIgnoreCase) && (File.Exists(to) || Directory.Exists(to)))
                        throw new IOException("Bu adla bir öğe zaten var.");
                    // A directory is moved when the source is one; otherwise it is treated as a
                    // file and File.Move reports a missing source.
                    if (Directory.Exists(from)) Directory.Move(from, to);
                    else File.Move(from, to);
                    return 0;
                });
                return new FsResponse(r.Id, null, null, to);
            }
            case "delete":
                return Delete(r);
            default:
                return new FsResponse(r.Id, "Bilinmeyen işlem.", null, null);
        }
    }

    private FsResponse Delete(FsRequest r)
    {
        var p = Validate(r.Path);
        // The resolved path is compared with its root, so "C:/" and "C:\" are both rejected after
        // normalization.
        if (Path.GetPathRoot(p) == p) throw new IOException("Sürücü kökü silinemez.");
        RunAsUser(() =>
        {
            if (Directory.Exists(p)) Directory.Delete(p, recursive: true);
            else File.Delete(p);
            return 0;
        });
        AppLog.Info($"Silindi: {p}");
        return new FsResponse(r.Id, null, null, p);
    }

    /// <summary>Erişilebilir sürücüler + kullanıcı klasör kısayolları (Masaüstü/Belgeler/İndirilenler).</summary>
    private List<FsEntry> Drives()
    {
        var list = new List<FsEntry>();
        using var token = UserToken();
        // Without impersonation the token is null and a zero handle is passed, so the known
        // folders are looked up without the console user's token.
        var ptr = token?.DangerousGetHandle() ?? IntPtr.Zero;
        foreach (var (id, name) in new[] { (Win32.FolderDesktop, "Masaüstü"), (Win32.FolderDocuments, "Belgeler"), (Win32.FolderDownloads, "İndirilenler") })
        {
            // Folders that cannot be resolved or no longer exist are left out.
            var path = Win32.KnownFolder(id, ptr);
            if (path is not null && Directory.Exists(path))
                list.Add(new FsEntry(name, true, 0, DateTime.MinValue, path));
        }
        foreach (var d in DriveInfo.GetDrives())
        {
            // Only drives that report IsReady are listed, so an empty removable or optical drive
            // does not show up.
            if (d.DriveType is DriveType.Fixed or DriveType.Removable or DriveType.Network or DriveType.CDRom && d.IsReady)
            {
                string label;
                try { label = string.IsNullOrWhiteSpace(d.VolumeLabel) ? d.Name : $"{d.VolumeLabel} ({d.Name.TrimEnd('\\')})"; }
                catch { label = d.Name; }
                // For drives, the size field carries the free space and the last field carries the
                // root path the client can open.
                list.Add(new FsEntry(label, true, d.TotalFreeSpace, DateTime.MinValue, d.RootDirectory.FullName));
            }
        }
        return list;
    }

    private static List<FsEntry> List(string path)
    {
        var di = new DirectoryInfo(path);
        if (!di.Exists) throw new DirectoryNotFoundException("Klasör bulunamadı.");
        var list = new List<FsEntry>();
        // AttributesToSkip = 0 includes hidden and system entries, which the loop below filters by
        // itself; IgnoreInaccessible skips entries that cannot be read instead of failing the
        // listing.
        foreach (var e in di.EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = 0 }))
        {
            // Only entries that are both hidden and system are left out; an entry with just one of
            // these attributes is still listed.
            if ((e.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == (FileAttributes.Hidden | FileAttributes.System))
                continue; // sistem dosyalarını gösterme
            var dir = (e.Attributes & FileAttributes.Directory) != 0;
            long size = 0;
            // A file whose length cannot be read is listed with size 0 instead of failing the
            // listing.
            if (!dir) try { size = ((FileInfo)e).Length; } catch { }
            list.Add(new FsEntry(e.Name, dir, size, e.LastWriteTime, null));
        }
        // Folders come first, then entries sorted by name, ignoring case, in the current culture.
        return list.OrderByDescending(x => x.IsDir).ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>Yol güvenlik denetimi: tam ve yerel (sürücü) yol olmalı; ağ/aygıt yolları yok; tam yola çözümlenir.</summary>
    public static string Validate(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("Yol boş.");
        // Paths starting with two slashes in either direction cover UNC shares and device
        // namespaces; an embedded null character is also refused.
        if (path.StartsWith(@"\\") || path.StartsWith("//") || path.Contains('\0'))
            throw new UnauthorizedAccessException("Ağ ve aygıt yolları desteklenmiyor.");
        // Requires a drive letter, a colon and a separator, so "C:\Temp" passes while the
        // drive-relative "C:Temp" and a bare "Temp" fail.
        if (path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':' || (path[2] != '\\' && path[2] != '/'))
            throw new ArgumentException(@"Geçersiz yol (örn. C:\Klasör).");
        // Resolves "." and ".." segments, so "C:/a/../b" becomes "C:\b" before it is used.
        var full = Path.GetFullPath(path);
        // Checked again after resolution, in case the resolved form starts with two backslashes.
        if (full.StartsWith(@"\\"))
            throw new UnauthorizedAccessException("Ağ ve aygıt yolları desteklenmiyor.");
        return full;
    }

    /// <summary>Dosya işlemlerini konsoldaki kullanıcının belirteciyle yapar (kullanıcı yoksa erişim hatası).</summary>
    private T RunAsUser<T>(Func<T> f)
    {
        // With impersonation off, the action runs under the process's own identity.
        if (!_impersonate) return f();
        using var token = UserToken() ?? throw new UnauthorizedAccessException("Bu bilgisayarda oturum açmış kullanıcı yok; dosya işlemleri yapılamaz.");
        // The token is disposed after the action returns, because the using statement ends with
        // this method.
        return WindowsIdentity.RunImpersonated(token, f);
    }

    /// <summary>Konsol oturumundaki kullanıcının belirteci (WTS).</summary>
    private SafeAccessTokenHandle? UserToken()
    {
        if (!_impersonate) return null;
        // Returns null when no token can be obtained for the current session, which RunAsUser
        // turns into an access error.
        return Win32.WTSQueryUserToken(AgentSession.CurrentSessionId(), out var t)
            ? new SafeAccessTokenHandle(t)
            : null;
    }

    private static string UniquePath(string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Counts up until a free name is found: "C:\d\rapor.txt" becomes "C:\d\rapor (1).txt",
        // then "(2)" if that name is also taken.
        for (int i = 1; ; i++)
        {
            var candidate = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    /// <summary>
    /// Turns exceptions into short Turkish messages for the client. The access-denied messages that
    /// Validate and RunAsUser raise on purpose are passed through, while other access errors get a
    /// generic text.
    /// </summary>
    private static string Friendly(Exception ex) => ex switch
    {
        UnauthorizedAccessException => ex.Message.Contains("Ağ") || ex.Message.Contains("oturum") ? ex.Message : "Erişim reddedildi (yetki yok).",
        DirectoryNotFoundException => "Klasör bulunamadı.",
        FileNotFoundException => "Dosya bulunamadı.",
        IOException io when io.HResult == unchecked((int)0x80070020) => "Dosya başka bir program tarafından kullanılıyor.",
        _ => ex.Message,
    };

    /// <summary>
    /// Every reply and chunk is sent to the session given to the constructor.
    /// </summary>
    private Task Send(byte[] packet) => App.Signal.SendPacketAsync(_sessionId, packet);

    public void Dispose()
    {
        // Ends the processing loop and, through the linked sources, any downloads still running.
        _cts.Cancel();
        _queue.Writer.TryComplete();
        // Partly received uploads are closed and deleted, as FileCancel does, so no incomplete
        // files are left behind.
        foreach (var (fs, path) in _uploads.Values)
        {
            try { fs.Dispose(); File.Delete(path); } catch { }
        }
        _uploads.Clear();
        foreach (var c in _downloads.Values) c.Cancel();
    }
}

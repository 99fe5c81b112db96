/*
 * Runs a two-pane file manager for one remote session. The left pane lists local folders through
 * System.IO, and the right pane lists the peer's file system through "list", "mkdir", "rename" and
 * "delete" requests on RemoteFileClient. Uploads and downloads first expand the selection into
 * flat lists of folders and files, create the folders, then copy one file at a time with a shared
 * progress bar and a conflict dialog whose answer can be kept for later files. _transferCts
 * doubles as the "transfer running" flag: BeginTransfer sets it and EndTransfer clears it. The
 * drag handlers and BeginTransfer refuse to start while it is set. Pending banner requests and
 * pane-to-pane drags both feed the same UploadAsync and DownloadAsync paths.
 */
using System.IO;
using System.Windows;
using System.Windows.Input;
using Destek.Client.Windows.Services;
using Destek.Shared;
using WpfKeyEventArgs  = System.Windows.Input.KeyEventArgs;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace Destek.Client.Windows.Views;

public partial class FileManagerWindow : Window
{
    private readonly Guid _sessionId;
    /// <summary>
    /// One client per window; it is disposed in the Closed handler below.
    /// </summary>
    private readonly RemoteFileClient _remote;
    /// <summary>
    /// Non-null only between BeginTransfer and EndTransfer, and cancelled from the Cancel button or
    /// on window close.
    /// </summary>
    private CancellationTokenSource? _transferCts;

    // Bekleyen yerel gönderim —
    // tek dosya, birden çok dosya veya klasör birlikte olabilir.
    private string[]? _pendingUpload;

    public FileManagerWindow(Guid sessionId, string peerName)
    {
        InitializeComponent();
        _sessionId = sessionId;
        Title = "Dosya Yöneticisi - " + peerName;
        _remote = new RemoteFileClient(sessionId);
        // Closing signals any running transfer to cancel, then disposes the client the transfer
        // uses.
        Closed += (_, _) => { _transferCts?.Cancel(); _remote.Dispose(); };
        // Loading is deferred to Loaded so the named controls exist; remote failures inside
        // InitAsync are caught there and shown in the status bar.
        Loaded += async (_, _) => await InitAsync();
    }

    private async Task InitAsync()
    {
        // Special folders are added only when they exist on disk, then every drive that reports
        // IsReady.
        var places = new List<FileItem>();
        void AddPlace(string label, string path)
        {
            if (Directory.Exists(path))
                places.Add(new FileItem { Name = label, IsDir = true, FullPath = path });
        }

        AddPlace("Masaüstü", Environment.GetFolderPath(Environment.SpecialFolder.Desktop));
        AddPlace("Belgeler", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments));
        AddPlace("İndirilenler", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"));
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            places.Add(new FileItem { Name = drive.Name, IsDir = true, FullPath = drive.RootDirectory.FullName });

        LocalPlaces.ItemsSource = places;
        // Opens the first place, or falls back to C:\ when the list is empty.
        LoadLocal(places.FirstOrDefault()?.FullPath ?? "C:\\");

        try
        {
            SetStatus("Karşı bilgisayarın sürücüleri alınıyor...");
            // Remote drives become the right-hand places list with the same FileItem shape as
            // local places.
            var drives = (await _remote.DrivesAsync()).Select(e => new FileItem { Name = e.Name, IsDir = true, FullPath = e.FullPath }).ToList();
            RemotePlaces.ItemsSource = drives;
            // Opens the first drive only if it has a path; an empty drive list leaves the right
            // pane blank but still reports ready.
            if (drives.FirstOrDefault() is { FullPath: { } first }) await LoadRemoteAsync(first);
            SetStatus("Hazır");
        }
        catch (Exception ex)
        {
            // Failures in the drive request or the first listing go to the status bar instead of a
            // dialog.
            SetStatus("Karşı bilgisayar: " + ex.Message);
        }
    }

    /// <summary>
    /// Yerel dosya gönderme isteği: bilgi şeridi gösterilir ve kullanıcı
    /// karşı klasöre gidip "Buraya gönder" ile onaylar.
    /// </summary>
    public void SetPendingUpload(string[] paths)
    {
        // Upload and download requests exclude each other, so the single banner button always
        // performs only the latest request.
        _pendingUpload = paths;
        _pendingDownload = null;
        PendingButton.Content = "Buraya gönder";
        PendingText.Text = $"{paths.Length} öğe gönderilecek. Sağ tarafta hedef klasöre gidip " +
                           "\"Buraya gönder\"e tıklayın.";
        PendingBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Karşı tarafta kopyalanan dosyaları indirme isteği: kullanıcı yerel
    /// klasöre gidip "Buraya indir" ile onaylar.
    /// </summary>
    public void SetPendingDownload(List<Destek.Shared.ClipFile> files)
    {
        // Converted to the same (Path, IsDir, Size) tuple that Download_Click and the drop handler
        // build, so DownloadAsync takes one shape.
        _pendingDownload = files.Select(f => (f.Path, f.IsDir, f.Size)).ToList();
        _pendingUpload = null;
        PendingButton.Content = "Buraya indir";
        PendingText.Text = $"Karşıda kopyalanan {files.Count} öğe indirilecek. Sol tarafta hedef klasöre gidip " +
                           "\"Buraya indir\"e tıklayın.";
        PendingBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// The pending field is cleared before awaiting the transfer, so a second click during the
    /// transfer finds nothing to repeat.
    /// </summary>
    private async void SendPending_Click(object s, RoutedEventArgs e)
    {
        if (_pendingDownload is { } list)
        {
            _pendingDownload = null;
            PendingBanner.Visibility = Visibility.Collapsed;
            await DownloadAsync(list);
            return;
        }
        // Reached with nothing pending only if neither request was set; then the click does
        // nothing.
        if (_pendingUpload is null) return;
        var items = _pendingUpload;
        _pendingUpload = null;
        PendingBanner.Visibility = Visibility.Collapsed;
        await UploadAsync(items);
    }

    /// <summary>
    /// Dropping both requests hides the banner without any transfer.
    /// </summary>
    private void CancelPending_Click(object s, RoutedEventArgs e)
    {
        _pendingUpload = null;
        _pendingDownload = null;
        PendingBanner.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Remote paths held until the user confirms a local target folder.
    /// </summary>
    private List<(string Path, bool IsDir, long Size)>? _pendingDownload;
    private void SetStatus(string text) => StatusText.Text = text;

    // ---------------------------------------------------------------- yerel
    private string _localDir = "";

    /// <summary>
    /// Builds the local listing. On any failure it keeps the previous folder and puts its path back
    /// into the path box.
    /// </summary>
    private void LoadLocal(string path)
    {
        try
        {
            var dir = new DirectoryInfo(path);
            var items = new List<FileItem>();
            // The ".." row has no path and is recognised by IsParent; it is omitted at a drive
            // root, where Parent is null.
            if (dir.Parent is not null) items.Add(new FileItem { Name = "..", IsDir = true, IsParent = true });
            // AttributesToSkip None overrides the default skipping of hidden and system entries,
            // and the filter then drops only entries that have both flags. For example, a file
            // that is only Hidden is still listed. Folders sort first, then names
            // case-insensitively.
            foreach (var e in dir.EnumerateFileSystemInfos("*", new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None })
                                 .Where(e => (e.Attributes & (FileAttributes.Hidden | FileAttributes.System)) != (FileAttributes.Hidden | FileAttributes.System))
                                 .OrderByDescending(e => (e.Attributes & FileAttributes.Directory) != 0).ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                bool isDir = (e.Attributes & FileAttributes.Directory) != 0;
                long size = 0;
                // Reading the length can fail if the file vanished after enumeration; the size
                // then stays 0.
                if (!isDir) { try { size = ((FileInfo)e).Length; } catch { } }
                items.Add(new FileItem { Name = e.Name, IsDir = isDir, Size = size, Modified = e.LastWriteTime });
            }
            // _localDir changes only after enumeration finished, so the error path restores the
            // last folder that opened.
            _localDir = dir.FullName;
            LocalPath.Text = _localDir;
            LocalList.ItemsSource = items;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Klasör açılamadı");
            LocalPath.Text = _localDir;
        }
    }

    private void LocalPlaces_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Only place entries with a FullPath navigate.
        if (LocalPlaces.SelectedItem is FileItem { FullPath: { } p }) LoadLocal(p);
    }

    private void LocalUp_Click(object s, RoutedEventArgs e)
    {
        // At a root GetParent returns null and the click is ignored.
        var parent = Directory.GetParent(_localDir);
        if (parent is not null) LoadLocal(parent.FullName);
    }

    private void LocalRefresh_Click(object s, RoutedEventArgs e) => LoadLocal(_localDir);

    private void LocalPath_KeyDown(object s, WpfKeyEventArgs e)
    {
        if (e.Key == Key.Enter) LoadLocal(LocalPath.Text.Trim());
    }

    private void LocalList_DoubleClick(object s, MouseButtonEventArgs e)
    {
        // Double-clicking a file does nothing; only folder rows and ".." navigate.
        if (LocalList.SelectedItem is not FileItem item || !item.IsDir) return;
        if (item.IsParent) LocalUp_Click(s, e);
        else LoadLocal(Path.Combine(_localDir, item.Name));
    }

    /// <summary>
    /// Skips the ".." row and rebuilds full paths from the current folder plus each row name.
    /// </summary>
    private string[] SelectedLocal()
        => LocalList.SelectedItems.Cast<FileItem>().Where(i => !i.IsParent).Select(i => Path.Combine(_localDir, i.Name)).ToArray();

    // --------------------------------------------------------------- uzak
    private string _remoteDir = "";

    /// <summary>
    /// The peer may answer with its own form of the path; that is kept when present, otherwise the
    /// requested path is kept.
    /// </summary>
    private async Task LoadRemoteAsync(string path)
    {
        try
        {
            var resp = await _remote.RequestAsync("list", path);
            _remoteDir = resp.Path ?? path;
            RemotePath.Text = _remoteDir;
            var items = new List<FileItem>();
            // Root detection uses local path rules on the remote path. "D:\" equals its root and
            // gets no ".." row, while "D:\Work" has root "D:\" and gets one.
            if (Path.GetPathRoot(_remoteDir) != _remoteDir)
                items.Add(new FileItem { Name = "..", IsDir = true, IsParent = true });
            // A null entry list is treated as empty, and entries keep the order the peer sent.
            items.AddRange((resp.Entries ?? []).Select(e => new FileItem { Name = e.Name, IsDir = e.IsDir, Size = e.Size, Modified = e.Modified }));
            RemoteList.ItemsSource = items;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Karşı klasör açılamadı");
            // Restores the path box to the last folder that loaded.
            RemotePath.Text = _remoteDir;
        }
    }

    private async void RemotePlaces_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (RemotePlaces.SelectedItem is FileItem { FullPath: { } p }) await LoadRemoteAsync(p);
    }

    private async void RemoteUp_Click(object s, RoutedEventArgs e)
    {
        // GetDirectoryName returns null or empty at a root, so "up" from a drive root does
        // nothing.
        var parent = Path.GetDirectoryName(_remoteDir);
        if (!string.IsNullOrEmpty(parent)) await LoadRemoteAsync(parent);
    }

    private async void RemoteRefresh_Click(object s, RoutedEventArgs e) => await LoadRemoteAsync(_remoteDir);

    private async void RemotePath_KeyDown(object s, WpfKeyEventArgs e)
    {
        if (e.Key == Key.Enter) await LoadRemoteAsync(RemotePath.Text.Trim());
    }

    private async void RemoteList_DoubleClick(object s, MouseButtonEventArgs e)
    {
        if (RemoteList.SelectedItem is not FileItem item || !item.IsDir) return;
        // The up handler is async void and runs without being awaited here.
        if (item.IsParent) RemoteUp_Click(s, e);
        else await LoadRemoteAsync(Path.Combine(_remoteDir, item.Name));
    }

    /// <summary>
    /// Delete and F2 reuse the button handlers, so the same selection checks and confirmation
    /// apply.
    /// </summary>
    private void RemoteList_KeyDown(object s, WpfKeyEventArgs e)
    {
        if (e.Key == Key.Delete) RemoteDelete_Click(s, e);
        else if (e.Key == Key.F2) RemoteRename_Click(s, e);
    }

    /// <summary>
    /// Selected remote rows without the ".." row; paths are combined later with _remoteDir.
    /// </summary>
    private List<FileItem> SelectedRemote()
        => RemoteList.SelectedItems.Cast<FileItem>().Where(i => !i.IsParent).ToList();

    private async void RemoteMkdir_Click(object s, RoutedEventArgs e)
    {
        var name = InputDialog.Ask(this, "Yeni klasör", "Klasör adı:", "Yeni klasör");
        // A cancelled dialog or a blank answer creates nothing.
        if (string.IsNullOrWhiteSpace(name)) return;
        // Names are checked against local invalid-filename rules before any request is sent.
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show(this, "Klasör adında geçersiz karakter var.");
            return;
        }
        try
        {
            // The name is trimmed, then the listing is reloaded to show the new folder.
            await _remote.RequestAsync("mkdir", Path.Combine(_remoteDir, name.Trim()));
            await LoadRemoteAsync(_remoteDir);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Klasör oluşturulamadı");
        }
    }

    private async void RemoteRename_Click(object s, RoutedEventArgs e)
    {
        // The list pattern matches exactly one selected item; zero or several get the message.
        if (SelectedRemote() is not [var one])
        {
            MessageBox.Show(this, "Yeniden adlandırmak için tek bir öğe seçin.");
            return;
        }
        var name = InputDialog.Ask(this, "Yeniden adlandır", "Yeni ad:", one.Name);
        // An unchanged name is treated like cancel and sends no request.
        if (string.IsNullOrWhiteSpace(name) || name == one.Name) return;
        if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            MessageBox.Show(this, "Adda geçersiz karakter var.");
            return;
        }
        try
        {
            // Old and new full paths stay in the current remote folder, so this renames but does
            // not move.
            await _remote.RequestAsync("rename", Path.Combine(_remoteDir, one.Name), Path.Combine(_remoteDir, name.Trim()));
            await LoadRemoteAsync(_remoteDir);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Yeniden adlandırılamadı");
        }
    }

    private async void RemoteDelete_Click(object s, RoutedEventArgs e)
    {
        var items = SelectedRemote();
        if (items.Count == 0) return;
        // One item is named, with a warning that a folder goes with its contents; several items
        // are given as a count.
        var what = items.Count == 1
            ? "\"" + items[0].Name + "\"" + (items[0].IsDir ? " klasörü (içindekilerle birlikte)" : "")
            : $"{items.Count} öğe";
        if (MessageBox.Show(this, $"Karşı bilgisayarda {what} kalıcı olarak silinsin mi?\nBu işlem geri alınamaz.",
                "Silme onayı", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        // Each item is deleted by its own request. A failure is reported and the loop goes on, and
        // the listing is refreshed after all items.
        foreach (var it in items)
        {
            try { await _remote.RequestAsync("delete", Path.Combine(_remoteDir, it.Name)); }
            catch (Exception ex) { MessageBox.Show(this, $"{it.Name}: {ex.Message}", "Silinemedi"); }
        }
        await LoadRemoteAsync(_remoteDir);
    }

    // ----------------------------------------------------------- aktarım
    private async void Upload_Click(object s, RoutedEventArgs e)
    {
        // Full local paths of the selected rows.
        var items = SelectedLocal();
        if (items.Length == 0) { MessageBox.Show(this, "Soldan gönderilecek dosya veya klasörleri seçin."); return; }
        await UploadAsync(items);
    }

    private async void Download_Click(object s, RoutedEventArgs e)
    {
        var items = SelectedRemote();
        if (items.Count == 0) { MessageBox.Show(this, "Sağdan indirilecek dosya veya klasörleri seçin."); return; }
        // Builds the same tuple shape as the pending and drop paths, with full remote paths.
        await DownloadAsync(items.Select(i => (Path.Combine(_remoteDir, i.Name), i.IsDir, i.Size)).ToList());
    }

    /// <summary>
    /// Only signals; the transfer loops stop at their next token check or inside the client calls.
    /// </summary>
    private void CancelTransfer_Click(object s, RoutedEventArgs e) => _transferCts?.Cancel();

    /// <summary>
    /// Allows one transfer at a time. It returns false with a message if one is running; otherwise
    /// it creates the token and sets the buttons for transfer.
    /// </summary>
    private bool BeginTransfer()
    {
        if (_transferCts is not null) { MessageBox.Show(this, "Devam eden bir aktarım var."); return false; }
        _transferCts = new CancellationTokenSource();
        CancelButton.IsEnabled = true;
        UploadButton.IsEnabled = DownloadButton.IsEnabled = false;
        Progress.Value = 0;
        return true;
    }

    /// <summary>
    /// Called on success, cancel and error alike, so the next BeginTransfer is never blocked by a
    /// finished transfer.
    /// </summary>
    private void EndTransfer(string status)
    {
        _transferCts = null;
        CancelButton.IsEnabled = false;
        UploadButton.IsEnabled = DownloadButton.IsEnabled = true;
        SetStatus(status);
    }

    private async Task UploadAsync(string[] localItems)
    {
        // A remote folder must be open first, since it is the destination.
        if (string.IsNullOrEmpty(_remoteDir)) { MessageBox.Show(this, "Önce karşı tarafta bir klasör açın."); return; }
        if (!BeginTransfer()) return;
        var ct = _transferCts!.Token;
        // The destination is taken now, so browsing the right pane during the upload does not
        // redirect it.
        var targetDir = _remoteDir;
        int done = 0, skipped = 0;
        try
        {
            // Gönderilecek tüm dosya/klasörlerin listesini çıkar.
            var dirs = new List<string>();
            var files = new List<(string Local, string Remote, long Size)>();
            foreach (var item in localItems)
            {
                if (Directory.Exists(item))
                {
                    // A folder keeps its own name under the target, and every subfolder and file
                    // keeps its relative path. For example, C:\a\Photos\2020\x.jpg becomes
                    // target\Photos\2020\x.jpg.
                    var baseRemote = Path.Combine(targetDir, Path.GetFileName(item));
                    dirs.Add(baseRemote);
                    foreach (var sub in Directory.EnumerateDirectories(item, "*", SearchOption.AllDirectories))
                        dirs.Add(Path.Combine(baseRemote, Path.GetRelativePath(item, sub)));
                    foreach (var f in Directory.EnumerateFiles(item, "*", SearchOption.AllDirectories))
                        files.Add((f, Path.Combine(baseRemote, Path.GetRelativePath(item, f)), new FileInfo(f).Length));
                }
                else if (File.Exists(item))
                {
                    // A single file lands directly in the target folder; paths that are neither a
                    // file nor a folder are ignored.
                    files.Add((item, Path.Combine(targetDir, Path.GetFileName(item)), new FileInfo(item).Length));
                }
            }
            // The total is at least 1, so the percentage never divides by zero when only empty
            // files or folders are sent.
            long total = Math.Max(1, files.Sum(f => f.Size)), sent = 0;

            // All folders are requested before any file, starting from each top folder, with a
            // cancellation check between requests.
            foreach (var d in dirs)
            {
                ct.ThrowIfCancellationRequested();
                await _remote.RequestAsync("mkdir", d);
            }

            // The remembered answer sets the first attempt's mode. Without one the mode is Skip,
            // so the peer reports "exists" instead of overwriting before the user is asked.
            ConflictChoice? choiceForAll = null;
            for (int i = 0; i < files.Count; i++)
            {
                var (local, remote, size) = files[i];
                SetStatus($"Gönderiliyor ({i + 1}/{files.Count}): {Path.GetFileName(local)}");
                var mode = choiceForAll switch { ConflictChoice.Overwrite => TransferMode.Overwrite, ConflictChoice.Rename => TransferMode.Rename, _ => TransferMode.Skip };
                // The starting count lets a skipped file be counted as finished. With before 1000
                // and size 500, sent becomes 1500.
                long before = sent;
                var ack = await _remote.UploadAsync(local, remote, mode, n =>
                {
                    sent += n;
                    // The control update is posted through the dispatcher and computed from the
                    // running byte count.
                    Dispatcher.BeginInvoke(() => Progress.Value = sent * 100.0 / total);
                }, ct);
                // A conflict uses the remembered answer or asks once; ticking apply-to-all stores
                // the answer for the rest of this upload.
                if (ack.Error == "exists")
                {
                    ConflictChoice choice;
                    if (choiceForAll is { } allChoice) choice = allChoice;
                    else
                    {
                        choice = Ask(Path.GetFileName(remote), out bool applyAll);
                        if (applyAll) choiceForAll = choice;
                    }
                    if (choice == ConflictChoice.Skip) { skipped++; sent = before + size; continue; }
                    // The retry uses the explicit Overwrite or Rename mode chosen above.
                    ack = await _remote.UploadAsync(local, remote, choice == ConflictChoice.Overwrite ? TransferMode.Overwrite : TransferMode.Rename,
                        n =>
                        {
                            sent += n;
                            Dispatcher.BeginInvoke(() => Progress.Value = sent * 100.0 / total);
                        }, ct);
                }
                // Any error left after the retry aborts the whole upload and reaches the general
                // catch below.
                if (ack.Error is not null) throw new RemoteFsException(Path.GetFileName(local) + ": " + (ack.Error == "exists" ? "dosya zaten var" : ack.Error));
                done++;
            }
            Progress.Value = 100;
            EndTransfer($"{done} dosya gönderildi{(skipped > 0 ? $", {skipped} atlandı" : "")} → {targetDir}");
        }
        catch (OperationCanceledException)
        {
            // The message reports how many files had completed before the cancellation.
            EndTransfer($"İptal edildi ({done} dosya gönderilmişti)");
        }
        catch (Exception ex)
        {
            EndTransfer("Hata: " + ex.Message);
            MessageBox.Show(this, ex.Message, "Gönderilemedi");
        }
        // The listing is refreshed only if the user is still looking at the destination folder.
        if (targetDir == _remoteDir) await LoadRemoteAsync(_remoteDir);
    }

    private async Task DownloadAsync(List<(string Path, bool IsDir, long Size)> remoteItems)
    {
        if (!BeginTransfer()) return;
        var ct = _transferCts!.Token;
        // The local destination is taken now, so browsing the left pane does not move it.
        var targetDir = _localDir;
        int done = 0, skipped = 0;
        try
        {
            // Önce karşı tarafta tüm dosya ve klasörleri listele.
            SetStatus("Klasör içerikleri alınıyor...");
            var files = new List<(string Remote, string Local, long Size)>();
            var dirs = new List<string>();

            // Walks a remote folder recursively. Each local path goes through LocalChild, and
            // cancellation is checked for every entry.
            async Task Collect(string remoteDir, string localDir)
            {
                dirs.Add(localDir);
                foreach (var e in await _remote.ListAsync(remoteDir))
                {
                    ct.ThrowIfCancellationRequested();
                    if (e.IsDir) await Collect(Path.Combine(remoteDir, e.Name), LocalChild(localDir, e.Name));
                    else files.Add((Path.Combine(remoteDir, e.Name), LocalChild(localDir, e.Name), e.Size));
                }
            }
            foreach (var item in remoteItems)
            {
                string name = Path.GetFileName(item.Path);
                // Selected folders and files go directly under the destination by their last path
                // component.
                if (item.IsDir) await Collect(item.Path, LocalChild(targetDir, name));
                else files.Add((item.Path, LocalChild(targetDir, name), item.Size));
            }
            // CreateDirectory does nothing for folders that already exist.
            foreach (var d in dirs) Directory.CreateDirectory(d);

            long total = Math.Max(1, files.Sum(f => f.Size)), received = 0;
            // The counter is incremented inside the dispatched delegate, so it changes on the
            // dispatcher thread, like the skip increment below.
            void AddReceived(long n) => Dispatcher.BeginInvoke(() => Progress.Value = (received += n) * 100.0 / total);

            ConflictChoice? choiceForAll = null;
            for (int i = 0; i < files.Count; i++)
            {
                var (remote, local, size) = files[i];
                // Unlike upload, the conflict is detected locally before anything is requested.
                if (File.Exists(local))
                {
                    ConflictChoice choice;
                    if (choiceForAll is { } allChoice) choice = allChoice;
                    else
                    {
                        choice = Ask(Path.GetFileName(local), out bool applyAll);
                        if (applyAll) choiceForAll = choice;
                    }
                    // A skipped file counts as received, so the bar still reaches its share.
                    if (choice == ConflictChoice.Skip) { skipped++; received += size; continue; }
                    // Rename picks a free numbered name; Overwrite keeps the existing path.
                    if (choice == ConflictChoice.Rename) local = UniqueLocal(local);
                }
                SetStatus($"İndiriliyor ({i + 1}/{files.Count}): {Path.GetFileName(remote)}");
                await _remote.DownloadAsync(remote, local, AddReceived, ct);
                done++;
            }
            Progress.Value = 100;
            EndTransfer($"{done} dosya indirildi{(skipped > 0 ? $", {skipped} atlandı" : "")} → {targetDir}");
        }
        catch (OperationCanceledException)
        {
            EndTransfer($"İptal edildi ({done} dosya indirilmişti)");
        }
        catch (Exception ex)
        {
            EndTransfer("Hata: " + ex.Message);
            MessageBox.Show(this, ex.Message, "İndirilemedi");
        }
        // Refreshes only when the left pane still shows the destination.
        if (targetDir == _localDir) LoadLocal(_localDir);
    }

    // Karşıdan gelen adı yerel klasörün doğrudan altındaki bir yola çevirir.
    private static string LocalChild(string dir, string name)
    {
        // Rejects empty, ".", "..", rooted names and any name with a separator. For "sub\x.txt",
        // GetFileName gives "x.txt", which differs, so it throws.
        if (string.IsNullOrEmpty(name) || name is "." or ".." || Path.IsPathRooted(name) || Path.GetFileName(name) != name)
            throw new RemoteFsException(name + ": geçersiz ad");
        var combined = Path.Combine(dir, name);
        // The full combined path must start with the folder plus a trailing separator, compared
        // case-insensitively. The separator keeps C:\Downloads\f from passing for dir C:\Down.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir)) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(combined).StartsWith(root, StringComparison.OrdinalIgnoreCase))
            throw new RemoteFsException(name + ": geçersiz ad");
        return combined;
    }

    /// <summary>
    /// Tries "report (1).pdf", then "(2)" and so on, and returns the first name that no file uses.
    /// </summary>
    private static string UniqueLocal(string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        for (int i = 1; ; i++)
        {
            var cand = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(cand)) return cand;
        }
    }

    /// <summary>
    /// Shows the conflict dialog owned by this window; applyAll reports the dialog's apply-to-all
    /// choice.
    /// </summary>
    private ConflictChoice Ask(string name, out bool applyAll) => ConflictDialog.Ask(this, name, out applyAll);

    // --------------------------------------------------------- sürükle-bırak
    private const string LocalFormat = "DestekYerelYollar";
    /// <summary>
    /// Private clipboard formats let each list tell a drag from its own pane apart from other data.
    /// </summary>
    private const string RemoteFormat = "DestekUzakYollar";
    private Point _dragStart;

    /// <summary>
    /// Remembers where the press happened so the move handlers can measure the drag distance.
    /// </summary>
    private void List_PreviewMouseDown(object s, MouseButtonEventArgs e)
        => _dragStart = e.GetPosition(null);

    /// <summary>
    /// A drag needs the left button held and movement beyond the system drag thresholds on either
    /// axis.
    /// </summary>
    private bool IsDragGesture(WpfMouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed) return false;
        var d = _dragStart - e.GetPosition(null);
        return Math.Abs(d.X) > SystemParameters.MinimumHorizontalDragDistance
            || Math.Abs(d.Y) > SystemParameters.MinimumVerticalDragDistance;
    }

    // Sol listeden sürükleme: seçili dosya/klasör yollarını
    // karşı bilgisayara göndermek için hazırlar.
    private void LocalList_PreviewMouseMove(object s, WpfMouseEventArgs e)
    {
        // No drag starts while a transfer runs or when the press was not on a row, such as a
        // header or scrollbar.
        if (!IsDragGesture(e) || _transferCts is not null) return;
        if (e.OriginalSource is not FrameworkElement { DataContext: FileItem }) return;
        var items = SelectedLocal();
        if (items.Length == 0) return;
        // Carries the full local paths; RemoteList_Drop passes them straight to UploadAsync.
        System.Windows.DragDrop.DoDragDrop(LocalList, new DataObject(LocalFormat, items), DragDropEffects.Copy);
    }

    // Sağ listeden sürükleme: seçili karşı öğeleri (yol + klasör bayrağı + boyut)
    // sol panele indirmek için hazırlar.
    private void RemoteList_PreviewMouseMove(object s, WpfMouseEventArgs e)
    {
        if (!IsDragGesture(e) || _transferCts is not null) return;
        if (e.OriginalSource is not FrameworkElement { DataContext: FileItem }) return;
        var items = SelectedRemote();
        if (items.Count == 0) return;
        // Each entry is D or F, then the size, "|" and the full path. A 2048-byte file becomes
        // "F2048|C:\x\a.txt".
        var paths = items.Select(i => (i.IsDir ? "D" : "F") + i.Size + "|" + Path.Combine(_remoteDir, i.Name)).ToArray();
        System.Windows.DragDrop.DoDragDrop(RemoteList, new DataObject(RemoteFormat, paths), DragDropEffects.Copy);
    }

    private void RemoteList_DragOver(object s, System.Windows.DragEventArgs e)
    {
        // Yerel listeden veya dışarıdan (FileDrop) dosya bırakılabilir.
        e.Effects = e.Data.GetDataPresent(LocalFormat) || e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy : DragDropEffects.None;
        // Marking the event handled keeps the chosen effect.
        e.Handled = true;
    }

    private async void RemoteList_Drop(object s, System.Windows.DragEventArgs e)
    {
        // Paths from this window's left pane come first; otherwise files dragged in from outside
        // as FileDrop are accepted.
        var items = (e.Data.GetData(LocalFormat) as string[]) ?? (e.Data.GetData(DataFormats.FileDrop) as string[]);
        if (items is { Length: > 0 }) await UploadAsync(items);
    }

    private void LocalList_DragOver(object s, System.Windows.DragEventArgs e)
    {
        // The local pane accepts only drags from the remote pane.
        e.Effects = e.Data.GetDataPresent(RemoteFormat) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void LocalList_Drop(object s, System.Windows.DragEventArgs e)
    {
        if (e.Data.GetData(RemoteFormat) is string[] items)
        {
            // Her öğe: klasör bayrağı (D/F) + boyut + "|" + tam yol
            var list = items.Select(x =>
            {
                // Splits at the first "|", so a "|" later in the path stays in the path. For
                // "D0|D:\Work" this gives a folder, size 0, path D:\Work.
                var bar = x.IndexOf('|');
                return (Path: x[(bar + 1)..], IsDir: x[0] == 'D', Size: long.Parse(x[1..bar]));
            }).ToList();
            await DownloadAsync(list);
        }
    }
}

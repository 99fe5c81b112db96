/*
 * Immutable positional records with value equality describing file uploads, downloads and their
 * acknowledgement, chat text, clipboard contents and monitor layout.
 */
namespace Destek.Shared;

public record UploadBegin(
    Guid TransferId,
    string Path,
    long Size,
    byte Mode
);

public record DownloadRequest(
    Guid TransferId,
    string Path
);

// Generic ack for transfer completion or error
public record TransferAck(
    Guid TransferId,
    string Error,
    string? Path = null,
    long Size = 0
);

public record ChatMessage(
    string Text
);

public record ClipFile(
    string Path,
    bool IsDir,
    long Size
);

/// <summary>
/// Files defaults to null, so a clipboard payload can carry text without any file list.
/// </summary>
public record ClipboardData(
    string Text,
    List<ClipFile>? Files = null
);

/// <summary>
/// X, Y, Width and Height give this monitor's rectangle.
/// </summary>
public record MonitorInfo(
    int Index,
    string Name,
    int X,
    int Y,
    int Width,
    int Height,
    bool Primary
);

public record MonitorList(
    List<MonitorInfo> Monitors,
    int Selected
);

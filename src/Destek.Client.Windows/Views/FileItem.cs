namespace Destek.Client.Windows.Views;

/// <summary>Dosya yöneticisi listelerinin satırı (yerel ve karşı taraf).</summary>
public sealed class FileItem
{
    public string Name { get; set; } = "";
    public bool IsDir { get; set; }
    /// <summary>".." satırı: üst klasöre çıkar.</summary>
    public bool IsParent { get; set; }
    public string? FullPath { get; set; }
    public long Size { get; set; }
    public DateTime? Modified { get; set; }
}

/// <summary>Karşı bilgisayarın dosya işlemi hatası; iletisi kullanıcıya gösterilir.</summary>
public sealed class RemoteFsException(string message) : Exception(message);

namespace Destek.Client.Windows.Services;

/// <summary>
/// Zaman damgalı günlük dosyası (varsayılan DataDir\logs\app.log). Hiçbir zaman hata fırlatmaz:
/// agent makine klasörüne yazamayabilir.
/// </summary>
public static class AppLog
{
    private static readonly object Gate = new();
    private static string _path = Path.Combine(ClientConfig.DataDir, "logs", "app.log");

    /// <summary>Günlüğü başka klasöre/dosyaya yönlendirir (hizmet ve agent MachineDir\logs kullanır).</summary>
    public static void Init(string dir, string fileName) => _path = Path.Combine(dir, "logs", fileName);

    public static void Info(string text) => Write("BİLGİ", text);
    public static void Warn(string text) => Write("UYARI", text);
    public static void Error(string text, Exception? ex) => Write("HATA", ex == null ? text : text + ": " + ex);

    private static void Write(string level, string text)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.AppendAllText(_path, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {level} {text}{Environment.NewLine}");
            }
        }
        catch
        {
            // günlük yazılamazsa program yine de çalışır
        }
    }
}

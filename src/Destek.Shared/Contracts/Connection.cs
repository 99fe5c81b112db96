namespace Destek.Shared;

/// <summary>Bir cihaza bağlanma isteği (viewer → server → target).</summary>
public record ConnectRequest(string TargetDeviceCode, string Password);

/// <summary>
/// Reddedilen bağlantı isteğinin sebebi.
/// </summary>
public static class RejectReasons
{
    /// <summary>
    /// Message has no case for Rejected, so it, a null reason and any unrecognised string all get
    /// the default refusal text. Matching is exact and case-sensitive, so changing a value here
    /// breaks its message lookup.
    /// </summary>
    public const string Rejected = "rejected";     // karşı taraf "Reddet"
    public const string BadPassword = "badpassword"; // hatalı şifre
    public const string NoUser = "nouser";         // oturum açık değil
    public const string Locked = "locked";         // ekran kilitli
    public const string Cancelled = "cancelled";   // bizden iptal

    /// <summary>Red sebebinin kullanıcıya gösterilecek metni.</summary>
    public static string Message(string? reason) => reason switch
    {
        BadPassword => "Şifre hatalı.",
        NoUser => "Karşı bilgisayarda oturum açılmamış; onay istenemedi.",
        Locked => "Karşı bilgisayar kilitli; onay istenemedi.",
        Cancelled => "Bağlantı isteği iptal edildi.",
        _ => "Karşı taraf bağlantıyı reddetti.",
    };
}

public record ConnectResult(bool Success, Guid? SessionId, string? Error);

// Karşı tarafa (hedef cihaz) gelen bağlantı isteği.
public record IncomingConnection(
    Guid SessionId,
    string ViewerDeviceCode,
    string ViewerUserName,
    string Password,
    bool PreAuthorized,
    string? ViewerCompany = null,
    int? WindowsSession = null);

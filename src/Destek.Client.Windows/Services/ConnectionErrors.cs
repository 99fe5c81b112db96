/*
 * Turns network and server exceptions into short Turkish messages for the customer, plus a
 * one-line technical summary for the log. FriendlyMessage relies on Classify, which walks the
 * exception chain from the outermost exception inward and stops at the first exception type it
 * recognizes.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading.Tasks;

namespace Destek.Client.Windows.Services;

/// <summary>
/// Ağ/sunucu hatasını müşterinin anlayacağı sade bir mesaja çevirir.
/// Ham istisna gösterip "bir arıza" sanılmasını önler.
/// </summary>
public static class ConnectionErrors
{
    private enum Kind { Unreachable, Ssl, Server, Other }

    /// <summary>
    /// Kind.Other comes back only for a null exception, so with a non-null argument the last branch
    /// is not reached.
    /// </summary>
    public static string FriendlyMessage(Exception ex) => Classify(ex) switch
    {
        Kind.Ssl => "Sunucuyla güvenli bağlantı kurulamadı. Bilgisayarın tarih/saatini kontrol edin.",
        Kind.Server => "Sunucu şu anda yanıt vermiyor. Lütfen biraz sonra tekrar deneyin.",
        Kind.Unreachable => "Sunucuya ulaşılamıyor. İnternet bağlantınızı kontrol edin.",
        _ => "Sunucu bağlantısı koptu.",
    };

    /// <summary>Logda görmek için iç nedeni de içeren teknik özet.</summary>
    public static string Detail(Exception ex)
    {
        // Walks to the innermost exception. If there is any inner exception, only the innermost
        // message is added to the summary, so any middle levels are skipped.
        Exception inner = ex;
        while (inner.InnerException != null) inner = inner.InnerException;
        return inner != ex ? $"{ex.GetType().Name}: {ex.Message} ({inner.Message})" : $"{ex.GetType().Name}: {ex.Message}";
    }

    private static Kind Classify(Exception? ex)
    {
        // The first match wins. An HttpRequestException with a status below 500, such as 404,
        // matches nothing, so the loop moves on to its inner exception.
        for (Exception? e = ex; e != null; e = e.InnerException)
        {
            if (e is AuthenticationException) return Kind.Ssl;
            if (e is SocketException) return Kind.Unreachable;
            if (e is TaskCanceledException or OperationCanceledException or TimeoutException) return Kind.Unreachable;
            if (e is HttpRequestException hre)
            {
                // For example, a 503 maps to Server. An HttpRequestException with no status code
                // means no response arrived, so its direct inner exception decides between Ssl and
                // Unreachable.
                if (hre.StatusCode >= HttpStatusCode.InternalServerError) return Kind.Server;
                if (hre.StatusCode == null) return hre.InnerException is AuthenticationException ? Kind.Ssl : Kind.Unreachable;
            }
        }
        // When nothing in the chain matches, any real exception is reported as Server.
        return ex != null ? Kind.Server : Kind.Other;
    }
}

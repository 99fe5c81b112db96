/*
 * Runs a single-session agent process that connects to the server and hosts one session. It parses
 * the session id and an optional base64 viewer name from args, loads the device identity, attaches
 * the signal handlers, and tries to connect up to three times. If asked, it gets the local user's
 * approval, then waits 60 seconds for the session to start. Session end, a user disconnect, a
 * server drop, a rejection or a timeout all go through Exit, which disposes the host and shuts the
 * application down. The handlers are attached before ConnectAsync, so no server message arrives
 * before a subscriber exists.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Destek.Client.Windows.Services.Native;
using Destek.Client.Windows.Views;
using Destek.Shared;

namespace Destek.Client.Windows.Services;

/// <summary>
/// Agent süreci: tek bir oturum için agent rolüyle sunucuya bağlanır, oturum başlayınca HostSession oluşturur.
/// Oturum bittiğinde, kullanıcı kestiğinde veya sunucu bağlantısı koptuğunda çıkar.
/// Onay gerekiyorsa (--ask) kullanıcının masaüstünde onay penceresi açar.
/// </summary>
public static class AgentMode
{
    /// <summary>
    /// Set only on the dispatcher by the SessionStarted handler and cleared by Exit; the final
    /// 60-second check treats non-null as "session started".
    /// </summary>
    private static HostSession? _host;
    /// <summary>
    /// Parsed from args[1]; every handler compares incoming session ids with it and ignores the
    /// rest.
    /// </summary>
    private static Guid _sessionId;

    /// <summary>
    /// Because the method is async void, the caller cannot await it; it returns at the first await
    /// and the rest runs later on the captured context.
    /// </summary>
    public static async void Start(string[] args)
    {
        AppLog.Init(DeviceIdentity.MachineDir, "agent.log");
        // Onay penceresi kapanınca WPF agent'ı kapatmasın; çıkışı Exit yapar.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        // args[1] must be a GUID and args[0] is not read; too few arguments or an unparseable id
        // end the agent at once.
        if (args.Length < 2 || !Guid.TryParse(args[1], out _sessionId)) { Exit("Geçersiz parametre"); return; }
        var viewer = "Destek";
        // Any failure decoding args[2] is swallowed and the default name "Destek" is kept.
        try { if (args.Length > 2) viewer = Encoding.UTF8.GetString(Convert.FromBase64String(args[2])); } catch { }
        var isSystem = System.Security.Principal.WindowsIdentity.GetCurrent().IsSystem;
        AppLog.Info($"Agent başladı: oturum {_sessionId}, Windows oturumu {AgentSession.CurrentSessionId()}, SYSTEM={isSystem}");

        // The machine-wide identity is preferred, and the per-user one is the fallback.
        var id = DeviceIdentity.LoadMachine() ?? DeviceIdentity.Load();
        if (id == null) { Exit("Cihaz kimliği yok"); return; }
        // Contains checks every element, so --ask is found in any position.
        var promptForAccess = args.Contains("--ask");

        App.Signal.SessionStarted += m => Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Ignores other sessions and repeated SessionStarted messages, so at most one
            // HostSession is created.
            if (m.SessionId != _sessionId || _host != null) return;
            _host = new HostSession(m.SessionId, viewer, isSystem);
            // The server is asked to end the session before exiting; a failure there is ignored so
            // that Exit still runs.
            _host.DisconnectRequested += async () =>
            {
                AppLog.Info("Kullanıcı bağlantıyı kesti");
                try { await App.Signal.EndSessionAsync(_sessionId); } catch { }
                Exit("Kullanıcı kesti");
            };
        }));
        App.Signal.SessionEnded += m =>
        {
            if (m.SessionId != _sessionId) return;
            // The approval window is closed through the dispatcher, and this call is queued before
            // Exit's, so it runs before shutdown.
            Application.Current.Dispatcher.BeginInvoke(new Action(() => ApprovalWindow.CloseFor(m.SessionId)));
            Exit("Oturum bitti: " + m.Reason);
        };
        // Agent hubs do not reconnect, so any closure of the current hub ends the agent.
        App.Signal.Disconnected += _ => Exit("Sunucu bağlantısı koptu");

        // Agent connections do not reconnect automatically; try up to three times.
        for (var attempt = 0; ; attempt++)
        {
            // The token provider returns null, so no access token is supplied for the agent
            // connection.
            try { await App.Signal.ConnectAsync(id, () => null!, ConnectionRoles.Agent, _sessionId); break; }
            catch (Exception ex)
            {
                AppLog.Warn($"Agent bağlanamadı ({attempt + 1}): {ex.Message}");
                // Attempts 0, 1 and 2 give three tries with 1.5 s pauses between them; the third
                // failure exits.
                if (attempt >= 2) { Exit("Bağlanılamadı"); return; }
                await Task.Delay(1500);
            }
        }

        if (promptForAccess)
        {
            var desk = Win32.InputDesktopName();
            // On any other input desktop, such as the lock screen, the window cannot be shown, so
            // "locked" is reported. A null name still lets the prompt proceed.
            if (desk != null && !desk.Equals("Default", StringComparison.OrdinalIgnoreCase))  // güvenli masaüstü / kilit ekranı
            { AppLog.Info("Onay istenemedi: girdi masaüstü " + desk); await App.Signal.RespondAsync(_sessionId, false, "locked"); Exit("Bilgisayar kilitli"); return; }
            // The window is opened before the server is notified and awaited only afterwards.
            var pending = ApprovalWindow.AskAsync(_sessionId, viewer, 30);
            AppLog.Info($"Onay penceresi gösterildi (masaüstü {desk ?? "?"}, Windows oturumu {AgentSession.CurrentSessionId()})");
            try { await App.Signal.ApprovalShownAsync(_sessionId); } catch (Exception ex) { AppLog.Warn("ApprovalShown: " + ex.Message); }
            var accepted = await pending;
            AppLog.Info("Kullanıcı yanıtı: " + (accepted ? "kabul" : "ret"));
            try { await App.Signal.RespondAsync(_sessionId, accepted, accepted ? null : RejectReasons.Rejected); } catch { }
            if (!accepted) { Exit("Kullanıcı reddetti"); return; }
        }

        // Give the session 60 s to start.
        await Task.Delay(TimeSpan.FromSeconds(60));
        // Reached after connecting and any approval; if no SessionStarted came within 60 s, the
        // agent exits, otherwise it keeps running until another Exit.
        if (_host == null) Exit("Oturum başlamadı");
    }

    /// <summary>
    /// Callable from any thread; the work is queued on the dispatcher, and since _host is cleared,
    /// a later call has nothing to dispose.
    /// </summary>
    private static void Exit(string reason)
    {
        AppLog.Info("Agent kapanıyor: " + reason);
        Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            try { _host?.Dispose(); } catch { }
            _host = null;
            Application.Current.Shutdown();
        }));
    }
}

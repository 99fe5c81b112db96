using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Destek.Client.Windows.Services.Native;
using Destek.Shared;

namespace Destek.Client.Windows.Services.Unattended;

/// <summary>
/// SYSTEM hizmetinden ajan surecini kullanicinin oturumunda baslatir: kendi token'inin
/// kopyasina oturum kimligini yazar, ortam blogunu kurar ve CreateProcessAsUser ile acar.
/// </summary>
public static class AgentLauncher
{
    public static readonly ConcurrentDictionary<int, byte> Launched = new();

    /// <summary>
    /// Ajanin baslatilacagi oturum: konsol oturumunda etkin bir kullanici varsa o, yoksa
    /// baska bir etkin kullanici oturumu, o da yoksa konsol oturumu (konsol yoksa 1).
    /// </summary>
    public static uint ChooseSession()
    {
        uint console = Win32.WTSGetActiveConsoleSessionId();
        var sessions = Win32.Sessions();
        foreach (var s in sessions)
            AppLog.Info($"Oturum {s.Id} {s.Name} {s.State} kullanıcı={s.User ?? "-"}");
        if (console != Win32.INVALID_SESSION && sessions.Any(s => s.Id == console && s.User != null && s.State == Win32.WtsState.Active))
            return console;
        var other = sessions.FirstOrDefault(s => s.Id != 0 && s.Id != console && s.State == Win32.WtsState.Active && s.User != null);
        if (other.User != null)
            return other.Id;
        return console != Win32.INVALID_SESSION ? console : 1u;
    }

    /// <summary>
    /// Etkin kullanici oturumlari. Test modunda (SYSTEM degilken) kendi oturumunu
    /// DESTEK_TEST_ASK_COPIES (1..4) kadar tekrarlar; env yoksa tek kopya.
    /// </summary>
    public static List<uint> ActiveUserSessions()
    {
        var me = WindowsIdentity.GetCurrent();
        if (!me.IsSystem)
        {
            int copies = int.TryParse(Environment.GetEnvironmentVariable("DESTEK_TEST_ASK_COPIES"),
                out var n) ? Math.Clamp(n, 1, 4) : 1;
            return Enumerable.Repeat(element: (uint)Process.GetCurrentProcess().SessionId, count: copies).ToList();
        }
        var sessions = Win32.Sessions();
        foreach (var s in sessions)
            AppLog.Info($"Oturum {s.Id} {s.Name} {s.State} kullanıcı={s.User ?? "-"}");
        return sessions.Where(s => s.Id != 0 && s.User != null && s.State == Win32.WtsState.Active)
            .Select(s => s.Id).ToList();
    }

    /// <summary>
    /// Etkin kullanici oturumlari; konsol oturumu etkin olarak isaretlenir. Test modunda
    /// DESTEK_TEST_WIN_SESSIONS virgullu listesinden oturumlar uretilir.
    /// </summary>
    public static List<WinSessionInfo> UserSessions()
    {
        if (!WindowsIdentity.GetCurrent().IsSystem)
        {
            var env = Environment.GetEnvironmentVariable("DESTEK_TEST_WIN_SESSIONS");
            int own = Process.GetCurrentProcess().SessionId;
            if (!string.IsNullOrWhiteSpace(env))
                return env.Split(',').Select((u, i) => new WinSessionInfo(own + (i * 100), u.Trim(), i == 0)).ToList();
            return new() { new(own, Environment.UserName, Console: true) };
        }
        uint console = Win32.WTSGetActiveConsoleSessionId();
        return Win32.Sessions().Where(s => s.Id != 0 && s.User != null && s.State == Win32.WtsState.Active)
            .Select(s => new WinSessionInfo((int)s.Id, s.User, Console: s.Id == console)).ToList();
    }

    public static bool HasUserSession()
    {
        if (!WindowsIdentity.GetCurrent().IsSystem)
            return true;
        var console = Win32.WTSGetActiveConsoleSessionId();
        var any = Win32.Sessions().Any(s => s.User != null && s.Id != 0 && s.State == Win32.WtsState.Active);
        if (!any)
            AppLog.Info($"Etkin kullanıcı oturumu yok (konsol {console}); onay istenemez");
        return any;
    }

    public static int RunningAgents()
    {
        int alive = 0;
        foreach (var pid in Launched.Keys)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                if (!p.HasExited)
                {
                    alive++;
                    continue;
                }
            }
            catch
            {
            }

            Launched.TryRemove(pid, out _);
        }

        return alive;
    }

    public static bool Launch(Guid sessionId, string viewerName, bool ask, uint? windowsSession = null)
    {
        var exe = Environment.ProcessPath!;
        var nameB64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(viewerName));

        try
        {
            // Test modu: SYSTEM degilsek ajan normal surec olarak baslatilir.
            if (!WindowsIdentity.GetCurrent().IsSystem)
            {
                var psi = new ProcessStartInfo(exe)
                {
                    ArgumentList = { "--agent", sessionId.ToString(), nameB64 },
                    UseShellExecute = true
                };
                if (ask)
                    psi.ArgumentList.Add("--ask");
                Process.Start(psi);
                AppLog.Info("Agent normal süreç olarak başlatıldı (test modu)");
                return true;
            }

            var winSession = windowsSession ?? ChooseSession();
            if (!Win32.OpenProcessToken(Win32.GetCurrentProcess(),
                    Win32.TOKEN_DUPLICATE | Win32.TOKEN_ASSIGN_PRIMARY | Win32.TOKEN_QUERY |
                    Win32.TOKEN_ADJUST_DEFAULT | Win32.TOKEN_ADJUST_SESSIONID, out var token))
                throw new System.ComponentModel.Win32Exception();
            var primary = IntPtr.Zero;
            var env = IntPtr.Zero;
            try
            {
                if (!Win32.DuplicateTokenEx(token, Win32.MAXIMUM_ALLOWED, IntPtr.Zero, 2, 1, out primary))
                    throw new System.ComponentModel.Win32Exception();
                if (!Win32.SetTokenInformation(primary, Win32.TokenSessionId, ref winSession, 4))
                    throw new System.ComponentModel.Win32Exception();

                Win32.CreateEnvironmentBlock(out env, primary, false);

                var si = new Win32.STARTUPINFO { cb = Marshal.SizeOf<Win32.STARTUPINFO>(), lpDesktop = @"winsta0\default" };
                var cmd = new StringBuilder($"\"{exe}\" --agent {sessionId} {nameB64}" + (ask ? " --ask" : ""));
                if (!Win32.CreateProcessAsUser(primary, exe, cmd, IntPtr.Zero, IntPtr.Zero, false,
                        Win32.CREATE_UNICODE_ENVIRONMENT, env, Path.GetDirectoryName(exe), ref si, out var pi))
                    throw new System.ComponentModel.Win32Exception();
                Win32.CloseHandle(pi.hThread);
                Win32.CloseHandle(pi.hProcess);
                AppLog.Info($"Agent oturum {winSession} içinde başlatıldı (pid {pi.dwProcessId})");
                Launched[pi.dwProcessId] = 0;
                return true;
            }
            finally
            {
                if (env != IntPtr.Zero)
                    Win32.DestroyEnvironmentBlock(env);
                if (primary != IntPtr.Zero)
                    Win32.CloseHandle(primary);
                Win32.CloseHandle(token);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("Agent başlatılamadı", ex);
            return false;
        }
    }
}

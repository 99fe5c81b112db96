/*
 * Reports the Windows session the current process runs in, which the agent writes to its log.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows;
using System.Windows.Interop;
using Destek.Client.Windows.Services.Native;
using Destek.Client.Windows.Views;

namespace Destek.Client.Windows.Services;

public static class AgentSession
{
    /// <summary>Geçerli sürecin Windows oturum kimliğini döndürür.</summary>
    public static uint CurrentSessionId() => (uint)Process.GetCurrentProcess().SessionId;
}

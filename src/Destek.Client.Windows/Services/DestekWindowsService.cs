using System.ServiceProcess;

namespace Destek.Client.Windows.Services;

/// <summary>"eltaZa" Windows hizmeti (--service): işi ServiceRunner yapar.</summary>
public sealed class DestekWindowsService : ServiceBase
{
    private ServiceRunner? _runner;

    public DestekWindowsService()
    {
        ServiceName = "eltaZa";
        CanStop = true;
    }

    protected override void OnStart(string[] args)
    {
        _runner = new ServiceRunner();
        _runner.Start();
    }

    protected override void OnStop()
    {
        _runner?.Stop();
        _runner = null;
    }
}

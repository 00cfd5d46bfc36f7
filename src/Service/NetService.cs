/*
 * Windows service wrapper that starts the collector and then the pipe server that publishes its
 * snapshots; a stop or a system shutdown disposes them in reverse order.
 */
using System.ServiceProcess;

namespace ValroRio.Service {
public sealed class NetService : ServiceBase {
    public const string Name = "ValroRioNet";
    private NetCollector? _collector;
    private StatsPipeServer? _pipe;

    public NetService() {
        ServiceName = Name;
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args) {
        _collector = new NetCollector();
        _collector.Start();
        _pipe = new StatsPipeServer(_collector);
        _pipe.Start();
    }

    protected override void OnStop() {
        _pipe?.Dispose();
        _collector?.Dispose();
    }

    protected override void OnShutdown() => OnStop();
}
}

/*
 * Publishes collector snapshots over a named pipe. An accept loop creates one outbound pipe
 * instance at a time, waits for a client, and hands each connection to its own serving task, which
 * writes one JSON line per second until the client leaves. All loops share one cancellation token,
 * so Dispose stops both accepting and serving.
 */
using System.IO.Pipes;
using System.Text.Json;

namespace ValroRio.Service {
/// <summary>Entrega ao app a "foto" dos contadores, um JSON por linha, até um por segundo.</summary>
public sealed class StatsPipeServer : IDisposable {
    public const string PipeName = "ValroRio.Net";
    private NetCollector _collector;
    private readonly CancellationTokenSource _cts;

    public StatsPipeServer(NetCollector collector) {
        _collector = collector;
        _cts = new CancellationTokenSource();
    }

    public void Start() => Task.Run(AcceptLoopAsync);

    private async Task AcceptLoopAsync() {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested) {
            NamedPipeServerStream? pipe = null;
            try {
                // qualquer usuário conectado pode ler; só o serviço escreve
                pipe = NamedPipeServerStreamAcl.Create(PipeName, PipeDirection.Out, -1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, Security());
                await pipe.WaitForConnectionAsync(ct);
                var connected = pipe;
                // Clearing pipe hands ownership to the serving task, so the catch blocks below
                // never dispose a live connection.
                pipe = null;
                _ = Task.Run(() => ServeAsync(connected, ct)); // uma task por cliente
            }
            catch (OperationCanceledException) {
                pipe?.Dispose();
                return;
            }
            catch {
                // Any other failure discards the instance and retries after a second; cancellation
                // during that wait ends the loop.
                pipe?.Dispose();
                try {
                    await Task.Delay(1000, ct);
                }
                catch {
                    return;
                }
            }
        }
    }

    // se o app foi fechado, o pipe fecha e a task para
    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct) {
        try {
            // AutoFlush pushes each line to the client as soon as it is written, and disposing the
            // writer also closes the pipe.
            await using var writer = new StreamWriter(pipe) { AutoFlush = true };
            while (!ct.IsCancellationRequested && pipe.IsConnected) {
                await writer.WriteLineAsync(JsonSerializer.Serialize(_collector.Snapshot()));
                await Task.Delay(1000, ct);
            }
        }
        catch {
            // app fechou ou o serviço parou
        }
    }

    private static PipeSecurity Security() {
        var s = new PipeSecurity();
        s.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.LocalSystemSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        s.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid, null),
            PipeAccessRights.FullControl, System.Security.AccessControl.AccessControlType.Allow));
        // Authenticated users get read rights plus WriteAttributes and Synchronize, but not
        // WriteData; SYSTEM and Administrators have full control.
        s.AddAccessRule(new PipeAccessRule(new System.Security.Principal.SecurityIdentifier(
            System.Security.Principal.WellKnownSidType.AuthenticatedUserSid, null),
            PipeAccessRights.ReadData | PipeAccessRights.ReadExtendedAttributes
            | PipeAccessRights.ReadAttributes | PipeAccessRights.WriteAttributes
            | PipeAccessRights.ReadPermissions | PipeAccessRights.Synchronize,
            System.Security.AccessControl.AccessControlType.Allow));
        return s;
    }

    public void Dispose() => _cts.Cancel();
}
}

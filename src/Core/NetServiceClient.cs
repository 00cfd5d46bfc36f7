using System.IO.Pipes;
using System.Text.Json;
using ValroRio.Service;

namespace ValroRio.Core;

/// <summary>
/// Lado do app do pipe do <see cref="StatsPipeServer"/>: mantém a conexão em segundo plano (volta a
/// conectar quando o serviço sobe ou reinicia) e guarda a foto mais recente.
/// </summary>
public sealed class NetServiceClient : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private volatile NetSnapshot? _latest;

    /// <summary>Null enquanto nenhum serviço estiver conectado: sem separação de rede local.</summary>
    public NetSnapshot? Latest => _latest;

    public void Start() => Task.Run(() => RunAsync(_cts.Token));

    private async Task RunAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var pipe = new NamedPipeClientStream(".", StatsPipeServer.PipeName, PipeDirection.In, PipeOptions.Asynchronous);
                // Espera o pipe existir: o serviço pode subir bem depois do app.
                await pipe.ConnectAsync(ct);
                using var reader = new StreamReader(pipe);
                while (await reader.ReadLineAsync(ct) is { } line)
                    _latest = JsonSerializer.Deserialize<NetSnapshot>(line);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch { /* serviço parou ou linha inválida: reconecta */ }
            _latest = null;
            try { await Task.Delay(1000, ct); } catch (OperationCanceledException) { break; }
        }
        _latest = null;
    }

    public void Dispose() => _cts.Cancel();
}

// Stand-in for a LibreSpeed speed-test server, written from SpeedTest's own requests so the speed
// test can run on a machine with no such server: GET {base}empty.php (empty 200, the ping),
// GET {base}garbage.php?ckSize=N (N MiB of random bytes, streamed, the download) and
// POST {base}empty.php (reads the whole body, empty 200, the upload). Bound to 127.0.0.1 only.
using System.Net;
using System.Security.Cryptography;

namespace ValroRio.Stubs;

public sealed class LibreSpeedServer : IDisposable
{
    private static readonly byte[] Chunk = RandomNumberGenerator.GetBytes(1 << 20);
    private readonly HttpListener _listener = new();

    public LibreSpeedServer(int port)
    {
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
    }

    /// <summary>The address to put in "Servidor de velocidade".</summary>
    public string BaseUrl { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch { return; }
                _ = Task.Run(() => ServeAsync(ctx));
            }
        });
    }

    private static async Task ServeAsync(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var resp = ctx.Response;
        try
        {
            var path = req.Url!.AbsolutePath;
            if (path.EndsWith("/empty.php"))
            {
                await req.InputStream.CopyToAsync(Stream.Null);
                resp.ContentLength64 = 0;
            }
            else if (path.EndsWith("/garbage.php") && req.HttpMethod == "GET")
            {
                // LibreSpeed's default is 4 chunks and its ceiling 1024.
                int n = int.TryParse(req.QueryString["ckSize"], out var c) ? Math.Clamp(c, 1, 1024) : 4;
                resp.ContentType = "application/octet-stream";
                resp.ContentLength64 = (long)n * Chunk.Length;
                for (int i = 0; i < n; i++) await resp.OutputStream.WriteAsync(Chunk);
            }
            else resp.StatusCode = 404;
        }
        catch { /* the client closes its streams when a phase ends */ }
        finally { try { resp.Close(); } catch { } }
    }

    public void Dispose() { try { _listener.Close(); } catch { } }
}

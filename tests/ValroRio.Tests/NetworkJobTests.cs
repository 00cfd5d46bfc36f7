using System.IO.Pipes;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using ValroRio.Core;
using ValroRio.Service;

namespace ValroRio.Tests;

public class NetworkJobTests
{
    [Fact]
    public async Task Mtr_to_loopback_counts_rounds_on_one_hop_and_prints_them()
    {
        var mtr = new MtrSession("127.0.0.1") { IntervalMs = 100, TimeoutMs = 1000 };
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        mtr.StatusChanged += _ => { if (mtr.Rounds >= 3) cts.Cancel(); };
        try { await mtr.RunAsync(cts.Token); } catch (OperationCanceledException) { }

        Assert.True(mtr.Rounds >= 3);
        var hop = Assert.Single(mtr.Hops);
        Assert.Equal(IPAddress.Loopback, hop.Address);
        Assert.Equal(mtr.Rounds, hop.Recv);
        Assert.Equal(0, hop.Loss);
        var text = mtr.ToText();
        Assert.Contains("MTR para 127.0.0.1 (127.0.0.1)", text);
        Assert.Contains($"Rodadas: {mtr.Rounds}", text);
        Assert.Matches(@"\n  1  .*127\.0\.0\.1.*0%", text);
    }

    [Fact]
    public async Task Route_watch_logs_the_first_route_to_loopback()
    {
        var w = new RouteWatcher();
        w.SetTargets(["127.0.0.1"]);
        using var cts = new CancellationTokenSource();
        var run = w.RunAsync(cts.Token);
        for (int i = 0; i < 100 && !w.Events.Any(e => e.Kind == "Rota inicial"); i++) await Task.Delay(100);
        cts.Cancel();
        await run;

        var t = Assert.Single(w.Targets);
        Assert.Equal("OK", t.State);
        Assert.True(t.Reached);
        Assert.Equal(["127.0.0.1"], t.Hops!);
        var ev = w.Events.First(e => e.Kind == "Rota inicial");
        Assert.Equal("1 saltos: 127.0.0.1", ev.Detail);
        Assert.Contains($"{ev.TimeText}\t127.0.0.1\tRota inicial\t1 saltos: 127.0.0.1", File.ReadAllText(RouteWatcher.LogPath));
    }

    [Fact]
    public void Classifier_tells_the_remote_end_apart()
    {
        var me = NetworkInterface.GetAllNetworkInterfaces().Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .First(u => u.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(u.Address));
        var bytes = me.Address.GetAddressBytes();
        bytes[3] ^= 1;   // a neighbour on the same subnet
        var neighbour = new IPAddress(bytes);
        var c = new NetClassifier();
        NetClass Of(string remote) => c.Classify(me.Address, IPAddress.Parse(remote));

        Assert.Equal(NetClass.Ignore, c.Classify(me.Address, me.Address));
        Assert.Equal(NetClass.Ignore, Of("127.0.0.1"));
        Assert.Equal(NetClass.Ignore, Of("0.0.0.0"));
        Assert.Equal(NetClass.Lan, c.Classify(me.Address, neighbour));
        Assert.Equal(NetClass.Lan, c.Classify(neighbour, me.Address));
        foreach (var lan in new[] { "169.254.10.1", "224.0.0.251", "255.255.255.255", "fe80::1", "ff02::fb" })
            Assert.Equal(NetClass.Lan, Of(lan));
        foreach (var priv in new[] { "10.255.254.1", "172.31.254.1", "192.168.254.1", "fd12:3456::1", "::ffff:10.255.254.1" })
            Assert.Equal(NetClass.Private, Of(priv));
        foreach (var inet in new[] { "203.0.113.7", "172.32.0.1", "2001:db8::1" })
            Assert.Equal(NetClass.Internet, Of(inet));
        Assert.Equal(NetClass.Internet, c.Classify(IPAddress.Parse("203.0.113.7"), me.Address));
    }

    [Fact]
    public void Only_real_physical_adapters_that_are_up_are_counted_automatically()
    {
        static IfInfo If(uint type = 6, bool up = true, bool hw = true, bool filter = false) => new(Guid.NewGuid(), "a", "d", type, up, hw, filter, 0, 0, 0, 0);
        Assert.True(IfTable.IsAutoCounted(If()));
        Assert.True(IfTable.IsAutoCounted(If(type: 71)));
        Assert.False(IfTable.IsAutoCounted(If(up: false)));
        Assert.False(IfTable.IsAutoCounted(If(hw: false)));
        Assert.True(IfTable.IsSelectable(If(up: false, hw: false)));
        Assert.False(IfTable.IsSelectable(If(type: 24)));
        Assert.False(IfTable.IsSelectable(If(type: 131)));
        Assert.False(IfTable.IsSelectable(If(filter: true)));
    }

    [Fact]
    public async Task Pipe_client_hands_the_service_snapshot_to_the_bandwidth_monitor()
    {
        var snap = new NetSnapshot("boot1", 1, 2, 3, 4, 5, 6, 7, new() { ["app"] = [1, 2, 3, 4, 5, 6] });
        var server = new NamedPipeServerStream(StatsPipeServer.PipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var client = new NetServiceClient();
        client.Start();
        await server.WaitForConnectionAsync().WaitAsync(TimeSpan.FromSeconds(10));
        var writer = new StreamWriter(server) { AutoFlush = true };
        using var stop = new CancellationTokenSource();
        var feeding = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested) { await writer.WriteLineAsync(JsonSerializer.Serialize(snap)); await Task.Delay(200); }
        });

        var got = new TaskCompletionSource<BandwidthSample>();
        using var monitor = new BandwidthMonitor { Service = client };
        monitor.Sampled += s => got.TrySetResult(s);
        for (int i = 0; i < 50 && client.Latest is null; i++) await Task.Delay(100);
        monitor.Start();
        var sample = await got.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(sample.Split);
        Assert.Equal(snap.Boot, sample.Snapshot.Boot);
        Assert.Equal([1L, 2, 3, 4, 5, 6], sample.Snapshot.Apps["app"]);

        // service gone: no snapshot, so no LAN split
        stop.Cancel();
        try { await feeding; } catch { }
        server.Dispose();
        for (int i = 0; i < 50 && client.Latest is not null; i++) await Task.Delay(100);
        Assert.Null(client.Latest);
    }
}

/// <summary>Runs alone: these tests stop loopback from answering pings, or count every echo sent.</summary>
[CollectionDefinition(nameof(LoopbackEchoTests), DisableParallelization = true)]
[Collection(nameof(LoopbackEchoTests))]
public class LoopbackEchoTests
{
    const string IgnoreEcho = "/proc/sys/net/ipv4/icmp_echo_ignore_all";

    /// <summary>The kernel's count of ICMP echo requests sent: a header row of names, then one of values.</summary>
    static long EchosSent()
    {
        var rows = File.ReadLines("/proc/net/snmp").Where(l => l.StartsWith("Icmp:")).Select(l => l.Split(' ')).ToArray();
        return long.Parse(rows[1][Array.IndexOf(rows[0], "OutEchos")]);
    }

    [Fact]
    public async Task Route_watch_takes_the_first_answered_trace_as_the_route()
    {
        var w = new RouteWatcher();
        w.SetTargets(["127.0.0.1"]);
        var t = w.Targets[0];
        int done = 0;
        t.PropertyChanged += (_, _) => { if (t.State != "Verificando…") Interlocked.Increment(ref done); };
        async Task Checked(int n) { for (int i = 0; i < 200 && done < n; i++) await Task.Delay(100); Assert.Equal(n, done); }

        using var cts = new CancellationTokenSource();
        Task run;
        File.WriteAllText(IgnoreEcho, "1");
        try { run = w.RunAsync(cts.Token); await Checked(1); }
        finally { File.WriteAllText(IgnoreEcho, "0"); }
        Assert.Equal("Destino sem resposta", t.State);
        w.CheckNow(); await Checked(2);
        w.CheckNow(); await Checked(3);
        cts.Cancel();
        await run;

        Assert.Contains(w.Events, e => e.Kind == "Destino voltou");
        Assert.DoesNotContain(w.Events, e => e.Kind == "Rota mudou");
        Assert.Equal("OK", t.State);
        Assert.Equal(0, t.Changes);
        Assert.Equal(["127.0.0.1"], t.Hops!);
    }

    [Fact]
    public async Task Speed_test_throws_when_nothing_listens_and_stops_pinging()
    {
        SpeedTest.LagTarget = IPAddress.Loopback;
        var test = new SpeedTest($"http://127.0.0.1:{SettingsAndSpeedTests.FreePort()}/");
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => test.RunAsync(CancellationToken.None));
        await Task.Delay(500);
        var sent = EchosSent();
        await Task.Delay(1500);
        Assert.Equal(sent, EchosSent());
    }
}

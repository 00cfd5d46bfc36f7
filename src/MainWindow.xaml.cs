/*
 * Runs the main window of a network monitoring tool. It connects the shared App objects (bandwidth
 * monitor, usage store, route watcher, stability monitor and central reporting) to the tabbed UI
 * and keeps it current. Bandwidth samples arrive through the monitor's Sampled event and are
 * queued onto the dispatcher, where session totals keep growing even while the window is hidden.
 * The other tabs are redrawn only when they are selected, either on a tab change or on a
 * two-second timer. Long operations run as async handlers guarded by busy flags or by a
 * cancellation source, and that source also turns each start button into a cancel button. The
 * _ready flag stays false until the constructor ends and while adapters reload, so selection
 * events raised while controls are filled neither save settings nor trigger refreshes.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using ValroRio.Controls;
using ValroRio.Core;

namespace ValroRio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Indices compared against Tabs.SelectedIndex, so they must follow the order of the tab pages
    /// in the window. RefreshActiveTab handles only some of them, and TabMtr is also used to switch
    /// tabs programmatically.
    /// </summary>
    private const int TabDiag = 0, TabLive = 1, TabUsage = 2, TabApps = 3, TabConns = 4, TabSpeed = 5, TabWifi = 6,
                      TabStab = 7, TabServices = 8, TabMemory = 9, TabMtr = 10, TabRoutes = 11, TabSettings = 12;

    /// <summary>
    /// Built once from the default targets. TestServicesAsync passes these same objects to the
    /// measurement and then reads their Level, so results live in the objects and SvcGrid is never
    /// rebound.
    /// </summary>
    private readonly List<ServiceResult> _services = ServiceLatency.Defaults.Select(t => new ServiceResult(t)).ToList();
    private bool _memBusy;
    /// <summary>
    /// Latest diagnostic run, replaced at each start. Copy, save, send and LastDiagnosticText all
    /// check its Verdict before using it.
    /// </summary>
    private DiagnosticRun? _diag;
    /// <summary>
    /// Non-null while a diagnostic is running. Diag_Click uses it to decide between starting and
    /// cancelling.
    /// </summary>
    private CancellationTokenSource? _diagCts;
    /// <summary>
    /// Last Wi-Fi scan. While it is still null, a manual visit to the Wi-Fi tab asks for a full
    /// rescan instead of a quick read.
    /// </summary>
    private WifiScan? _wifi;
    private bool _wifiBusy, _svcBusy;
    /// <summary>
    /// Ticks every two seconds and refreshes whichever tab is selected, through
    /// RefreshActiveTab(true).
    /// </summary>
    private readonly DispatcherTimer _uiTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Bound collections are kept as the same instances and changed with Clear, Add and Insert, so
    /// their grids never need a new ItemsSource.
    /// </summary>
    private readonly ObservableCollection<ConnRow> _conns = new();
    private readonly ObservableCollection<SpeedResult> _speeds = new();
    /// <summary>
    /// Peaks are in bytes per second and restart when the adapter changes. The four session
    /// counters are in bytes, split into internet and local network, and this class never resets
    /// them.
    /// </summary>
    private double _peakDown, _peakUp;
    private long _sessDown, _sessUp, _sessLanDown, _sessLanUp;
    /// <summary>
    /// Split state last applied to the UI, so OnSample rebuilds the status card only when the
    /// sample's split flag differs.
    /// </summary>
    private bool? _lastSplit;
    private readonly DateTime _sessionStart = DateTime.Now;
    private readonly DispatcherTimer _clockTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// _mtr keeps the last session after it stops so it can still be copied, saved or sent. _mtrCts
    /// is set only while a session runs.
    /// </summary>
    private MtrSession? _mtr;
    private CancellationTokenSource? _mtrCts;
    /// <summary>
    /// Stays false through construction. Handlers check it so that events raised while controls are
    /// being populated are ignored.
    /// </summary>
    private bool _ready;

    public MainWindow()
    {
        // Must run first, because every named control used below is created here.
        InitializeComponent();
        Icon = App.WindowIcon;

        // Adapters and settings fields are loaded while _ready is still false, so
        // AdapterBox_SelectionChanged returns early instead of saving the initial selection.
        LoadAdapters();
        LoadSettingsUi();

        MtrTarget.Text = App.Settings.LastMtrTarget;
        ConnGrid.ItemsSource = _conns;
        // Route targets and events are bound straight to the watcher's collections, so its changes
        // appear without extra code here.
        RouteGrid.ItemsSource = App.Routes.Targets;
        EventsGrid.ItemsSource = App.Routes.Events;
        // The speed grid gets its own copy of stored history, so new results can be inserted at
        // index 0 without touching App.Speed.Items.
        foreach (var s in App.Speed.Items) _speeds.Add(s);
        SpeedGrid.ItemsSource = _speeds;
        SvcGrid.ItemsSource = _services;
        // A throwaway run with the speed step enabled supplies the step list, so the diagnostic
        // tab shows its steps before the first real run.
        DiagSteps.ItemsSource = new DiagnosticRun(true).Steps;
        // ServiceResult maps Info to null, which draws informational service results with the
        // neutral brush. Advice passes its level through unchanged.
        ServiceResult.BrushFor = l => DiagBrushes.For(l == Level.Info ? null : l);
        Advice.BrushFor = l => DiagBrushes.For(l);

        // Fills the lag card from the first stored speed result when any history exists, and
        // leaves it untouched otherwise.
        if (App.Speed.Items.FirstOrDefault() is { } last) ShowLag(last);
        SessionCaption.Text = $"INTERNET DESDE {_sessionStart:HH:mm}";
        // The initial split state depends on whether the background service has delivered a
        // snapshot yet. Later samples update it in OnSample.
        UpdateSplitStatus(App.NetService.Latest is not null);
        UpdateSpeedServerText();

        // Both App-level subscriptions are removed in OnClosed.
        App.Monitor.Sampled += OnSample;
        App.Central.StatusChanged += OnCentralStatus;
        // Called once by hand so the central status line is filled before the first StatusChanged
        // arrives.
        OnCentralStatus();

        _uiTimer.Tick += (_, _) => RefreshActiveTab(true);
        _uiTimer.Start();

        // The header clock ticks every second. UpdateHeader is also called right away so the clock
        // is not blank during the first second.
        _clockTimer.Tick += (_, _) => UpdateHeader();
        _clockTimer.Start();
        UpdateHeader();

        // Only from here on do Tabs_SelectionChanged, AdapterBox_SelectionChanged,
        // AppsPeriod_SelectionChanged and ConnFilter_TextChanged act on events.
        _ready = true;
    }

    /// <summary>Dados de demonstração para ilustração de tela (uso interno do desenvolvedor).</summary>
    internal void DemoFill()
    {
        // A fixed seed makes Random produce the same sequence on every call, so the demo chart
        // looks identical each time.
        var rng = new Random(7);
        for (int i = 0; i < 120; i++)
        {
            // The synthetic values are in Mbps and are turned into bytes per second for the chart.
            // At i = 0 the sine term is 0, so a random draw of 10 gives 70 Mbps, and 70 × 1e6 / 8
            // = 8,750,000.
            double down = (60 + 25 * Math.Sin(i / 9.0) + rng.Next(0, 18)) * 1e6 / 8;
            double up   = (8 + 4 * Math.Cos(i / 7.0) + rng.Next(0, 4)) * 1e6 / 8;
            Chart.Push(down, up);
        }
        // The gauges take bytes per second, so 9.8e6 here reads as 78.4 Mbps.
        DownGauge.Value = 9.8e6;
        UpGauge.Value = 1.4e6;
        SpeedDownGauge.Value = 89.1 * 1e6 / 8;
        SpeedUpGauge.Value = 92.4 * 1e6 / 8;
        SpeedPing.Text = "40 / 2,1 ms";
        PeakText.Text = "↓ 94,2 Mbps   ↑ 18,7 Mbps";
        SessionText.Text = "↓ 1,84 GB   ↑ 212,40 MB";
        LanNow.Text = "↓ 2,1 Mbps   ↑ 24,6 Mbps";
        LanSession.Text = "na sessão: ↓ 48,12 MB   ↑ 3,02 GB";
        // Forces the split layout so the local-network card is visible in the demo.
        UpdateSplitStatus(true);

        // Monitor de estabilidade com histórico e quedas de exemplo
        App.Stability.InjectDemo();

        // A literal result drives the lag card through the same ShowLag path that a real test
        // uses.
        ShowLag(new SpeedResult(DateTime.Now, "Cloudflare (GRU)", 89.1, 92.4, 40.0, 2.1, 14, 52, 38, "B"));
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged is a routed event that bubbles up from combo boxes and grids inside the
        // tab pages. Only events whose source is Tabs itself, raised after construction, count as
        // a tab change.
        if (e.OriginalSource != Tabs || !_ready) return;
        RefreshActiveTab(false);
    }

    private void RefreshActiveTab(bool fromTimer)
    {
        // While the window is hidden in the tray, every redraw is skipped, but the timer keeps
        // ticking.
        if (!IsVisible) return;
        // Tabs missing from this switch (diagnostic, live, speed, services, MTR, settings) are
        // updated by their own events and buttons, not here.
        switch (Tabs.SelectedIndex)
        {
            case TabUsage: RefreshUsage(); break;
            case TabApps: RefreshApps(); break;
            case TabConns:
                // Timer ticks refresh connections only when auto-refresh is checked. A manual
                // switch to the tab always refreshes.
                if (!fromTimer || ConnAuto.IsChecked == true) RefreshConnections();
                break;
            // A rescan is requested only on a manual switch before any scan exists. Timer ticks
            // and later visits read the current data without rescanning.
            case TabWifi: RefreshWifi(!fromTimer && _wifi is null); break;
            case TabStab: RefreshStability(); break;
            case TabMemory: RefreshMemory(); break;
            case TabRoutes:
                // The interval shown is clamped to at least 10 s, so an IntervalSec of 5 is
                // displayed as 10.
                RouteInfo.Text = $"Gateway atual: {(App.Routes.Gateways.Length == 0 ? "nenhum" : App.Routes.Gateways)}  ·  " +
                                 $"verificação a cada {Math.Max(10, App.Routes.IntervalSec)} s  ·  " +
                                 "mudança de rota só é registrada depois de confirmada em duas verificações seguidas";
                break;
        }
    }

    private void OnSample(BandwidthSample s)
    {
        // Samples come from the monitor's event, possibly off the UI thread, so counter and UI
        // updates are queued to the dispatcher. This keeps every counter read and written on one
        // thread.
        Dispatcher.InvokeAsync(() =>
        {
            // Peaks and totals are updated before the visibility check, so nothing is lost while
            // the window sits hidden.
            _peakDown = Math.Max(_peakDown, s.DownBps);
            _peakUp = Math.Max(_peakUp, s.UpBps);
            _sessDown += s.DownBytes;
            _sessUp += s.UpBytes;
            _sessLanDown += s.LanDownBytes;
            _sessLanUp += s.LanUpBytes;
            // The split card and its status texts are rebuilt only when the flag flips, not on
            // every sample.
            if (_lastSplit != s.Split) UpdateSplitStatus(s.Split);

            if (!IsVisible) return; // janela oculta: dados continuam acumulando, mas não redesenhamos
            DownGauge.Value = s.DownBps;
            UpGauge.Value = s.UpBps;

            PeakText.Text = $"↓ {Format.Bits(_peakDown)}   ↑ {Format.Bits(_peakUp)}";
            SessionText.Text = $"↓ {Format.Bytes(_sessDown)}   ↑ {Format.Bytes(_sessUp)}";
            LanNow.Text = $"↓ {Format.Bits(s.LanDownBps)}   ↑ {Format.Bits(s.LanUpBps)}";
            LanSession.Text = $"na sessão: ↓ {Format.Bytes(_sessLanDown)}   ↑ {Format.Bytes(_sessLanUp)}";
            // The chart receives bytes per second, the same unit as the gauges above.
            Chart.Push(s.DownBps, s.UpBps);
        });
    }

    private void UpdateSplitStatus(bool split)
    {
        // Recorded so that OnSample can compare the next sample's flag against it.
        _lastSplit = split;
        // coluna da direita (cartão da rede local) só aparece quando o serviço está rodando;
        // sem serviço, o tráfego da placa inteira é contabilizado como internet — isso precisa ser
        // visível, ou o cliente acha que errou algo na configuração
        LanCard.Visibility = split ? Visibility.Visible : Visibility.Collapsed;
        SplitStatus.Text = split
            ? "✓ Separando internet de rede local. Cópias entre computadores, impressora e TV box da casa não contam como internet."
            : "⚠ Separação de rede local desligada: o serviço ALLATRO Tester não está rodando, então todo o tráfego da placa conta como internet. Instale pelo instalador (MSI) para ativar.";
        // Brushes are looked up by resource key. FindResource throws if a key is missing, so these
        // keys must exist in the window's resources.
        SplitStatus.Foreground = (Brush)FindResource(split ? "TextDim" : "Accent2");
        ServiceChip.Text = split ? "SERVIÇO ATIVO" : "SERVIÇO OFF";
        ServiceDot.Fill = (Brush)FindResource(split ? "Ok" : "Danger");
    }

    private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void Max_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_StateChanged(object? sender, EventArgs e)
    {
        // When maximized, the content gets a 7-unit inset and no border; when restored, it has no
        // inset and a 1-unit border. The button glyph switches between two characters.
        bool max = WindowState == WindowState.Maximized;
        Root.Margin = max ? new Thickness(7) : new Thickness(0);
        Root.BorderThickness = max ? new Thickness(0) : new Thickness(1);
        MaxBtn.Content = max ? "\uE923" : "\uE922";
    }

    private void UpdateHeader()
    {
        ClockText.Text = DateTime.Now.ToString("HH:mm:ss");
        var gw = App.Routes.Gateways;
        GatewayChip.Text = "GW " + (gw.Length == 0 ? "—" : gw.Split(',')[0].Trim());
    }

    private void LoadAdapters()
    {
        // The current _ready value is saved and cleared because Items.Clear and SelectedIndex
        // below raise SelectionChanged. That must not write AdapterId or reset the chart. The
        // saved value is restored at the end, so during construction the flag stays false.
        var ready = _ready;
        _ready = false;
        AdapterBox.Items.Clear();
        // Entry 0 is the automatic choice. Its null Tag becomes a null AdapterId for both the
        // settings and the monitor.
        AdapterBox.Items.Add(new ComboBoxItem { Content = "Automático — todas as conexões físicas ativas", Tag = null });

        int sel = 0;
        // An empty or unparseable saved id becomes null, which matches no adapter, so the
        // selection stays on the automatic entry.
        var chosen = Guid.TryParse(App.Settings.AdapterId, out var g) ? g : (Guid?)null;
        // Keeps selectable interfaces that are hardware, or that are up and whose description does
        // not start with "WAN Miniport". Duplicate Ids keep their first entry. Connected adapters
        // are listed first, then sorted by alias.
        var physical = IfTable.Read().Where(n => IfTable.IsSelectable(n) && (n.Hardware || (n.Up && !n.Description.StartsWith("WAN Miniport", StringComparison.OrdinalIgnoreCase))))
                                     .GroupBy(n => n.Id).Select(x => x.First())
                                     .OrderByDescending(n => n.Up).ThenBy(n => n.Alias);
        foreach (var n in physical)
        {
            var status = n.Up ? "conectado" : "desconectado";
            // The Tag holds the GUID in braced, upper-case "B" form, and that string is what gets
            // stored and handed to the monitor.
            AdapterBox.Items.Add(new ComboBoxItem { Content = $"{n.Alias} — {n.Description} ({status})", Tag = n.Id.ToString("B").ToUpperInvariant() });
            // If the saved adapter is not in the list, sel stays 0 and the automatic entry is
            // selected.
            if (n.Id == chosen) sel = AdapterBox.Items.Count - 1;
        }
        AdapterBox.SelectedIndex = sel;
        _ready = ready;
    }

    private void ReloadAdapters_Click(object sender, RoutedEventArgs e) => LoadAdapters();

    private void AdapterBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        var id = (AdapterBox.SelectedItem as ComboBoxItem)?.Tag as string;
        // A null id from the automatic entry is stored as well, which makes the monitor fall back
        // to all physical connections.
        App.Settings.AdapterId = id;
        App.Monitor.AdapterId = id;
        App.Settings.Save();
        // Peaks and the chart restart because they described the previous adapter. Session totals
        // are left as they are.
        _peakDown = _peakUp = 0;
        Chart.Clear();
    }

    private void Mini_Click(object sender, RoutedEventArgs e) => App.Instance.ToggleMini();

    private void RefreshUsage()
    {
        var today = DateTime.Today;
        // Each range runs up to the next boundary day. "Today" goes from midnight to the next
        // midnight, and "week" runs from six days ago to tomorrow, which covers seven calendar
        // days including today.
        SetCard(TodayTotal, TodayDetail, App.Usage.Total(today, today.AddDays(1)));
        SetCard(YesterdayTotal, YesterdayDetail, App.Usage.Total(today.AddDays(-1), today));
        SetCard(WeekTotal, WeekDetail, App.Usage.Total(today.AddDays(-6), today.AddDays(1)));

        int day = App.Settings.CycleStartDay;
        // The cycle start depends on the configured day of the month. CycleEnd gives the first
        // moment after the cycle.
        var start = UsageStore.CycleStart(DateTime.Now, day);
        var end = UsageStore.CycleEnd(start, day);
        var cycle = App.Usage.Total(start, end);
        // The caption subtracts one day from end, so a cycle with start 10/05 and end 10/06 is
        // shown as "10/05 A 09/06".
        CycleCaption.Text = $"CICLO ATUAL · {start:dd/MM} A {end.AddDays(-1):dd/MM}";
        SetCard(CycleTotal, CycleDetail, cycle);
        if (App.Settings.MonthlyQuotaGb > 0)
        {
            // The GB quota is converted with binary units, so 100 GB is 107,374,182,400 bytes. A
            // cycle total of 53,687,091,200 bytes then shows 50.0%.
            double quotaBytes = App.Settings.MonthlyQuotaGb * 1024 * 1024 * 1024;
            double pct = cycle.Total / quotaBytes * 100;
            CycleBar.Visibility = Visibility.Visible;
            // The bar is capped at 100, but the text still shows the real percentage, which can
            // exceed 100%.
            CycleBar.Value = Math.Min(100, pct);
            // TimeSpan.Days truncates toward zero, so 3.5 days left until end shows as 4 after the
            // +1.
            CycleQuota.Text = $"{pct:0.0}% da franquia de {App.Settings.MonthlyQuotaGb:0.#} GB · faltam {(end - DateTime.Now).Days + 1} dias";
        }
        else
        {
            CycleBar.Visibility = Visibility.Collapsed;
            CycleQuota.Text = "Sem franquia definida (veja Configurações)";
        }

        // Covers the last 31 days. Days without any local traffic show a dash instead of zero
        // bytes.
        DailyGrid.ItemsSource = App.Usage.Daily(31).Select(d => new DailyRow(
            d.Day.ToString("ddd dd/MM/yyyy"), Format.Bytes(d.Totals.Down), Format.Bytes(d.Totals.Up),
            Format.Bytes(d.Totals.Total), d.Totals.LanTotal == 0 ? "—" : Format.Bytes(d.Totals.LanTotal))).ToList();
    }

    private static void SetCard(TextBlock total, TextBlock detail, UsageTotals t)
    {
        total.Text = Format.Bytes(t.Total);
        // The local-network part is appended only when the period had local traffic.
        detail.Text = $"↓ {Format.Bytes(t.Down)}   ↑ {Format.Bytes(t.Up)}" + (t.LanTotal > 0 ? $"   · local {Format.Bytes(t.LanTotal)}" : "");
    }

    private void ExportCsv_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog { FileName = $"consumo-{DateTime.Now:yyyyMMdd}.csv", Filter = "CSV (*.csv)|*.csv" };
        if (dlg.ShowDialog(this) != true) return;
        var sb = new StringBuilder();
        // Semicolons separate the columns so that decimal commas, used by comma cultures, do not
        // split values.
        sb.AppendLine("Dia;Internet download (MB);Internet upload (MB);Internet total (MB);Rede local download (MB);Rede local upload (MB)");
        foreach (var (day, t) in App.Usage.Daily(365))
            sb.AppendLine($"{day:dd/MM/yyyy};{Mb(t.Down)};{Mb(t.Up)};{Mb(t.Total)};{Mb(t.LanDown)};{Mb(t.LanUp)}");
        // UTF8Encoding(true) writes a byte order mark, so the accented header is read as UTF-8.
        File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
    }
    /// <summary>
    /// Converts bytes to MB with two decimals in the current culture. For example, 5,242,880 bytes
    /// becomes 5.00, or 5,00 in a comma culture.
    /// </summary>
    private static string Mb(long b) => (b / 1024.0 / 1024).ToString("0.00", System.Globalization.CultureInfo.CurrentCulture);

    // ---- consumo por programa (lê o serviço; sem ele mostra instrução) ----

    private void RefreshApps()
    {
        // With no stored per-program data and no service snapshot, only the instruction is shown.
        // The grid is bound once to today's rows and is not rebound on every tick.
        if (!App.AppUsage.HasData && App.NetService.Latest is null)
        {
            AppsStatus.Text = "Consumo por programa precisa do serviço ALLATRO Tester (instale pelo instalador MSI).";
            if (AppsGrid.ItemsSource is null) AppsGrid.ItemsSource = App.AppUsage.Rows(DateTime.Today);
            return;
        }
        // Index 1 covers the last 7 days including today, index 2 the last 30 days, and anything
        // else starts at the current billing cycle.
        DateTime from = AppsPeriod.SelectedIndex switch
        {
            1 => DateTime.Today.AddDays(-6),
            2 => DateTime.Today.AddDays(-29),
            _ => UsageStore.CycleStart(DateTime.Now, App.Settings.CycleStartDay)
        };
        var rows = App.AppUsage.Rows(from);
        // a grade é recriada a cada atualização (dados mudam com frequência),
        // então a ordenação do usuário seria perdida — preserva explicitamente
        var previousSort = AppsGrid.Items.SortDescriptions.ToList();
        AppsGrid.ItemsSource = rows;
        // Re-adding the saved SortDescriptions restores the row order, because assigning
        // ItemsSource cleared them.
        foreach (var sd in previousSort) AppsGrid.Items.SortDescriptions.Add(sd);
        foreach (var col in AppsGrid.Columns)
        {
            // SortDescription is a struct, so FirstOrDefault returns a default value when no sort
            // matches. The Any check tells a real match apart from that default, and unmatched
            // columns lose their sort arrow.
            var match = previousSort.FirstOrDefault(sd => sd.PropertyName == col.SortMemberPath);
            col.SortDirection = previousSort.Any(sd => sd.PropertyName == col.SortMemberPath)
                ? match.Direction
                : null;
        }
        AppsStatus.Text = $"{rows.Count} programas · atualizado às {DateTime.Now:HH:mm:ss}";
    }

    private void AppsPeriod_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_ready) RefreshApps();
    }

    // ---- conexões em detalhe ----

    private bool _connBusy;

    private async void RefreshConnections()
    {
        // Calls from the timer, from typing or from buttons are dropped while a snapshot is in
        // flight. A keystroke made during that time only takes effect at the next refresh.
        if (_connBusy) return;
        _connBusy = true;
        try
        {
            try
            {
                // The snapshot is taken on the thread pool. Filtering and collection updates
                // continue on the UI thread after the await.
                var all = await Task.Run(Connections.Snapshot);
                // The filter text and checkbox are read after the await, so they reflect any
                // typing done while the snapshot ran.
                string f = ConnFilter.Text.Trim();
                bool onlyEstablished = OnlyEstablished.IsChecked == true;
                // An empty filter keeps every row. Otherwise a row matches on a case-insensitive
                // substring of process, remote or local, or on an exact PID. For example, "443"
                // matches any address containing 443, but the PID test matches only PID 443.
                var rows = all.Where(r => (!onlyEstablished || r.State == "ESTABLISHED")
                                       && (f.Length == 0 || r.Process.Contains(f, StringComparison.OrdinalIgnoreCase)
                                                         || r.Remote.Contains(f, StringComparison.OrdinalIgnoreCase)
                                                         || r.Local.Contains(f, StringComparison.OrdinalIgnoreCase)
                                                         || r.Pid.ToString() == f)).ToList();
                _conns.Clear();
                foreach (var r in rows) _conns.Add(r);
                // Counts distinct PIDs among the filtered rows, which is the "processes" figure.
                ConnSummary.Text = $"{rows.Count} conexões · {rows.Select(r => r.Pid).Distinct().Count()} processos · atualizado às {DateTime.Now:HH:mm:ss}";
            }
            catch (Exception ex) { ConnSummary.Text = "Erro ao ler conexões: " + ex.Message; }
        }
        finally { _connBusy = false; }
    }

    private void ConnFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_ready) RefreshConnections();
    }

    private void ConnOption_Click(object sender, RoutedEventArgs e) => RefreshConnections();

    private void ConnRefresh_Click(object sender, RoutedEventArgs e) => RefreshConnections();

    // ---- velocidade ----

    private void UpdateSpeedServerText()
    {
        string s = App.Settings.SpeedServer;
        // An empty or whitespace setting means the built-in default server is used.
        SpeedServerText.Text = string.IsNullOrWhiteSpace(s)
            ? "Servidor: Cloudflare (o mais próximo). Dá para usar um servidor próprio em Ajustes."
            : "Servidor: " + s;
    }

    private CancellationTokenSource? _speedCts;

    private async void SpeedStart_Click(object sender, RoutedEventArgs e)
    {
        // The same button starts and cancels. A second click during a test only requests
        // cancellation, and the first call's finally block does the cleanup.
        if (_speedCts is not null) { _speedCts.Cancel(); return; }
        _speedCts = new CancellationTokenSource();
        SpeedBtn.Content = "CANCELAR";
        SpeedDownGauge.Reset();
        SpeedUpGauge.Reset();
        SpeedPing.Text = "—";
        SpeedProgress.Visibility = Visibility.Visible;
        SpeedProgress.Value = 0;
        // Start time used below for the time-based progress estimate.
        var started = DateTime.Now;

        var test = new SpeedTest(App.Settings.SpeedServer);
        // Progress may be raised off the UI thread, so each update is queued to the dispatcher.
        test.Progress += (phase, value) => Dispatcher.InvokeAsync(() =>
        {
            double elapsed = (DateTime.Now - started).TotalSeconds;
            // Progress is estimated by time against 22 s, not by phase. At 11 s the bar shows 50%,
            // and anything past 22 s stays at 100.
            SpeedProgress.Value = Math.Min(100, elapsed / 22.0 * 100);
            switch (phase)
            {
                case SpeedPhase.Ping:
                    SpeedStatus.Text = "Medindo latência…";
                    SpeedPing.Text = $"{value:0} ms";
                    break;
                case SpeedPhase.Download:
                    SpeedStatus.Text = "Medindo download…";
                    // Phase values are in Mbps, and the gauges take bytes per second. For example,
                    // 80 Mbps becomes 10,000,000.
                    SpeedDownGauge.Value = value * 1e6 / 8;
                    break;
                case SpeedPhase.Upload:
                    SpeedStatus.Text = "Medindo upload…";
                    SpeedUpGauge.Value = value * 1e6 / 8;
                    break;
            }
        });

        try
        {
            var result = await test.RunAsync(_speedCts.Token);
            SpeedDownGauge.Value = result.DownMbps * 1e6 / 8;
            SpeedUpGauge.Value = result.UpMbps * 1e6 / 8;
            SpeedPing.Text = $"{result.PingMs:0} / {result.JitterMs:0.0} ms";
            ShowLag(result);
            SpeedStatus.Text = $"Concluído às {result.Time:HH:mm} · {result.Server}";
            // The result is persisted to history, shown at the top of the grid, and then a central
            // report is scheduled.
            App.Speed.Add(result);
            _speeds.Insert(0, result);
            App.Instance.SendCentralSoon();
        }
        catch (OperationCanceledException) { SpeedStatus.Text = "Teste cancelado."; }
        catch (Exception ex) { SpeedStatus.Text = "Não foi possível concluir o teste: " + ex.Message; }
        finally
        {
            // The finally block runs after success, cancellation or error, so the token is always
            // disposed and the button is always reset to its start state.
            _speedCts.Dispose();
            _speedCts = null;
            SpeedBtn.Content = "INICIAR TESTE";
            SpeedProgress.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowLag(SpeedResult r)
    {
        LagGrade.Text = r.GradeText;
        // "A+" and "A" map to Ok, "B" to Info and "C" to Warn. A null grade gets the neutral
        // brush, and any other grade is drawn as Bad.
        LagGrade.Foreground = DiagBrushes.For(r.Grade switch
        {
            "A+" or "A" => Level.Ok,
            "B" => Level.Info,
            "C" => Level.Warn,
            null => null,
            _ => Level.Bad
        });
        // A null idle latency means loaded latency was not measured, so no bloat figures are
        // shown.
        LagDetail.Text = r.IdleMs is null
            ? "não medido"
            : $"repouso {r.IdleMs:0} ms · download +{r.BloatDownMs:0} ms · upload +{r.BloatUpMs:0} ms";
        LagMeaning.Text = SpeedResult.GradeMeaning(r.Grade);
    }

    // ---- diagnóstico ----

    private async void Diag_Click(object sender, RoutedEventArgs e)
    {
        // The same toggle as the speed test: a click during a run only cancels it, and the run's
        // own finally block restores the button.
        if (_diagCts is not null) { _diagCts.Cancel(); return; }
        await RunDiagnosticAsync();
    }

    /// <summary>Último diagnóstico concluído, para o botão "enviar para ALLATRO Solutions" da aba.</summary>
    internal string? LastDiagnosticText => _diag?.Verdict is { Length: > 0 } ? _diag.ToText() : null;

    /// <summary>Roda o diagnóstico completo (usado pelo botão da tela e pelo app mini).</summary>
    internal async Task RunDiagnosticAsync()
    {
        // Setting _diagCts first makes the next button click act as cancel.
        _diagCts = new CancellationTokenSource();
        bool withSpeed = DiagSpeedBox.IsChecked == true;
        // The new run replaces the previous one, along with its steps and findings, before any
        // step starts.
        _diag = new DiagnosticRun(withSpeed);
        DiagSteps.ItemsSource = _diag.Steps;
        DiagFindings.ItemsSource = null;
        DiagStatus.Text = "";
        DiagBtn.Content = "CANCELAR";
        DiagProgress.Visibility = Visibility.Visible;
        SetVerdict(null, "Testando…", "Acompanhe cada etapa abaixo.");

        // Progress is polled every 300 ms as the share of steps marked Done. For example, 3 of 12
        // steps gives 25%.
        var progress = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };
        progress.Tick += (_, _) =>
        {
            int done = _diag.Steps.Count(s => s.Done);
            DiagProgress.Value = 100.0 * done / _diag.Steps.Count;
        };
        progress.Start();

        try
        {
            await _diag.RunAsync(_diagCts.Token);
            SetVerdict(_diag.VerdictLevel, _diag.Verdict, _diag.VerdictDetail);
            // When a run finds nothing, a single Ok placeholder finding is shown instead of an
            // empty list.
            DiagFindings.ItemsSource = _diag.Findings.Count > 0
                ? _diag.Findings
                : new List<Finding> { new(Level.Ok, "Nada a corrigir", "Se algo específico estiver lento, rode o MTR até o site ou serviço em questão.") };
            // If the run included a speed test, that result goes to the top of the speed grid and
            // refreshes the lag card.
            if (_diag.Speed is { } sp) { _speeds.Insert(0, sp); ShowLag(sp); }
            App.Instance.SendCentralSoon();
        }
        catch (OperationCanceledException) { SetVerdict(null, "Diagnóstico cancelado", ""); }
        catch (Exception ex) { SetVerdict(Level.Warn, "Não foi possível concluir o diagnóstico", ex.Message); }
        finally
        {
            // The polling timer stops in every outcome. Hidden, unlike Collapsed, keeps the bar's
            // layout space so the panel does not jump.
            progress.Stop();
            DiagProgress.Visibility = Visibility.Hidden;
            _diagCts.Dispose();
            _diagCts = null;
            DiagBtn.Content = "DIAGNOSTICAR MINHA INTERNET";
        }
    }

    private void SetVerdict(Level? level, string title, string detail)
    {
        var brush = DiagBrushes.For(level);
        VerdictRing.Stroke = brush;
        VerdictGlyph.Foreground = brush;
        // Ok shows a check mark, Warn "!" and Bad a cross. Null or any other level shows an
        // ellipsis.
        VerdictGlyph.Text = level switch { Level.Ok => "✓", Level.Warn => "!", Level.Bad => "✕", _ => "…" };
        // The glow appears only when there is a level. The brush is cast to SolidColorBrush, so
        // the brushes returned for levels must be solid colors.
        VerdictRing.Effect = level is null ? null
            : new DropShadowEffect { Color = ((SolidColorBrush)brush).Color, BlurRadius = 18, ShadowDepth = 0, Opacity = .8 };
        VerdictTitle.Text = title;
        VerdictTitle.Foreground = level is null ? (Brush)FindResource("Text") : brush;
        VerdictDetail.Text = detail;
    }

    private void DiagCopy_Click(object sender, RoutedEventArgs e)
    {
        // Only a run that produced a non-empty Verdict can be copied, and the report text is built
        // again on each call.
        if (_diag?.Verdict is not { Length: > 0 }) return;
        Clipboard.SetText(_diag.ToText());
        DiagStatus.Text = "Relatório copiado. Cole no WhatsApp do suporte.";
    }

    private void DiagSave_Click(object sender, RoutedEventArgs e)
    {
        if (_diag?.Verdict is not { Length: > 0 }) return;
        var dlg = new SaveFileDialog { FileName = $"diagnostico-{DateTime.Now:yyyyMMdd-HHmm}.txt", Filter = "Texto (*.txt)|*.txt" };
        if (dlg.ShowDialog(this) == true)
            File.WriteAllText(dlg.FileName, _diag.ToText(), new UTF8Encoding(true));
    }

    private async void DiagSend_Click(object sender, RoutedEventArgs e)
    {
        if (_diag?.Verdict is not { Length: > 0 })
        {
            DiagStatus.Text = "Rode o diagnóstico primeiro.";
            return;
        }
        // The button is disabled while sending to prevent a second send. The returned string
        // becomes the status message.
        DiagSendBtn.IsEnabled = false;
        DiagStatus.Text = await App.Central.SendTextAsync("Diagnóstico: " + _diag.Verdict, _diag.ToText());
        DiagSendBtn.IsEnabled = true;
    }

    // ---- Wi-Fi ----

    private void WifiScan_Click(object sender, RoutedEventArgs e) => RefreshWifi(rescan: true);

    private async void RefreshWifi(bool rescan)
    {
        // While a 4-second rescan is running, the two-second timer ticks are dropped by this flag.
        if (_wifiBusy) return;
        _wifiBusy = true;
        if (rescan)
        {
            WifiStatus.Text = "Varrendo redes próximas (4 s)…";
            WifiScanBtn.IsEnabled = false;
        }
        try
        {
            // Rescan is true only for the button or for the first manual visit to the tab.
            var scan = await Wifi.ScanAsync(rescan);
            _wifi = scan;
            var cur = scan.Current;
            if (cur is null)
            {
                WifiSsid.Text = "—";
                // With no current connection, the scan error, or a no-Wi-Fi message, takes the
                // BSSID slot.
                WifiBssid.Text = scan.Error ?? "Sem conexão Wi-Fi";
                WifiSignal.Text = WifiBand.Text = WifiLink.Text = "—";
                WifiSignalLabel.Text = WifiStandard.Text = WifiSecurity.Text = "";
            }
            else
            {
                // A missing RSSI is treated as 0 dBm for both the label and the colour.
                int rssi = cur.Rssi ?? 0;
                var (level, label) = Wifi.SignalLabel(rssi);
                WifiSsid.Text = cur.Ssid.Length == 0 ? "(oculta)" : cur.Ssid;
                WifiBssid.Text = $"{cur.Bssid} · {cur.Adapter}";
                WifiSignal.Text = $"{rssi} dBm";
                WifiSignal.Foreground = DiagBrushes.For(level);
                WifiSignalLabel.Text = $"{label.ToUpperInvariant()} · QUALIDADE {cur.Quality}%";
                WifiBand.Text = $"{cur.Band} · {cur.Channel}";
                WifiStandard.Text = cur.Standard;
                // The link speed shown is the lower of the receive and transmit rates, and both
                // appear in the line below.
                WifiLink.Text = $"{Math.Min(cur.RxMbps, cur.TxMbps):0} Mbps";
                WifiSecurity.Text = $"↓ {cur.RxMbps:0} / ↑ {cur.TxMbps:0} Mbps · {cur.Security}";
            }
            WifiAdvice.ItemsSource = Wifi.Analyze(scan);
            WifiGrid.ItemsSource = scan.Networks;
            Chart24.SetData(scan.Networks);
            Chart5.SetData(scan.Networks);
            // A scan error replaces the network count in the status line and turns it to Warn.
            WifiStatus.Text = scan.Error ?? $"{scan.Networks.Count} redes · sinal atualizado a cada 2 s · atualizado às {DateTime.Now:HH:mm:ss}";
            WifiStatus.Foreground = DiagBrushes.For(scan.Error is null ? null : Level.Warn);
        }
        catch (Exception ex) { WifiStatus.Text = "Erro ao ler o Wi-Fi: " + ex.Message; }
        finally
        {
            // The scan button is re-enabled in every case, including timer refreshes that never
            // disabled it.
            _wifiBusy = false;
            WifiScanBtn.IsEnabled = true;
        }
    }

    // ---- estabilidade ----

    private void RefreshStability()
    {
        var m = App.Stability;
        var since = DateTime.Now.AddHours(-24);
        // The three arrays hold one label each for targets 0 to 2, in the same order as
        // StabilityMonitor.Names.
        TextBlock[] caps = { StabCap0, StabCap1, StabCap2 };
        TextBlock[] nows = { StabNow0, StabNow1, StabNow2 };
        TextBlock[] sums = { StabSum0, StabSum1, StabSum2 };
        for (int i = 0; i < 3; i++)
        {
            caps[i].Text = StabilityMonitor.Names[i].ToUpperInvariant() + " · " + m.TargetText(i);
            var last = m.LastRtt(i);
            // Shows a dash when the monitor is stopped and has no target. Otherwise, a missing
            // reply shows "SEM RESPOSTA" if a target exists and a dash if not. Any reply shows its
            // round-trip time in ms.
            nows[i].Text = !m.Running && !m.HasTarget(i) ? "—" : last is null ? (m.HasTarget(i) ? "SEM RESPOSTA" : "—") : $"{last} ms";
            // A reply is drawn with the Info brush, a missing reply from a configured target with
            // Bad, and anything else with the neutral brush.
            nows[i].Foreground = DiagBrushes.For(last is not null ? Level.Info : (m.HasTarget(i) ? Level.Bad : null));
            var s = m.Summary(i, since);
            // A summary with zero pings sent shows a placeholder instead of a 0% loss.
            sums[i].Text = s.Sent == 0 ? "sem dados ainda" : $"24 h: perda {s.LossPct:0.##}% · média {s.AvgMs:0} ms · pico {s.MaxMs} ms";
        }
        // Minute data covers 24 hours plus one minute back, up to now.
        StabStrip.SetData(m.Minutes(since.AddMinutes(-1)), DateTime.Now);
        var events = m.Events;
        StabGrid.ItemsSource = events;
        // Counts outages that started within the last 24 hours.
        int last24 = events.Count(e => e.Start >= since);
        StabInfo.Text = (App.Settings.StabilityEnabled ? "" : "⚠ Monitor desligado em Ajustes. ")
                      + $"{last24} queda(s) nas últimas 24 h. "
                      + "Se só a internet fica vermelha, o problema é fora de casa. Se o roteador também falha, é o Wi-Fi, o cabo ou o roteador. Se o provedor falha com o roteador ok, é o acesso do provedor.";
    }

    // ---- serviços VoIP ----

    private async void SvcTest_Click(object sender, RoutedEventArgs e) => await TestServicesAsync();

    internal async Task TestServicesAsync()
    {
        if (_svcBusy) return;
        _svcBusy = true;
        SvcBtn.IsEnabled = false;
        SvcStatus.Text = "Testando…";
        try
        {
            // All measurements share one 60-second deadline. The semaphore lets at most four run
            // at once.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            using var gate = new SemaphoreSlim(4);
            await Task.WhenAll(_services.Select(async r =>
            {
                // Waiting on the semaphore also observes the deadline, so queued services stop
                // too. The cancellation surfaces as an exception that the catch reports as an
                // interruption.
                await gate.WaitAsync(cts.Token);
                // Each service is measured with five samples, and the semaphore slot is released
                // even if the measurement throws.
                try { await ServiceLatency.MeasureAsync(r, 5, cts.Token); }
                finally { gate.Release(); }
            }));
            // Counts services at Warn or above, using the order of the Level values.
            int bad = _services.Count(s => s.Level >= Level.Warn);
            SvcStatus.Text = $"Concluído às {DateTime.Now:HH:mm:ss} · " + (bad == 0 ? "todos os serviços respondendo bem" : $"{bad} serviço(s) com atenção");
        }
        catch (Exception ex) { SvcStatus.Text = "Teste interrompido: " + ex.Message; }
        finally
        {
            _svcBusy = false;
            SvcBtn.IsEnabled = true;
        }
    }

    // ---- memória ----

    private async void RefreshMemory()
    {
        if (_memBusy) return;
        _memBusy = true;
        try
        {
            // The memory status is read on the UI thread. The top-programs list, which is heavier,
            // is built on the thread pool.
            var s = MemoryInfo.Status();
            var top = await Task.Run(() => MemoryInfo.TopPrograms(40));

            // Thresholds are 80 and 90. For example, a load of 85 is Warn and 92 is Bad.
            var loadLevel = s.LoadPct >= 90 ? Level.Bad : s.LoadPct >= 80 ? Level.Warn : Level.Ok;
            // A zero commit limit gives 0% instead of dividing by zero. For example, 12 GB used of
            // 16 GB is 75%, which is Ok.
            double commitPct = s.CommitLimit > 0 ? 100.0 * s.CommitUsed / s.CommitLimit : 0;
            var commitLevel = commitPct >= 90 ? Level.Bad : commitPct >= 80 ? Level.Warn : Level.Ok;

            MemLoad.Text = $"{s.LoadPct}%";
            // Ok levels are drawn with the Info brush instead of the Ok brush.
            MemLoad.Foreground = DiagBrushes.For(loadLevel == Level.Ok ? Level.Info : loadLevel);
            MemBar.Value = s.LoadPct;
            MemDetail.Text = $"{Format.Bytes(s.Used)} de {Format.Bytes(s.Total)} · livre {Format.Bytes(s.Available)}";

            MemCommit.Text = $"{commitPct:0}%";
            MemCommit.Foreground = DiagBrushes.For(commitLevel == Level.Ok ? Level.Info : commitLevel);
            CommitBar.Value = commitPct;
            MemCommitDetail.Text = Format.Bytes(s.CommitUsed) + " de " + Format.Bytes(s.CommitLimit);

            MemGrid.ItemsSource = top;

            // Skips the entry named "Memory Compression" when naming what to close. If nothing
            // else is listed, the name parts of the advice come out empty.
            var topReal = top.FirstOrDefault(p => p.Name != "Memory Compression");
            string? leak = MemoryInfo.KnownLeak(top);
            // Advice priority, first match wins: a known leak, then commit Bad, then load Bad,
            // then load Warn, then the all-clear.
            MemAdvice.Text = leak is not null ? "⚠ " + leak
                : commitLevel == Level.Bad ? $"⚠ A memória comprometida está quase no limite ({commitPct:0}%): o Windows usa o disco como memória e tudo fica lento. Liberar memória ajuda pouco nesse caso — feche programas ({topReal?.Name} é o que mais usa) ou instale mais RAM ({Format.Bytes(s.Total)} hoje)."
                : loadLevel == Level.Bad ? $"⚠ Memória quase cheia. Use 'Liberar memória' para aliviar agora; se voltar a encher, feche {topReal?.Name} ({topReal?.WorkingSetText})."
                : loadLevel == Level.Warn ? $"Memória um pouco cheia. O que mais usa: {topReal?.Name} ({topReal?.WorkingSetText})."
                : "✓ Memória com folga.";
            MemAdvice.Foreground = DiagBrushes.For(leak is not null || commitLevel == Level.Bad || loadLevel == Level.Bad ? Level.Warn : null);
        }
        catch { }
        finally { _memBusy = false; }
    }

    private async void MemFree_Click(object sender, RoutedEventArgs e)
    {
        MemFreeBtn.IsEnabled = false;
        MemStatusText.Text = "Liberando…";
        // The load percentage is read just before and just after freeing to show the before and
        // after change.
        int before = MemoryInfo.Status().LoadPct;
        var (count, freed) = await MemoryInfo.FreeAsync();
        int after = MemoryInfo.Status().LoadPct;
        MemStatusText.Text = $"Liberados {Format.Bytes(freed)} de {count} programas · em uso: {before}% → {after}%";
        MemFreeBtn.IsEnabled = true;
        // Refreshes the cards and list so they reflect the freed memory.
        RefreshMemory();
    }

    // ---- MTR ----

    private void MtrTarget_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter only starts a session. It never stops one, because it is ignored while _mtrCts is
        // set.
        if (e.Key == Key.Enter && _mtrCts is null) MtrStart_Click(sender, e);
    }

    private async void MtrStart_Click(object sender, RoutedEventArgs e)
    {
        if (_mtrCts is not null) { _mtrCts.Cancel(); return; }
        var target = MtrTarget.Text.Trim();
        if (target.Length == 0) return;
        // The target is saved before starting, so the same target appears in the box on the next
        // launch.
        App.Settings.LastMtrTarget = target;
        App.Settings.Save();

        // The interval comes from the selected item's Tag, and 1000 ms is used when it is missing.
        // The timeout is at least 1000 ms, so a 500 ms interval gets a 1000 ms timeout and a 2000
        // ms interval gets 2000.
        int interval = int.TryParse((MtrInterval.SelectedItem as ComboBoxItem)?.Tag as string, out var i) ? i : 1000;
        _mtr = new MtrSession(target) { IntervalMs = interval, TimeoutMs = Math.Max(1000, interval) };
        // The status line follows the session's StatusChanged texts while it runs.
        _mtr.StatusChanged += s => MtrStatus.Text = s;
        MtrGrid.ItemsSource = _mtr.Hops;
        _mtrCts = new CancellationTokenSource();
        MtrStartBtn.Content = "PARAR";
        MtrTarget.IsEnabled = false;
        // Cancellation from the button ends the run without a message. Other errors are shown in
        // the status line.
        try { await _mtr.RunAsync(_mtrCts.Token); }
        catch (OperationCanceledException) { }
        catch (Exception ex) { MtrStatus.Text = "Erro: " + ex.Message; }
        finally
        {
            _mtrCts.Dispose();
            _mtrCts = null;
            MtrStartBtn.Content = "INICIAR";
            MtrTarget.IsEnabled = true;
            // If at least one round ran, a final summary replaces the last status. Otherwise the
            // error or last status stays visible.
            if (_mtr.Rounds > 0)
                MtrStatus.Text = $"Parado · {_mtr.Target} ({_mtr.Address}) · {_mtr.Rounds} rodadas";
        }
    }

    private void MtrCopy_Click(object sender, RoutedEventArgs e)
    {
        if (_mtr is null || _mtr.Rounds == 0) return;
        Clipboard.SetText(_mtr.ToText());
        MtrStatus.Text = "Resultado copiado. Cole no WhatsApp ou e-mail para o suporte.";
    }

    private void MtrSave_Click(object sender, RoutedEventArgs e)
    {
        if (_mtr is null || _mtr.Rounds == 0) return;
        // Characters that are invalid in file names become underscores, so a target such as "a:b"
        // gives "mtr-a_b-…".
        string safe = new(_mtr.Target.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        var dlg = new SaveFileDialog { FileName = $"mtr-{safe}-{DateTime.Now:yyyyMMdd-HHmm}.txt", Filter = "Texto (*.txt)|*.txt" };
        if (dlg.ShowDialog(this) == true)
            File.WriteAllText(dlg.FileName, _mtr.ToText(), new UTF8Encoding(true));
    }

    private async void MtrSend_Click(object sender, RoutedEventArgs e)
    {
        // A stopped or never-run session with zero rounds is not sent.
        if (_mtr is null || _mtr.Rounds == 0)
        {
            MtrStatus.Text = "Rode o MTR por pelo menos alguns segundos antes de enviar.";
            return;
        }
        MtrSendBtn.IsEnabled = false;
        // The send button is disabled during the call, and the returned text becomes the MTR
        // status.
        MtrStatus.Text = await App.Central.SendMtrAsync(_mtr);
        MtrSendBtn.IsEnabled = true;
    }

    // ---- rotas ----

    private void RouteNew_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Enter) RouteAdd_Click(sender, e); }

    private void RouteAdd_Click(object sender, RoutedEventArgs e)
    {
        string name = RouteNew.Text.Trim();
        if (name.Length == 0) return;
        // Settings are rewritten only when AddTarget reports success. The saved list mirrors every
        // current target name, not just the new one.
        if (App.Routes.AddTarget(name))
        {
            App.Settings.RouteTargets = App.Routes.Targets.Select(t => t.Name).ToList();
            App.Settings.Save();
        }
        // The input box is cleared whether or not the target was added.
        RouteNew.Clear();
    }

    private void RouteRemove_Click(object sender, RoutedEventArgs e)
    {
        if (RouteGrid.SelectedItem is not RouteTarget t) return;
        // The settings list is rebuilt from the remaining targets and saved right away.
        App.Routes.RemoveTarget(t);
        App.Settings.RouteTargets = App.Routes.Targets.Select(x => x.Name).ToList();
        App.Settings.Save();
    }

    private void RouteCheck_Click(object sender, RoutedEventArgs e) => App.Routes.CheckNow();

    private void RouteLog_Click(object sender, RoutedEventArgs e)
    {
        // The log opens with the shell's default handler, and only if the file already exists.
        if (File.Exists(RouteWatcher.LogPath))
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(RouteWatcher.LogPath) { UseShellExecute = true });
    }

    /// <summary>Duplo clique num destino da rotas: roda o MTR para ele (a ação óbvia da aba).</summary>
    private void RouteGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RouteGrid.SelectedItem is not RouteTarget t) return;
        // Any running MTR is cancelled first, so the new target replaces it.
        if (_mtrCts is not null) _mtrCts.Cancel();
        MtrTarget.Text = t.Name;
        Tabs.SelectedIndex = TabMtr;
        // Starting is queued at Background priority, below normal dispatcher work, so pending work
        // such as the cancelled run's cleanup, which clears _mtrCts, can run first. MtrStart_Click
        // starts a session only when _mtrCts is null.
        Dispatcher.InvokeAsync(() => MtrStart_Click(this, new RoutedEventArgs()), DispatcherPriority.Background);
    }

    // ---- ajustes ----

    private void LoadSettingsUi()
    {
        var s = App.Settings;
        // Numbers are written in the current culture so they parse back the same way in
        // SaveSettings_Click.
        QuotaBox.Text = s.MonthlyQuotaGb.ToString(System.Globalization.CultureInfo.CurrentCulture);
        AlertBox.Text = s.AlertPercent.ToString();
        CycleDayBox.Text = s.CycleStartDay.ToString();
        PrivateLanBox.IsChecked = s.PrivateAsLan;
        PlanDownBox.Text = s.PlanDownMbps.ToString(System.Globalization.CultureInfo.CurrentCulture);
        PlanUpBox.Text = s.PlanUpMbps.ToString(System.Globalization.CultureInfo.CurrentCulture);
        StabilityBox.IsChecked = s.StabilityEnabled;
        SpeedServerBox.Text = s.SpeedServer ?? "";
        RouteIntervalBox.Text = s.RouteIntervalSec.ToString();
        RouteAlertsBox.IsChecked = s.RouteAlerts;
        CentralUrlBox.Text = s.CentralUrl ?? "";
        CentralTokenBox.Password = s.CentralToken ?? "";
        CustomerCodeBox.Text = s.CustomerCode ?? "";
        DeviceNameBox.Text = s.DeviceName;
        CentralAppsBox.IsChecked = s.CentralSendApps;
        TrayBox.IsChecked = s.MinimizeToTray;
        StartupBox.IsChecked = s.StartWithWindows;
        DataDirText.Text = AppSettings.DataDir;
        // Shows the version to three parts and the first eight characters of the device id.
        AboutText.Text = "ALLATRO Tester " + typeof(App).Assembly.GetName().Version?.ToString(3)
                       + " · ALLATRO Solutions · ID deste computador: " + s.DeviceId[..8];
    }

    private void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        var s = App.Settings;
        // Every field is validated before any setting is assigned, so a rejected save leaves all
        // settings unchanged. Only the first failing field's message is shown.
        if (!double.TryParse(QuotaBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double gb) || gb < 0)
        {
            SaveStatus.Text = "Franquia inválida.";
            return;
        }
        // Valid values run from 1 to 100, so 0 and 101 are both rejected.
        if (!int.TryParse(AlertBox.Text, out int pct) || pct is < 1 or > 100)
        {
            SaveStatus.Text = "Percentual de aviso deve ser de 1 a 100.";
            return;
        }
        if (!int.TryParse(CycleDayBox.Text, out int day) || day is < 1 or > 31)
        {
            SaveStatus.Text = "Dia do ciclo deve ser de 1 a 31.";
            return;
        }
        // Accepts any whole number of at least 10 seconds, the same minimum the routes tab
        // displays.
        if (!int.TryParse(RouteIntervalBox.Text, out int rsec) || rsec < 10)
        {
            SaveStatus.Text = "Intervalo de rotas deve ser de pelo menos 10 s.";
            return;
        }
        // Both plan values must parse and be non-negative. A value of 0 means not informed.
        if (!double.TryParse(PlanDownBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double pd) || pd < 0 ||
            !double.TryParse(PlanUpBox.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out double pu) || pu < 0)
        {
            SaveStatus.Text = "Plano contratado inválido (use números em Mbps, 0 = não informado).";
            return;
        }
        // ValidUrl returns null for an empty box, meaning not set, and writes its own error
        // message when the address is rejected.
        string? speedServer = ValidUrl(SpeedServerBox.Text, "servidor de velocidade", out bool ok1);
        if (!ok1) return;
        string? central = ValidUrl(CentralUrlBox.Text, "painel central", out bool ok2);
        if (!ok2) return;

        s.MonthlyQuotaGb = gb;
        s.AlertPercent = pct;
        s.CycleStartDay = day;
        s.PrivateAsLan = PrivateLanBox.IsChecked == true;
        s.PlanDownMbps = pd;
        s.PlanUpMbps = pu;
        s.StabilityEnabled = StabilityBox.IsChecked == true;
        // Stability monitoring is switched on or off immediately, not only at the next launch.
        App.Instance.SetStability(s.StabilityEnabled);
        s.SpeedServer = speedServer;
        s.RouteIntervalSec = rsec;
        s.RouteAlerts = RouteAlertsBox.IsChecked == true;
        s.CentralUrl = central;
        // Blank token and customer code are stored as null rather than as empty strings.
        s.CentralToken = CentralTokenBox.Password.Trim() is { Length: > 0 } tk ? tk : null;
        s.CustomerCode = CustomerCodeBox.Text.Trim() is { Length: > 0 } cc ? cc : null;
        // A blank device name falls back to the machine name.
        s.DeviceName = DeviceNameBox.Text.Trim() is { Length: > 0 } dn ? dn : Environment.MachineName;
        s.CentralSendApps = CentralAppsBox.IsChecked == true;
        s.MinimizeToTray = TrayBox.IsChecked == true;
        s.StartWithWindows = StartupBox.IsChecked == true;
        // Startup registration is applied before the settings file is written.
        s.ApplyStartup();
        s.Save();

        // Running components receive the new values directly, without needing a restart.
        App.Monitor.PrivateAsLan = s.PrivateAsLan;
        App.Routes.IntervalSec = rsec;
        App.Instance.CheckQuota();
        App.Instance.SendCentralSoon();
        UpdateSpeedServerText();
        SaveStatus.Text = $"  Salvo às {DateTime.Now:HH:mm:ss}.";
    }

    private async void CentralSend_Click(object sender, RoutedEventArgs e)
    {
        SaveSettings_Click(sender, e); // salva o que está na tela antes de enviar
        CentralStatus.Text = "  Enviando…";
        // The result arrives later through StatusChanged, which updates CentralStatus via
        // OnCentralStatus.
        await App.Central.SendReportAsync();
    }

    /// <summary>
    /// StatusChanged may be raised off the UI thread, so the text update is queued to the
    /// dispatcher.
    /// </summary>
    private void OnCentralStatus() => Dispatcher.InvokeAsync(() => CentralStatus.Text = "  " + App.Central.Status);

    private void OpenData_Click(object sender, RoutedEventArgs e)
        => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(AppSettings.DataDir) { UseShellExecute = true });

    private string? ValidUrl(string text, string what, out bool ok)
    {
        ok = true;
        text = text.Trim();
        if (text.Length == 0) return null;
        if (Uri.TryCreate(text, UriKind.Absolute, out var u) && (u.Scheme == "https" || u.Scheme == "http")) return text;
        SaveStatus.Text = $"Endereço inválido em {what} (use http:// ou https://).";
        ok = false;
        return null;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // With minimize-to-tray enabled and the app not exiting, closing only hides the window,
        // and OnClosed never runs.
        if (!App.IsExiting && App.Settings.MinimizeToTray)
        {
            e.Cancel = true;
            Hide();
            App.Instance.HintTray();
            return;
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Unsubscribes from App-level events so that the closed window no longer receives samples
        // or status updates. It also stops both timers and cancels any running MTR or speed test.
        App.Monitor.Sampled -= OnSample;
        App.Central.StatusChanged -= OnCentralStatus;
        _uiTimer.Stop();
        _clockTimer.Stop();
        _mtrCts?.Cancel();
        _speedCts?.Cancel();
        base.OnClosed(e);
        if (!App.IsExiting) App.Instance.ExitApp(); // a janela principal fechou → encerra o app
    }
}

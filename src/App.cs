using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ValroRio.Core;

namespace ValroRio;

/// <summary>App em segundo plano: janela principal opcional + ícone na bandeja + mini-medidor.</summary>
public partial class App : System.Windows.Application
{
    public static App Instance => (App)System.Windows.Application.Current;
    public static AppSettings Settings { get; private set; } = new AppSettings();
    public static BandwidthMonitor Monitor { get; } = new BandwidthMonitor();
    public static UsageStore Usage { get; } = new UsageStore();
    public static RouteWatcher Routes { get; } = new RouteWatcher();
    public static NetServiceClient NetService { get; } = new NetServiceClient();
    public static AppUsageStore AppUsage { get; } = new AppUsageStore();
    public static SpeedHistory Speed { get; } = new SpeedHistory();
    public static CentralClient Central { get; } = new CentralClient();
    public static StabilityMonitor Stability { get; } = new StabilityMonitor();
    readonly CancellationTokenSource _cts = new();

    // Problemas no provedor: mede picos de ping/queda mesmo com a janela fechada
    CancellationTokenSource? _stabilityCts;
    public static System.Windows.Media.ImageSource? WindowIcon { get; private set; }
    public static bool IsExiting { get; private set; }

    Mutex? _mutex;
    NotifyIcon? _tray;
    MainWindow? _main;
    MiniWindow? _mini;
    DispatcherTimer? _saveTimer;
    bool _trayHintShown;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Logs every unhandled UI exception to erros.log and keeps the app alive; a failed write
        // is swallowed so logging never throws from inside the handler.
        DispatcherUnhandledException += (_, ex) =>
        {
            try
            {
                System.IO.File.AppendAllText(
                    System.IO.Path.Combine(AppSettings.DataDir, "erros.log"),
                    $"{DateTime.Now:dd/MM/yyyy HH:mm:ss} {ex.Exception}{Environment.NewLine}{Environment.NewLine}");
            }
            catch { }
            // em screenshots headless re-lança para fechar o app e parar de processar a fila
            ex.Handled = ScreenshotDir == null;
        };

        // modo headless: gera screenshots das janelas.
        if (ScreenshotDir != null) { _ = TakeScreenshotsAsync(ScreenshotDir); return; }

        // --tray marks a launch at Windows logon, which shows no main window and no already-open
        // message.
        bool autoStart = e.Args.Contains("--tray");

        Settings = AppSettings.Load();
        // iniciado com o Windows, mas o "iniciar com o Windows" está desligado: encerra.
        if (autoStart && !Settings.StartWithWindows) { IsExiting = true; Shutdown(); return; }

        // The mutex is owned at creation, and the Local\ prefix scopes it to the logon session, so
        // one copy runs per user session.
        _mutex = new Mutex(true, @"Local\ValroRio.SingleInstance", out bool created);
        if (!created)
        {
            // já aberto: avisa e encerra
            if (!autoStart) System.Windows.MessageBox.Show("O ValroRio já está aberto. Procure o ícone perto do relógio.", "ValroRio");
            // Cleared so OnExit neither saves usage nor releases a mutex this process never owned.
            _mutex = null;
            IsExiting = true; Shutdown();
            return;
        }

        System.Threading.ThreadPool.SetMinThreads(128, 128);
        // garante que os continuations após await voltem à thread da UI
        System.Threading.SynchronizationContext.SetSynchronizationContext(
            new DispatcherSynchronizationContext(Dispatcher));

        if (Settings.IsNew) Settings.Save();     // grava as configurações padrão já na primeira execução
        Settings.ApplyStartup();                 // re-aponta o registro para esta cópia do exe
        Usage.Load();
        AppUsage.Load();
        Speed.Load();
        NetService.Start();
        Monitor.Service = NetService;
        Monitor.PrivateAsLan = Settings.PrivateAsLan;
        Monitor.AdapterId = Settings.AdapterId;
        Monitor.Sampled += s =>
        {
            Usage.Add(s.Time, s.DownBytes, s.UpBytes, s.LanDownBytes, s.LanUpBytes);
            AppUsage.Feed(s.Snapshot, s.Time, Settings.PrivateAsLan);
        };
        // The tray text goes through the dispatcher because the icon belongs to the UI thread,
        // while the stores above are fed in place.
        Monitor.Sampled += s => Dispatcher.InvokeAsync(() => UpdateTrayText(s));
        Monitor.Start();

        // salva rápido se o sistema estiver encerrando
        SessionEnding += (_, _) => { Usage.Save(); AppUsage.Save(); };

        // Janela oculta que encerra o app de verdade ao receber WM_CLOSE.
        CreateCloseHook();

        Routes.IntervalSec = Settings.RouteIntervalSec;
        Routes.SetTargets(Settings.RouteTargets);
        Routes.Alert += ev =>
        {
            if (Settings.RouteAlerts) Balloon(ev.Kind + ": " + ev.Target, ev.Detail);
            SendCentralSoon();
        };
        Routes.RunAsync(_cts.Token);

        // carrega os incidentes registrados antes de iniciar a monitoria
        Stability.Load();
        Stability.Outage += ev => Dispatcher.InvokeAsync(() =>
        {
            if (Settings.RouteAlerts) Balloon("Queda de internet (" + ev.DurationText + ")", "Onde: " + ev.Where);
            SendCentralSoon();
        });

        SetStability(Settings.StabilityEnabled);

        // Saving every minute limits what a crash loses to about a minute of usage. The quota
        // check runs on the same tick.
        _saveTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _saveTimer.Tick += (_, _) => { Usage.Save(); AppUsage.Save(); Stability.Save(); CheckQuota(); };
        _saveTimer.Start();

        // envia o relatório para a central: após 30 s, e depois a cada 5 min
        _centralTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _centralTimer.Tick += async (_, _) =>
        {
            // Set before the send, so both the first 30 s delay and any 5 s burst from
            // SendCentralSoon fall back to 5 min.
            _centralTimer.Interval = TimeSpan.FromMinutes(5);
            await Central.SendReportAsync();
        };
        _centralTimer.Start();

        CreateTray();
        if (Settings.ShowMini) ShowMini();
        if (!autoStart) ShowMain();
    }

    /// <summary>Ativa/desliga o monitor de qualidade de conexão (mede queda/latência mesmo fechado).</summary>
    public void SetStability(bool on)
    {
        if (on && _stabilityCts == null)
        {
            // Linked to _cts so ExitApp also stops the loop. Repeated calls with the same value do
            // nothing.
            _stabilityCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            var token = _stabilityCts.Token;
            _ = Task.Run(() => Stability.RunAsync(token));
        }
        else if (!on && _stabilityCts != null)
        {
            _stabilityCts.Cancel();
            _stabilityCts = null;
        }
    }

    DispatcherTimer? _centralTimer;

    /// <summary>Agenda um envio rápido à central (evento de conexão), sem flood.</summary>
    public void SendCentralSoon()
    {
        if (!Settings.CentralConfigured || _centralTimer == null) return;
        // Restarting the countdown merges a burst of alerts into one send, 5 s after the last one.
        _centralTimer.Stop();
        _centralTimer.Interval = TimeSpan.FromSeconds(5);
        _centralTimer.Start();
    }

    HwndSource? _closeHook;

    /// <summary>Cria uma janela oculta que recebe WM_CLOSE e encerra o app.</summary>
    void CreateCloseHook()
    {
        // Zero size and no visible style keep the window unseen. Its title lets another process
        // find it and post WM_CLOSE.
        var p = new HwndSourceParameters("ValroRio") { Width = 0, Height = 0, WindowStyle = 0 };
        _closeHook = new HwndSource(p);
        _closeHook.AddHook(CloseHookProc);
    }
}

/*
 * Builds the tray icon and menu, keeps the tray tooltip showing live down/up rates, opens the main
 * and mini windows, raises quota balloons and shuts the app down. These methods share App's
 * fields; while _tray is null, Balloon shows nothing and UpdateTrayText returns early. ExitApp
 * sets IsExiting before anything else, so any later call returns at once. It then stops background
 * work, saves every store and settings, and removes the tray before Shutdown. OnExit saves usage
 * again and releases the single-instance mutex only when this process holds it.
 */
using System.Windows;
using System.Windows.Forms;
using System.Windows.Media.Imaging;
using ValroRio.Core;

namespace ValroRio;

/// <summary>
/// Bandeja, janelas (principal/mini), alertas, franquia e encerramento.
/// Parte de <see cref="App"/>: estado compartilhado (bandeja, timers, janelas) —
/// o sufixo descreve a área de responsabilidade, não uma classe separada.
/// </summary>
public partial class App
{
    #region Bandeja e janelas

    void CreateTray()
    {
        var uri = new Uri("pack://application:,,,/Assets/valrorio.ico");
        WindowIcon = BitmapFrame.Create(uri);
        System.Drawing.Icon icon;
        // NotifyIcon needs a System.Drawing.Icon, not the WPF image, so the same .ico is loaded
        // again at small-icon size; if that fails, the generic application icon is used.
        try { using var s = GetResourceStream(uri)!.Stream; icon = new System.Drawing.Icon(s, SystemInformation.SmallIconSize); }
        catch { icon = System.Drawing.SystemIcons.Application; }

        var menu = new ContextMenuStrip();
        menu.Items.Add("Abrir ValroRio", null, (_, _) => ShowMain());
        menu.Items.Add("Mini medidor", null, (_, _) => ToggleMini());
        menu.Items.Add("Liberar memória", null, async (_, _) =>
        {
            int before = MemoryInfo.Status().LoadPct;
            var (n, freed) = await MemoryInfo.FreeAsync();
            Balloon("Memória liberada", $"{Format.Bytes(freed)} de {n} programas · em uso: {before}% → {MemoryInfo.Status().LoadPct}%");
        });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Sair", null, (_, _) => ExitApp());

        _tray = new NotifyIcon { Icon = icon, Text = "ValroRio", Visible = true, ContextMenuStrip = menu };
        _tray.DoubleClick += (_, _) => ShowMain();
    }

    void UpdateTrayText(BandwidthSample s)
    {
        if (_tray == null) return;
        string t = "ValroRio\n↓ " + Format.Bits(s.DownBps) + "\n↑ " + Format.Bits(s.UpBps);
        // The tooltip is cut to 127 characters so NotifyIcon.Text never goes over its length
        // limit.
        _tray.Text = t.Length > 127 ? t[..127] : t;
    }

    /// <summary>
    /// ShowBalloonTip rejects empty text, so an empty body becomes a single space.
    /// </summary>
    public void Balloon(string title, string text)
        => _tray?.ShowBalloonTip(6000, title, string.IsNullOrEmpty(text) ? " " : text, ToolTipIcon.Info);

    /// <summary>Avisa uma única vez que o app continua na bandeja.</summary>
    public void HintTray()
    {
        if (_trayHintShown) return;
        _trayHintShown = true;
        Balloon("ValroRio continua rodando", "O monitoramento segue ativo. Clique duas vezes no ícone para abrir.");
    }

    public void ShowMain()
    {
        _main ??= new MainWindow();
        _main.Show();
        if (_main.WindowState == WindowState.Minimized) _main.WindowState = WindowState.Normal;
        _main.Activate();
    }

    void ShowMini()
    {
        _mini = new MiniWindow();
        // Clearing the field on close lets ToggleMini create a fresh window next time.
        _mini.Closed += (_, _) => _mini = null;
        _mini.Show();
    }

    public void ToggleMini()
    {
        if (_mini != null) { _mini.Close(); Settings.ShowMini = false; }
        else { ShowMini(); Settings.ShowMini = true; }
        Settings.Save();
    }

    #endregion

    #region Alertas e encerramento

    /// <summary>Alerta único por ciclo ao atingir % da franquia configurada.</summary>
    public void CheckQuota()
    {
        if (Settings.MonthlyQuotaGb <= 0) return;
        var start = UsageStore.CycleStart(DateTime.Now, Settings.CycleStartDay);
        long used = Usage.Total(start, DateTime.Now.AddHours(1)).Total;
        // The quota is in GiB. For example, 100 GB gives 107,374,182,400 bytes, so 80 GiB used
        // gives pct = 80.
        double quota = Settings.MonthlyQuotaGb * 1024 * 1024 * 1024;
        double pct = used / quota * 100;
        // Distinct drops a second 100 when AlertPercent is 100. Order raises lower levels first:
        // with AlertPercent 80 and pct 105, both alerts fire in one call if neither was sent.
        foreach (int level in new[] { Settings.AlertPercent, 100 }.Distinct().Order())
        {
            if (pct < level) continue;
            // The key pairs the cycle start with the level, so each level alerts once per cycle.
            string key = $"{start:yyyy-MM-dd}:{level}";
            if (Settings.QuotaAlertsSent.Contains(key)) continue;
            Settings.QuotaAlertsSent.Add(key);
            // Only the 24 newest keys are kept, so the saved list stays bounded.
            Settings.QuotaAlertsSent = Settings.QuotaAlertsSent.TakeLast(24).ToList();
            Settings.Save();
            Balloon(level >= 100 ? "Franquia atingida" : $"Franquia em {level}%",
                $"Consumo do ciclo: {Format.Bytes(used)} de {Settings.MonthlyQuotaGb:0.#} GB.");
        }
    }

    public void ExitApp()
    {
        if (IsExiting) return;
        IsExiting = true;
        // Cancelling _cts also cancels the linked stability token.
        _cts.Cancel();
        Monitor.Dispose();
        NetService.Dispose();
        Usage.Save();
        AppUsage.Save();
        Stability.Save();
        Settings.Save();
        _closeHook?.Dispose();
        if (_tray != null) { _tray.Visible = false; _tray.Dispose(); _tray = null; }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        if (_mutex != null)
        {
            Usage.Save();
            AppUsage.Save();
            // ReleaseMutex can throw when the current thread does not own the mutex; that error is
            // ignored so exit continues.
            try { _mutex.ReleaseMutex(); } catch { }
            _mutex.Dispose();
        }
        base.OnExit(e);
    }
    #endregion
}

/*
 * Small always-visible window that shows the download and upload rates pushed by App.Monitor's
 * Sampled event and can be dragged anywhere, with its position stored in App.Settings. The
 * constructor restores the saved position and subscribes, and OnClosed unsubscribes so the monitor
 * stops calling into a closed window.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ValroRio.Core;

namespace ValroRio {
/// <summary>Ponto fixo na tela: fica sempre à vista, fecha num clique.</summary>
public partial class MiniWindow : Window {
    public MiniWindow() {
        InitializeComponent();
        // posição lembrada; se sumiu da tela (monitor removido), volta ao canto
        var area = SystemParameters.WorkArea;
        // With no saved value, the window sits 16 px in from the bottom-right corner of the work
        // area.
        Left = App.Settings.MiniLeft ?? area.Right - Width - 16;
        Top = App.Settings.MiniTop ?? area.Bottom - Height - 16;
        // A saved Left is kept only while it lies between the work area's left edge and 40 px
        // short of its right edge; Top gets the same test with 20 px.
        if (Left < area.Left || Left > area.Right - 40) {
            Left = area.Right - Width - 16;
        }
        if (Top < area.Top || Top > area.Bottom - 20) {
            Top = area.Bottom - Height - 16;
        }
        App.Monitor.Sampled += OnSample;
    }

    private void OnSample(BandwidthSample s) {
        // Sampled may fire off the UI thread, so the update is queued on this window's dispatcher.
        Dispatcher.InvokeAsync(() => Feed(s));
    }

    internal void Feed(BandwidthSample s) {
        DownGauge.Value = s.DownBps;
        UpGauge.Value = s.UpBps;
        StatusDot.Fill = (Brush)FindResource(s.Split ? "Ok" : "Accent2");
        StatusDot.ToolTip = s.Split
            ? "Separando internet de rede local"
            : "Serviço desligado: rede local conta como internet";
        ToolTip = $"Download {Format.Bits(s.DownBps)} · Upload {Format.Bits(s.UpBps)}";
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
        if (e.ButtonState == MouseButtonState.Pressed) {
            // DragMove returns only after the button is released, so the stored coordinates are
            // the final drop position.
            DragMove();
            App.Settings.MiniLeft = Left; // lembra onde você largou
            App.Settings.MiniTop = Top;
            App.Settings.Save();
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e) => App.Instance.ShowMain();

    private void Close_Click(object sender, RoutedEventArgs e) => App.Instance.ToggleMini();

    protected override void OnClosed(EventArgs e) {
        App.Monitor.Sampled -= OnSample;
        base.OnClosed(e);
    }
}
}

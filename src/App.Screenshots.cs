using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValroRio.Core;

namespace ValroRio;

/// <summary>Modo de screenshots (headless).</summary>
public partial class App
{
    /// <summary>Diretório de screenshots (modo headless).</summary>
    public static string? ScreenshotDir { get; set; }

    /// <summary>Ativa o diagnóstico durante a geração dos screenshots.</summary>
    public static bool ScreenshotDiagnose { get; set; }

    /// <summary>
    /// Abre a janela principal com os dados de demonstração, grava cada aba e o mini-medidor como
    /// PNG em <paramref name="dir"/> e encerra. Configurações e histórico do usuário não foram
    /// carregados neste modo, e nada é salvo por cima deles.
    /// </summary>
    async Task TakeScreenshotsAsync(string dir)
    {
        int code = 1;
        try
        {
            Directory.CreateDirectory(dir);
            var main = new MainWindow();
            main.Show();
            main.DemoFill();
            if (ScreenshotDiagnose) await main.RunDiagnosticAsync();
            for (int i = 0; i < main.Tabs.Items.Count; i++)
            {
                main.Tabs.SelectedIndex = i;
                await Task.Delay(1000);   // deixa a aba carregar os dados e desenhar
                var header = (string)((TabItem)main.Tabs.Items[i]).Header;
                SavePng(main, Path.Combine(dir, $"{i:00}-{header}.png"));
            }
            var mini = new MiniWindow();
            mini.Show();
            mini.Feed(new BandwidthSample(DateTime.Now, 9.8e6, 1.4e6, 0, 0, 0, 0, 0, 0, true, null!));
            await Task.Delay(1000);
            SavePng(mini, Path.Combine(dir, "mini.png"));
            code = 0;
        }
        finally
        {
            // IsExiting impede que o fechamento das janelas chame ExitApp, que salvaria tudo.
            IsExiting = true;
            Shutdown(code);
        }
    }

    static void SavePng(Window w, string path)
    {
        var root = (FrameworkElement)w.Content;
        root.UpdateLayout();
        var bmp = new RenderTargetBitmap((int)root.ActualWidth, (int)root.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(root);
        var png = new PngBitmapEncoder();
        png.Frames.Add(BitmapFrame.Create(bmp));
        using var f = File.Create(path);
        png.Save(f);
    }
}

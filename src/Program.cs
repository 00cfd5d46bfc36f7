/*
 * Picks the process role from the command line: Windows service host, a timed collector run that
 * logs snapshots to a file, or the WPF app, optionally with a screenshot directory.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using ValroRio.Core;
using ValroRio.Service;

namespace ValroRio {
public static class Program {
    [STAThread]
    public static int Main(string[] args) {
        if (Array.Exists(args, a => a == "--service")) {
            System.ServiceProcess.ServiceBase.Run(new NetService());
            return 0;
        }

        if (Array.Exists(args, a => a == "--collector")) {
            return CollectorMode(args); // caminho de teste e de diagnóstico
        }

        var i = Array.IndexOf(args, "--screenshot");
        // The screenshot flag only counts when a directory follows it, and --diagnose is read only
        // in that case.
        if (i >= 0 && i + 1 < args.Length) {
            App.ScreenshotDir = args[i + 1];
            App.ScreenshotDiagnose = Array.Exists(args, a => a == "--diagnose");
        }

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }

    /// <summary>Roda o coletor sem instalar o serviço e grava a foto a cada segundo num log.</summary>
    private static int CollectorMode(string[] args) {
        var i = Array.IndexOf(args, "--collector");
        // The duration is the number after --collector, or 60 if it is missing or not an integer;
        // for example, --collector 10 writes ten snapshot lines.
        var seg = i + 1 < args.Length && int.TryParse(args[i + 1], out var n) ? n : 60;
        var log = Path.Combine(AppSettings.DataDir, "collector.log");
        try {
            using var c = new NetCollector();
            c.Start();
            using var p = new StatsPipeServer(c);
            p.Start();
            // WriteAllText starts a fresh log on each run; later lines and any error are appended
            // to it.
            File.WriteAllText(log, $"Coletor iniciado {DateTime.Now:HH:mm:ss}{Environment.NewLine}");
            for (int k = 0; k < seg; k++) {
                Thread.Sleep(1000);
                File.AppendAllText(log, $"{DateTime.Now:HH:mm:ss} {JsonSerializer.Serialize(c.Snapshot())}{Environment.NewLine}");
            }
            return 0;
        }
        catch (Exception ex) {
            File.AppendAllText(log, $"ERRO: {ex}{Environment.NewLine}");
            return 1;
        }
    }
}
}

/*
 * Tracks each diagnostic step's progress and maps result levels to theme brushes. A DiagStep goes
 * from waiting through Start to Finish, and each change raises one notification for the whole
 * object. DiagStep and Finding both get their colours from DiagBrushes, which looks up application
 * resources by key.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using ValroRio.Core;

namespace ValroRio;

/// <summary>Uma etapa da bateria de diagnóstico.</summary>
public sealed class DiagStep : INotifyPropertyChanged
{
    public DiagStep(string name) { Name = name; Detail = "Aguardando"; Level = Level.Info; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Name { get; }
    public string Detail { get; private set; }
    public bool Running { get; private set; }
    public bool Done { get; private set; }
    public Level Level { get; private set; }

    /// <summary>
    /// A running step shows the spinner glyph. A step that has not run yet shows the empty circle,
    /// whatever its Level.
    /// </summary>
    public string Glyph => Running ? "◌" : !Done ? "○" : Level switch
    {
        Level.Ok => "✓",
        Level.Warn => "!",
        Level.Bad => "✕",
        _ => "•",
    };

    /// <summary>
    /// A step that has not started passes null, which falls through to "TextDim". A running step
    /// uses the Info accent.
    /// </summary>
    public Brush Brush => DiagBrushes.For(Running ? Level.Info : Done ? Level : (Level?)null);

    public void Start(string detail = "Testando…")
    {
        Running = true;
        Detail = detail;
        Notify();
    }

    public void Finish(Level level, string detail)
    {
        Running = false;
        Done = true;
        Level = level;
        Detail = detail;
        Notify();
    }

    /// <summary>
    /// An empty property name tells bindings that every property changed. This refreshes Glyph and
    /// Brush, which raise no notifications of their own.
    /// </summary>
    private void Notify() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}

/// <summary>Um achado do diagnóstico, com nível, título e detalhe.</summary>
public sealed record Finding(Level Level, string Title, string Detail)
{
    public Brush Brush => DiagBrushes.For(Level);
}

internal static class DiagBrushes
{
    public static Brush For(Level? level) => (Brush)Application.Current.FindResource(level switch
    {
        Level.Ok => "Ok",
        Level.Warn => "Accent2",
        Level.Bad => "Danger",
        Level.Info => "Accent",
        _ => "TextDim",
    });
}

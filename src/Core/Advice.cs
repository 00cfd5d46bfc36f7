namespace ValroRio.Core;

public sealed record Advice(Level Level, string Title, string Detail)
{
    /// <summary>UI supplies a Level→Brush delegate so the core stays UI-framework-free.</summary>
    public static Func<Level, object>? BrushFor { get; set; }
    /// <summary>
    /// Null when no delegate has been registered.
    /// </summary>
    public object? Brush => BrushFor?.Invoke(Level);
}

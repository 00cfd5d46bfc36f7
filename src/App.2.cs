namespace ValroRio;

/// <summary>Modo de screenshots (headless).</summary>
public partial class App
{
    /// <summary>Diretório de screenshots (modo headless).</summary>
    public static string? ScreenshotDir { get; set; }

    /// <summary>Ativa o diagnóstico durante a geração dos screenshots.</summary>
    public static bool ScreenshotDiagnose { get; set; }
}

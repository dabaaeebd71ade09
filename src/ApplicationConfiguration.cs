namespace FensaTra;

/// <summary>The start-up settings that the .NET 6 templates generate, written out for net48.</summary>
internal static class ApplicationConfiguration
{
    /// <summary>Turns on visual styles and the default text rendering.</summary>
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

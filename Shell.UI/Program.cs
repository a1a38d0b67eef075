using System;
using Avalonia;

namespace Shell.UI;

internal static class Program
{
    /// <summary>
    /// Arguments reach the App through the desktop lifetime; an mcp-shell:// link among them goes
    /// to the deep-link handler.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}

using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Shell.Tests;
using Shell.UI;

[assembly: AvaloniaTestApplication(typeof(TestEnvironment))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Shell.Tests;

/// <summary>
/// Before any test: the app's data folders point at a fresh temp folder, the stand-in server runs
/// in this process on a free loopback port, and the server URL setting points at it.
/// </summary>
public static class TestEnvironment
{
    public static string DataRoot { get; } = Path.Combine(Path.GetTempPath(), "shell-tests-" + Guid.NewGuid().ToString("N"));
    public static string ServerAddress { get; private set; } = "";

    [ModuleInitializer]
    internal static void Initialize()
    {
        // GetFolderPath answers "" for a folder that does not exist, so both are made first.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(DataRoot, "config")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(DataRoot, "data")).FullName);
        var server = StubServerApp.Build(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);
        server.StartAsync().GetAwaiter().GetResult();
        ServerAddress = server.Urls.First();
        Environment.SetEnvironmentVariable(Shell.Core.Services.ServerUrl.EnvironmentVariable, ServerAddress);

        var plugins = Path.Combine(AppContext.BaseDirectory, "plugins");
        if (Directory.Exists(plugins)) Directory.Delete(plugins, recursive: true);
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

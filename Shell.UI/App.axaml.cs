using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Shell.Core.Services;
using Shell.UI.Services;
using Shell.UI.ViewModels;
using Shell.UI.Views;

namespace Shell.UI;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            desktop.MainWindow = window;
            _ = StartAsync(window, desktop.Args ?? Array.Empty<string>());
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Hands McpService its download service, its licence gate and the gate's machine fingerprint,
    /// gives the window its view model, loads the MCPs, then passes each mcp-shell:// link in the
    /// arguments to the deep-link handler, whose outcome is shown as a tray notification.
    /// </summary>
    public static async Task StartAsync(MainWindow window, string[] args)
    {
        var licenseManager = new MultiLicenseManagerService();
        var mcpService = McpService.Instance;
        mcpService.SetDownloadService(new McpDownloadService());
        mcpService.SetInstallationGate(licenseManager);
        mcpService.SetMachineFingerprint(licenseManager.MachineFingerprint);

        window.DataContext = new MainWindowViewModel(licenseManager);
        if (SettingsService.Instance.StartMinimized)
            window.WindowState = WindowState.Minimized;

        await mcpService.InitializeAsync();
        mcpService.RefreshCounts();

        var deepLinks = new DeepLinkHandler(licenseManager);
        deepLinks.PurchaseCompleted += (_, e) => TrayIconService.Instance.ShowNotification("Purchase completed", e.McpProductId);
        deepLinks.DeepLinkError += (_, e) => TrayIconService.Instance.ShowNotification("Deep link", e.Message);
        foreach (var url in args.Where(a => a.StartsWith("mcp-shell://", StringComparison.OrdinalIgnoreCase)))
            await deepLinks.HandleUrlAsync(url);
    }
}

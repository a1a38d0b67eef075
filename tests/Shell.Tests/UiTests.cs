using System.Reflection;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Shell.Core.Models;
using Shell.Core.Services;
using Shell.UI;
using Shell.UI.Services;
using Shell.UI.ViewModels;
using Shell.UI.Views;

namespace Shell.Tests;

/// <summary>
/// The program as the desktop lifetime starts it: a MainWindow handed to App.StartAsync, with the
/// Notes MCP installed from the stand-in server into the program's plugins folder beforehand.
/// </summary>
public class UiTests
{
    private static bool _installed;

    private static async Task<MainWindow> StartAsync(params string[] args)
    {
        if (!_installed)
        {
            using var downloads = new McpDownloadService();
            var download = await downloads.DownloadAsync("notes-mcp");
            Assert.True((await downloads.InstallAsync("notes-mcp", download.FilePath!)).Success);
            _installed = true;
        }
        var window = new MainWindow();
        window.Show();
        await App.StartAsync(window, args);
        await McpService.Instance.ReloadMcpsAsync();
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    private static async Task<T> WaitForAsync<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 100; i++)
        {
            Dispatcher.UIThread.RunJobs();
            if (probe() is { } found) return found;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }

    private static T View<T>(Window window) where T : Control =>
        window.GetVisualDescendants().OfType<T>().First();

    [AvaloniaFact]
    public async Task Start_opens_the_mcps_page_and_navigation_switches_pages()
    {
        var window = await StartAsync();
        var vm = Assert.IsType<MainWindowViewModel>(window.DataContext);

        Assert.IsType<McpsViewModel>(vm.CurrentPage);
        Assert.NotNull(View<McpsView>(window));
        Assert.Equal($"0/{McpService.Instance.TotalMcpCount} MCPs Active", vm.StatusText);
        Assert.Equal("Free", vm.LicenseStatusText);

        vm.NavigateToStoreCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.NotNull(View<McpStoreView>(window));
        vm.NavigateToSettingsCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        Assert.NotNull(View<SettingsView>(window));
        vm.SelectedNavigationItem = vm.NavigationItems[0];
        Dispatcher.UIThread.RunJobs();
        Assert.NotNull(View<McpsView>(window));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Mcps_page_keeps_a_tool_choice_and_refuses_a_locked_mcp()
    {
        var window = await StartAsync();
        var page = (McpsViewModel)((MainWindowViewModel)window.DataContext!).CurrentPage!;
        var notes = McpService.Instance.McpList.Single(m => m.Id == "notes-mcp");
        page.SelectedMcp = notes;

        Assert.True(notes.IsLocked);
        Assert.Equal("No license found", notes.LockReason);
        await page.ToggleMcpCommand.ExecuteAsync(notes);
        Assert.False(notes.IsEnabled);
        var start = await McpService.Instance.StartMcpServerAsync(notes);
        Assert.Equal((ServiceState.Error, "No license found"), (start.State, start.ErrorMessage));

        var listNotes = notes.Tools.Single(t => t.Name == "list_notes");
        Assert.True(notes.Tools.Single(t => t.Name == "export_notes").IsLocked);
        await page.ToggleToolCommand.ExecuteAsync(listNotes);
        Assert.False(listNotes.IsEnabled);
        await McpService.Instance.RefreshLicenseStatusAsync();
        Assert.False(listNotes.IsEnabled);

        var reread = (McpSettingsService)Activator.CreateInstance(typeof(McpSettingsService), nonPublic: true)!;
        Assert.Contains("list_notes", reread.GetMcpState("notes-mcp").DisabledTools);
        // A reload called on the UI thread changes the bound list there
        var (offThread, reloaded) = (false, false);
        McpService.Instance.McpList.CollectionChanged += (_, _) => offThread |= !Dispatcher.UIThread.CheckAccess();
        McpService.Instance.PropertyChanged += (_, e) => reloaded |= e.PropertyName == nameof(McpService.McpList);
        McpService.Instance.ReloadMcps();
        await WaitForAsync(() => reloaded ? McpService.Instance : null);
        Assert.False(offThread);
        Assert.False(McpService.Instance.McpList.Single(m => m.Id == "notes-mcp").Tools.Single(t => t.Name == "list_notes").IsEnabled);

        await page.ToggleToolCommand.ExecuteAsync(McpService.Instance.McpList.Single(m => m.Id == "notes-mcp").Tools.Single(t => t.Name == "list_notes"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task Store_lists_products_installs_and_stays_unpaid()
    {
        var window = await StartAsync();
        var main = (MainWindowViewModel)window.DataContext!;
        main.NavigateToStoreCommand.Execute(null);
        var store = (McpStoreViewModel)main.CurrentPage!;
        var calendar = await WaitForAsync(() => store.Products.FirstOrDefault(p => p.Id == "calendar-mcp"));
        Assert.Equal(2, store.Products.Count);
        store.SelectedProduct = calendar;
        Dispatcher.UIThread.RunJobs();

        var texts = new List<string>();
        calendar.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(McpStoreItem.InstallButtonText)) texts.Add(calendar.InstallButtonText); };
        var install = View<McpStoreView>(window).GetVisualDescendants().OfType<Button>()
            .Single(b => b.Command == store.InstallMcpCommand && b.IsEffectivelyVisible);
        install.Command!.Execute(null);
        await WaitForAsync(() => calendar.InstallationStatus == McpInstallationStatus.Installed ? calendar : null);
        Assert.True(McpService.Instance.McpList.Single(m => m.Id == "calendar-mcp").IsLocked);
        // The button text follows the download, and offers an update once a newer version is out
        Assert.Contains(texts, t => t.StartsWith("Installing") && t.Contains("100"));
        calendar.AvailableVersion = "1.0.0";
        Assert.Equal("Update", texts[^1]);

        await store.StartTrialCommand.ExecuteAsync(null);
        Assert.Equal("Trials are not available", store.ErrorMessage);
        await store.PurchaseCommand.ExecuteAsync(null);
        Assert.NotNull(store.PendingSessionId);
        Assert.Equal(McpStoreItemStatus.PendingPayment, calendar.Status);
        await store.CheckPaymentStatusCommand.ExecuteAsync(null);
        Assert.Equal(McpStoreItemStatus.PendingPayment, calendar.Status);
        await store.UpgradeCommand.ExecuteAsync(null);
        Assert.Contains("No active subscription", store.ErrorMessage);

        await store.UninstallMcpCommand.ExecuteAsync(calendar);
        Assert.DoesNotContain(McpService.Instance.McpList, m => m.Id == "calendar-mcp");
        window.Close();

        // Built off the UI thread and reloaded twice at once, a store fills its list on the UI thread, once
        var (offThread, changes) = (false, 0);
        var elsewhere = await Task.Run(() =>
        {
            var built = new McpStoreViewModel();
            built.Products.CollectionChanged += (_, _) => (offThread, changes) = (offThread || !Dispatcher.UIThread.CheckAccess(), changes + 1);
            return built;
        });
        await Task.WhenAll(elsewhere.LoadProductsAsync(), elsewhere.LoadProductsAsync());
        await WaitForAsync(() => changes >= 9 ? elsewhere : null);
        Assert.Equal((2, false), (elsewhere.Products.Count, offThread));
    }

    [AvaloniaFact]
    public async Task Settings_page_writes_each_setting_to_the_settings_file()
    {
        var window = await StartAsync();
        ((MainWindowViewModel)window.DataContext!).NavigateToSettingsCommand.Execute(null);
        Dispatcher.UIThread.RunJobs();
        var settings = (SettingsViewModel)View<SettingsView>(window).DataContext!;
        Assert.StartsWith("FENLEDEX-", settings.MachineId);
        Assert.NotEqual("FENLEDEX-XXXX-XXXX-XXXX", settings.MachineId);

        var startMinimized = View<SettingsView>(window).GetVisualDescendants().OfType<CheckBox>()
            .Single(c => (string?)c.Content == "Start minimized");
        startMinimized.IsChecked = true;
        settings.MaxRetries = 7;
        var file = File.ReadAllText(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrileNoAI", "settings.json"));
        Assert.Contains("\"StartMinimized\": true", file);
        Assert.Contains("\"MaxRetries\": 7", file);

        var minimized = await StartAsync();
        Assert.Equal(WindowState.Minimized, minimized.WindowState);
        SettingsService.Instance.StartMinimized = false;
        window.Close();
        minimized.Close();
    }

    [AvaloniaFact]
    public async Task Close_goes_to_the_tray_and_the_tray_restores_and_exits()
    {
        var window = await StartAsync();
        var closed = false;
        window.Closed += (_, _) => closed = true;
        var menu = (NativeMenu)typeof(TrayIconService).GetField("_trayMenu", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(TrayIconService.Instance)!;
        void Click(string header) => ((EventHandler)typeof(NativeMenuItem).GetField("Click", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(menu.Items.OfType<NativeMenuItem>().Single(i => i.Header == header))!).Invoke(null, EventArgs.Empty);

        Assert.True(SettingsService.Instance.MinimizeToTray);
        window.Close();
        Dispatcher.UIThread.RunJobs();
        Assert.False(closed);
        Assert.False(window.IsVisible);

        Click("Show MCP Shell");
        Dispatcher.UIThread.RunJobs();
        Assert.True(window.IsVisible);
        Assert.Equal(WindowState.Normal, window.WindowState);

        Click("Exit");
        Dispatcher.UIThread.RunJobs();
        Assert.True(closed);
    }

    [AvaloniaFact]
    public async Task Deep_link_on_the_command_line_reaches_the_handler()
    {
        var licenses = new MultiLicenseManagerService();
        var checkout = await licenses.GetPurchaseUrlAsync("notes-mcp", "user@example.org");
        var window = await StartAsync($"mcp-shell://purchase/success?session_id={checkout!.Split('/').Last()}");

        var icon = (TrayIcon)typeof(TrayIconService).GetField("_trayIcon", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(TrayIconService.Instance)!;
        Assert.Equal("Deep link: Payment not completed. Status: open", icon.ToolTipText);
        Assert.True(McpService.Instance.McpList.Single(m => m.Id == "notes-mcp").IsLocked);
        window.Close();
    }
}

using System.Text.Json;
using Shell.Core.Models;
using Shell.Core.Services;

namespace Shell.Tests;

public class CoreTests
{
    private static string TempDir() => Directory.CreateTempSubdirectory("shell-core-").FullName;

    public class Sample
    {
        public string Name { get; set; } = "default";
        public int Port { get; set; }
    }

    [Fact]
    public async Task Configuration_values_survive_a_new_manager_on_the_same_directory()
    {
        var dir = TempDir();
        var config = new ConfigurationManager(dir);
        config.Set("theme.accent", "teal");
        config.SavePluginConfig("notes-mcp", new Sample { Name = "notes", Port = 7001 });
        await config.SaveTypedConfigurationAsync("calendar-mcp", new Sample { Port = 7002 });
        await config.SavePluginConfigurationAsync("notes-mcp", new McpConfiguration { PluginId = "notes-mcp" });
        var settings = config.GetSettings();
        settings.MinimizeToTray = false;
        await config.SaveSettingsAsync(settings);

        var reloaded = new ConfigurationManager(dir);
        Assert.Equal("teal", reloaded.Get<string>("theme.accent"));
        Assert.Equal(7001, reloaded.GetPluginConfig<Sample>("notes-mcp")!.Port);
        Assert.Equal(7002, reloaded.GetTypedConfiguration<Sample>("calendar-mcp")!.Port);
        Assert.NotNull(reloaded.GetPluginConfiguration("notes-mcp"));
        Assert.False(reloaded.GetSettings().MinimizeToTray);

        await reloaded.ResetPluginConfigurationAsync("notes-mcp");
        Assert.Null(new ConfigurationManager(dir).GetPluginConfiguration("notes-mcp"));
        Assert.Equal("default", new ConfigurationManager(dir).GetPluginConfig<Sample>("notes-mcp")!.Name);

        // Plugins that save or reset at the same time each keep their own change
        var ids = Enumerable.Range(100, 400).Select(i => $"plugin-{i}").ToList();
        await Task.WhenAll(ids.Select(id => Task.Run(() => reloaded.SavePluginConfigurationAsync(id, new McpConfiguration { PluginId = id }))));
        await Task.WhenAll(ids.Take(200).Select(id => Task.Run(() => reloaded.ResetPluginConfigurationAsync(id))));
        Assert.Equal(ids.Skip(200), new ConfigurationManager(dir).GetSettings().PluginConfigs.Keys.Order());
    }

    [Fact]
    public void Configuration_missing_or_broken_files_give_defaults()
    {
        var dir = TempDir();
        var config = new ConfigurationManager(dir);
        Assert.Equal(5, config.Get("missing", 5));
        Assert.Null(config.GetTypedConfiguration<Sample>("none"));

        File.WriteAllText(Path.Combine(dir, "settings.json"), "{ not json");
        File.WriteAllText(Path.Combine(dir, "broken.config.json"), "[");
        var broken = new ConfigurationManager(dir);
        Assert.True(broken.GetSettings().MinimizeToTray);
        Assert.Null(broken.GetTypedConfiguration<Sample>("broken"));
        Assert.Equal("default", broken.GetPluginConfig<Sample>("broken")!.Name);
    }

    [Fact]
    public async Task PluginLoader_discovers_loads_and_unloads_the_stand_in_plugin()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "Shell.sln"))) root = Path.GetDirectoryName(root)!;
        var built = Directory.GetFiles(Path.Combine(root, "stubs", "StubPlugin", "bin"), "StubMcp.Plugin.dll", SearchOption.AllDirectories)
            .OrderByDescending(File.GetLastWriteTimeUtc).First();
        var plugins = TempDir();
        Directory.CreateDirectory(Path.Combine(plugins, "stub"));
        File.Copy(built, Path.Combine(plugins, "stub", "StubMcp.Plugin.dll"));

        using var loader = new PluginLoader(plugins);
        var found = Assert.Single(await loader.DiscoverPluginsAsync());
        Assert.Equal("stub-mcp", found.Id);

        var plugin = await loader.LoadPluginAsync("stub-mcp");
        Assert.NotNull(plugin);
        Assert.Same(plugin, loader.GetPlugin("stub-mcp"));
        Assert.Equal(ServiceState.Running, (await plugin!.StartAsync(plugin.GetDefaultConfiguration())).State);

        await loader.UnloadPluginAsync("stub-mcp");
        Assert.Null(loader.GetPlugin("stub-mcp"));
        Assert.Null(await loader.LoadPluginAsync("unknown"));
    }

    [Fact]
    public async Task ProcessManager_runs_a_process_with_logs_input_and_stop()
    {
        using var processes = new ProcessManager();
        var status = await processes.StartProcessAsync("cat", "/bin/cat", null, null, null);
        Assert.Equal(ServiceState.Running, status.State);
        Assert.Equal(ServiceState.Running, (await processes.GetStatusAsync("cat")).State);

        await processes.SendInputAsync("cat", "hello tools");
        for (var i = 0; i < 50 && processes.GetOutputLog("cat").Count == 0; i++) await Task.Delay(100);
        Assert.Contains("hello tools", processes.GetOutputLog("cat"));

        // Logs read while the child writes fast come back whole, each a run of consecutive numbers
        Assert.Equal(ServiceState.Running, (await processes.StartProcessAsync("seq", "/usr/bin/seq", "999999999", null, null)).State);
        await Task.Factory.StartNew(() =>
        {
            for (var i = 0; i < 500; i++)
            {
                var lines = processes.GetOutputLog("seq", 1000).Select(long.Parse).ToList();
                Assert.Equal(Enumerable.Range(0, lines.Count).Select(k => lines[0] + k), lines);
            }
        }, TaskCreationOptions.LongRunning);

        Assert.True(await processes.StopProcessAsync("cat"));
        Assert.NotEqual(ServiceState.Running, (await processes.GetStatusAsync("cat")).State);
        Assert.Equal(ServiceState.Error, (await processes.StartProcessAsync("bad", "/no/such/file", null, null, null)).State);
    }

    [Fact]
    public async Task Download_service_installs_and_uninstalls_from_the_catalogue()
    {
        var plugins = TempDir();
        using var downloads = new McpDownloadService(pluginsDirectory: plugins);
        downloads.SetMachineFingerprint("test-machine");
        Assert.Contains(await downloads.GetAvailableMcpsAsync(), m => m.McpProductId == "notes-mcp");

        var download = await downloads.DownloadAsync("notes-mcp");
        Assert.True(download.Success, download.Error);
        var install = await downloads.InstallAsync("notes-mcp", download.FilePath!);
        Assert.True(install.Success, install.Error);
        Assert.Equal("1.2.0", install.InstalledMcp!.InstalledVersion);
        Assert.Equal(2, install.InstalledMcp.ToolCount);
        Assert.True(File.Exists(Path.Combine(plugins, "notes-mcp", "McpServer")));
        Assert.Single(await downloads.GetInstalledMcpsAsync());
        Assert.False(await downloads.HasUpdateAsync("notes-mcp"));

        var access = await downloads.GetAccessibleToolsAsync("notes-mcp", "test-machine");
        Assert.Equal((4, 2, 2), (access!.Stats.Total, access.Stats.Accessible, access.Stats.Locked));

        Assert.True(await downloads.UninstallAsync("notes-mcp"));
        Assert.Empty(await downloads.GetInstalledMcpsAsync());
        Assert.False((await downloads.DownloadAsync("no-such-mcp")).Success);
    }
}

/*
 * Keeps the list of installed MCP plugins that the UI binds to. It reads each plugin folder's
 * tools.json under the application's plugins directory into McpDefinition objects. It then layers
 * on licence status from an installation gate, per-tool tier access from a download service and
 * the user's saved on/off choices, and starts the server process of each plugin that ends up
 * enabled and unlocked. The gate, download service and machine fingerprint arrive later through
 * setters; until they do, every plugin counts as unlocked and every tool as free. InitializeAsync
 * loads once, ReloadMcpsAsync forces a fresh load, and install and uninstall both end with that
 * reload.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Shell.Core.Interfaces;
using Shell.Core.Models;
using Shell.Core.Services;

namespace Shell.UI.Services;

public partial class McpService : ObservableObject
{
    private static McpService? _instance;
    /// <summary>
    /// Lazily created single instance; the constructor is private, so Instance is the only way to
    /// obtain one.
    /// </summary>
    public static McpService Instance => _instance ??= new McpService();

    /// <summary>
    /// LoadMcpsAsync clears and refills this same collection rather than assigning a new one, so
    /// existing bindings stay attached.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<McpDefinition> _mcpList = new();

    /// <summary>
    /// These counts are computed on every read and never cached, so the UI only sees new values
    /// when a change notification is raised for their names. Example: three plugins, two enabled
    /// and unlocked plus one enabled but locked, give Active 2, Locked 1, Total 3.
    /// </summary>
    public int ActiveMcpCount => McpList.Count(m => m.IsEnabled && !m.IsLocked);
    public int TotalMcpCount => McpList.Count;
    public int LockedMcpCount => McpList.Count(m => m.IsLocked);
    /// <summary>
    /// Gives an empty string instead of null before SetMachineFingerprint has been called.
    /// </summary>
    public string MachineFingerprint => _machineFingerprint ?? string.Empty;

    private readonly string _pluginsPath;
    private readonly ProcessManager _processManager = new();
    private IMcpInstallationGate? _installationGate;
    private McpDownloadService? _downloadService;
    private string? _machineFingerprint;
    private bool _isInitialized;

    private McpService()
    {
        // Plugins are looked up beside the application binaries, one subfolder per plugin.
        _pluginsPath = Path.Combine(AppContext.BaseDirectory, "plugins");
    }

    public void SetMachineFingerprint(string fingerprint)
    {
        // Stored so that a download service attached later still receives it; already loaded
        // plugins keep their tool access until it is applied again.
        _machineFingerprint = fingerprint;
        _downloadService?.SetMachineFingerprint(fingerprint);
    }

    public void SetDownloadService(McpDownloadService downloadService)
    {
        _downloadService = downloadService;
        // Together with SetMachineFingerprint, this means either order of the two setters leaves
        // the service holding the fingerprint.
        if (!string.IsNullOrEmpty(_machineFingerprint))
        {
            _downloadService.SetMachineFingerprint(_machineFingerprint);
        }
    }

    public void SetInstallationGate(IMcpInstallationGate gate)
    {
        _installationGate = gate;
        // This subscription is what routes gate status changes to OnLicenseStatusChanged. Set the
        // gate before InitializeAsync, or the first load treats every plugin as licensed.
        _installationGate.StatusChanged += OnLicenseStatusChanged;
    }

    public async Task InitializeAsync()
    {
        if (_isInitialized) return;
        // The flag is set before the await, so a second call during loading returns at once
        // instead of loading twice, though that caller does not wait for the first load to finish.
        _isInitialized = true;
        await LoadMcpsAsync();
    }

    private async Task LoadMcpsAsync()
    {
        // A reload starts again from the folders; objects from the previous load are dropped
        // together with their handlers.
        McpList.Clear();

        if (Directory.Exists(_pluginsPath))
        {
            // Subfolders without tools.json are skipped silently. A manifest that fails to parse
            // is reported on stderr and skipped, so one bad manifest does not stop the rest.
            foreach (var mcpDir in Directory.GetDirectories(_pluginsPath))
            {
                var manifestPath = Path.Combine(mcpDir, "tools.json");
                if (File.Exists(manifestPath))
                {
                    try
                    {
                        var mcp = LoadManifest(manifestPath);
                        if (mcp != null)
                        {
                            await ApplyLicenseStatusAsync(mcp);
                            await ApplyToolAccessAsync(mcp);
                            McpList.Add(mcp);
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine($"Failed to load MCP manifest {manifestPath}: {ex.Message}");
                    }
                }
            }
        }

        // Only on Windows, and only when no manifest produced a plugin, a built-in placeholder
        // entry fills the list; it gets the same licence and tool-access pass.
        if (McpList.Count == 0 && System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
        {
            var sampleQb = CreateSampleMcp();
            await ApplyLicenseStatusAsync(sampleQb);
            await ApplyToolAccessAsync(sampleQb);
            McpList.Add(sampleQb);
        }

        // Handlers are attached only after the list is complete, so the licence updates made while
        // loading raise no count notifications; later toggles of IsEnabled or IsLocked do.
        foreach (var mcp in McpList)
        {
            mcp.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(McpDefinition.IsEnabled) || e.PropertyName == nameof(McpDefinition.IsLocked))
                {
                    OnPropertyChanged(nameof(ActiveMcpCount));
                    OnPropertyChanged(nameof(LockedMcpCount));
                }
            };
        }

        // Restoring runs last, so saved states apply to the final list and servers start only
        // after the handlers are attached.
        await RestoreMcpStatesAsync();
    }

    /// <summary>
    /// Plugins are restored one at a time. A locked plugin keeps the IsEnabled value set by the
    /// licence pass, and locked tools are never changed. The status returned by StartMcpServerAsync
    /// is not used here.
    /// </summary>
    private async Task RestoreMcpStatesAsync()
    {
        foreach (var mcp in McpList)
        {
            var state = McpSettingsService.Instance.GetMcpState(mcp.Id);
            
            if (!mcp.IsLocked)
            {
                mcp.IsEnabled = state.Enabled;
            }
            
            foreach (var tool in mcp.Tools)
            {
                // Saved disabled tools are matched by Name, not by Id.
                if (!tool.IsLocked && state.DisabledTools.Contains(tool.Name))
                {
                    tool.IsEnabled = false;
                }
            }

            if (mcp.IsEnabled && !mcp.IsLocked)
            {
                await StartMcpServerAsync(mcp);
            }
        }
    }

    private async Task ApplyLicenseStatusAsync(McpDefinition mcp)
    {
        // The user's saved choice holds on every pass, so a refresh never turns a disabled MCP on
        var savedEnabled = McpSettingsService.Instance.GetMcpState(mcp.Id).Enabled;
        // Without a gate, every plugin counts as licensed.
        if (_installationGate == null)
        {
            mcp.IsLocked = false;
            mcp.IsEnabled = savedEnabled;
            return;
        }

        try
        {
            var result = await _installationGate.CanLoadAsync(mcp.Id);
            // A refusal locks the plugin and forces it off; a permission only enables it when the
            // saved state also says enabled. Example: allowed but saved false gives IsEnabled
            // false.
            mcp.IsLocked = !result.Allowed;
            mcp.LockReason = result.Reason;
            mcp.RequiresPurchase = result.RequiresPurchase;
            mcp.IsInTrial = result.IsInTrial;
            mcp.TrialDaysRemaining = result.TrialDaysRemaining;
            mcp.CanStartTrial = result.CanStartTrial;
            mcp.IsEnabled = result.Allowed && savedEnabled;
        }
        catch (Exception)
        {
            // When the gate throws, the plugin is treated as unlocked; LockReason and the trial
            // fields keep whatever values they had before.
            mcp.IsLocked = false;
            mcp.IsEnabled = savedEnabled;
        }
    }

    private async void OnLicenseStatusChanged(object? sender, McpLicenseStatusChangedEventArgs e)
    {
        // Events for product ids not in the list are ignored. For a known plugin, the licence is
        // re-read first and the download service is then asked whether its package must change.
        var mcp = McpList.FirstOrDefault(m => m.Id == e.McpProductId);
        if (mcp != null)
        {
            await ApplyLicenseStatusAsync(mcp);
            await CheckAndUpdatePackageAsync(mcp.Id);
        }
    }

    public async Task CheckAndUpdatePackageAsync(string mcpProductId)
    {
        // With no download service attached this does nothing. A null answer from
        // CheckPackageNeedsUpdateAsync likewise means no update is needed.
        if (_downloadService == null) return;

        McpDefinition? mcp = null;
        try
        {
            var newPackageType = await _downloadService.CheckPackageNeedsUpdateAsync(mcpProductId);
            if (newPackageType == null) return;

            mcp = McpList.FirstOrDefault(m => m.Id == mcpProductId);
            if (mcp == null) return;

            mcp.InstallationStatus = McpInstallationStatus.Installing;
            
            // Progress<double> captures the synchronization context current at construction, so
            // when created on the UI thread the DownloadProgress updates are posted there.
            var progress = new Progress<double>(p =>
            {
                mcp.DownloadProgress = p;
            });

            var result = await _downloadService.UpdatePackageTierAsync(mcpProductId, progress);
            if (result.Success)
            {
                mcp.InstallationStatus = McpInstallationStatus.Installed;
                mcp.InstalledVersion = result.InstalledMcp?.InstalledVersion;
                // On success, tool access is recomputed after the package change.
                await ApplyToolAccessAsync(mcp);
            }
            else
            {
                // A failed update leaves InstalledVersion untouched and only returns the status to
                // Installed.
                mcp.InstallationStatus = McpInstallationStatus.Installed;
            }
        }
        catch (Exception)
        {
            // As after a failed update, the installed package stays as it was
            if (mcp != null)
                mcp.InstallationStatus = McpInstallationStatus.Installed;
        }
    }

    public async Task CheckAndUpdateAllPackagesAsync()
    {
        foreach (var mcp in McpList)
        {
            // Only plugins in the Installed state are checked, one at a time, so a plugin that is
            // already Installing is skipped.
            if (mcp.InstallationStatus == McpInstallationStatus.Installed)
            {
                await CheckAndUpdatePackageAsync(mcp.Id);
            }
        }
    }

    private void LoadMcps()
    {
        Task.Run(async () => await LoadMcpsAsync()).Wait();
    }

    private McpDefinition? LoadManifest(string path)
    {
        var json = File.ReadAllText(path);
        // Property names match without regard to case, so "id" and "Id" both fill Id. A JSON
        // literal null gives a null manifest; malformed JSON throws to the caller in
        // LoadMcpsAsync.
        var manifest = JsonSerializer.Deserialize<McpManifest>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        });

        if (manifest == null) return null;

        // Every plugin and tool starts enabled here; the licence, tool-access and restore passes
        // narrow that afterwards.
        var mcp = new McpDefinition
        {
            Id = manifest.Id,
            Name = manifest.Name,
            Description = manifest.Description,
            Version = manifest.Version,
            Author = manifest.Author,
            IsEnabled = true,
            Tools = new ObservableCollection<ToolDefinition>()
        };

        foreach (var tool in manifest.Tools)
        {
            var toolDef = new ToolDefinition
            {
                Id = tool.Id,
                Name = tool.Name,
                Category = tool.Category,
                Description = tool.Description,
                IsEnabled = true,
                Parameters = new ObservableCollection<ParameterDefinition>()
            };

            foreach (var param in tool.Parameters)
            {
                toolDef.Parameters.Add(new ParameterDefinition
                {
                    Name = param.Name,
                    Type = param.Type,
                    DefaultValue = param.DefaultValue,
                    Description = param.Description,
                    IsRequired = param.IsRequired
                });
            }

            mcp.Tools.Add(toolDef);
        }

        return mcp;
    }

    private McpDefinition CreateSampleMcp()
    {
        // Placeholder used only by LoadMcpsAsync when no manifest loaded; its single tool has no
        // parameters.
        return new McpDefinition
        {
            Id = "quickbooks-mcp",
            Name = "QuickBooks Desktop",
            Description = "MCP adapter for QuickBooks Desktop (No manifest found - using sample data)",
            Version = "1.0.1",
            Author = "BrileNo AI",
            IsEnabled = true,
            Tools = new ObservableCollection<ToolDefinition>
            {
                new ToolDefinition
                {
                    Id = "sample_tool",
                    Name = "Sample Tool",
                    Category = "General",
                    Description = "This is sample data. Please ensure tools.json exists in plugins directory.",
                    IsEnabled = true,
                    Parameters = new ObservableCollection<ParameterDefinition>()
                }
            }
        };
    }

    public void RefreshCounts()
    {
        // Lets callers refresh the derived counts after changes that the per-item handler does not
        // watch.
        OnPropertyChanged(nameof(ActiveMcpCount));
        OnPropertyChanged(nameof(TotalMcpCount));
        OnPropertyChanged(nameof(LockedMcpCount));
    }

    public void ReloadMcps()
    {
        // Runs on the caller's thread, not the thread pool, so the bound list changes on the UI
        // thread; the reload finishes after this returns.
        _ = ReloadMcpsAsync();
    }

    public async Task ReloadMcpsAsync()
    {
        // Clearing the flag is what lets InitializeAsync run the load again.
        _isInitialized = false;
        await InitializeAsync();
        // The McpList instance itself is unchanged, but raising this notification makes bindings
        // read it again; TotalMcpCount gets no notification anywhere else during a load.
        OnPropertyChanged(nameof(McpList));
        OnPropertyChanged(nameof(ActiveMcpCount));
        OnPropertyChanged(nameof(TotalMcpCount));
        OnPropertyChanged(nameof(LockedMcpCount));
    }

    public async Task RefreshLicenseStatusAsync()
    {
        if (_installationGate != null)
        {
            // The gate refreshes first, so the per-plugin checks that follow read fresh results.
            await _installationGate.RefreshAsync();
        }
        
        foreach (var mcp in McpList)
        {
            await ApplyLicenseStatusAsync(mcp);
            await ApplyToolAccessAsync(mcp);
        }
    }

    public async Task<IReadOnlyList<McpLicenseStatus>> GetAllMcpStatusesAsync()
    {
        if (_installationGate != null)
        {
            return await _installationGate.GetAllMcpStatusesAsync();
        }
        // Returns an empty list rather than null when no gate is set.
        return Array.Empty<McpLicenseStatus>();
    }

    private async Task ApplyToolAccessAsync(McpDefinition mcp)
    {
        // Without a service or fingerprint, every tool is unlocked and Free, the same as with no
        // licensing at all.
        if (_downloadService == null || string.IsNullOrEmpty(_machineFingerprint))
        {
            foreach (var tool in mcp.Tools)
            {
                tool.IsLocked = false;
                tool.Tier = ToolTier.Free;
            }
            return;
        }

        try
        {
            var accessResponse = await _downloadService.GetAccessibleToolsAsync(mcp.Id, _machineFingerprint);
            // A null response leaves the tools exactly as they were.
            if (accessResponse == null) return;

            mcp.UserTier = ParseToolTier(accessResponse.UserTier);

            // Keyed by tool Name. ToDictionary throws on a duplicate name, and the catch below
            // then leaves the tools unchanged.
            var accessibleToolsDict = accessResponse.Tools.ToDictionary(t => t.Name, t => t);
            var disabledTools = McpSettingsService.Instance.GetMcpState(mcp.Id).DisabledTools;

            foreach (var tool in mcp.Tools)
            {
                if (accessibleToolsDict.TryGetValue(tool.Name, out var access))
                {
                    tool.Tier = ParseToolTier(access.Tier);
                    tool.RequiredTier = ParseToolTier(access.RequiredTier);
                    tool.IsLocked = !access.Accessible;
                    // Example: an accessible tool listed in disabledTools ends up unlocked but
                    // off, while an inaccessible tool is locked and off whatever the saved state
                    // says.
                    tool.IsEnabled = access.Accessible && !disabledTools.Contains(tool.Name);
                }
                else
                {
                    // A tool the response does not list is treated as free and unlocked.
                    tool.Tier = ToolTier.Free;
                    tool.IsLocked = false;
                    tool.IsEnabled = !disabledTools.Contains(tool.Name);
                }
            }

            // Both counts come from the response's stats, not from counting the loop above.
            mcp.AccessibleToolCount = accessResponse.Stats.Accessible;
            mcp.LockedToolCount = accessResponse.Stats.Locked;

            OnPropertyChanged(nameof(ActiveMcpCount));
        }
        catch (Exception)
        {
        }
    }

    private static ToolTier ParseToolTier(string? tier)
    {
        // Matching ignores case, so "Professional" gives Professional; null or unknown text such
        // as "enterprise" falls back to Free.
        return tier?.ToLower() switch
        {
            "free" => ToolTier.Free,
            "trial" => ToolTier.Trial,
            "standard" => ToolTier.Standard,
            "professional" => ToolTier.Professional,
            _ => ToolTier.Free
        };
    }

    /// <summary>
    /// The package is downloaded first and then installed. A failed download returns its own error,
    /// or "Download failed" when it gives none, and nothing is reloaded. A successful install
    /// reloads the list, so the new plugin appears and starts if it is enabled.
    /// </summary>
    public async Task<InstallResult> InstallMcpAsync(string mcpProductId, IProgress<double>? progress = null)
    {
        if (_downloadService == null)
        {
            return InstallResult.Fail("Download service not initialized");
        }

        var downloadResult = await _downloadService.DownloadAsync(mcpProductId, progress);
        if (!downloadResult.Success || string.IsNullOrEmpty(downloadResult.FilePath))
        {
            return InstallResult.Fail(downloadResult.Error ?? "Download failed");
        }

        var installResult = await _downloadService.InstallAsync(mcpProductId, downloadResult.FilePath);
        
        if (installResult.Success)
        {
            await ReloadMcpsAsync();
        }

        return installResult;
    }

    public async Task<bool> UninstallMcpAsync(string mcpProductId)
    {
        // Returns false without a download service; the list is reloaded only after a successful
        // uninstall.
        if (_downloadService == null) return false;

        var result = await _downloadService.UninstallAsync(mcpProductId);
        if (result)
        {
            await ReloadMcpsAsync();
        }
        return result;
    }

    public async Task<bool> CheckForUpdateAsync(string mcpProductId)
    {
        if (_downloadService == null) return false;
        return await _downloadService.HasUpdateAsync(mcpProductId);
    }

    public async Task<IReadOnlyList<McpVersionInfo>> GetAvailableMcpsAsync()
    {
        if (_downloadService == null) return new List<McpVersionInfo>();
        return await _downloadService.GetAvailableMcpsAsync();
    }

    public async Task<InstalledMcp?> GetInstalledMcpAsync(string mcpProductId)
    {
        if (_downloadService == null) return null;
        return await _downloadService.GetInstalledMcpAsync(mcpProductId);
    }

    public async Task<McpToolsAccessibleResponse?> GetAccessibleToolsAsync(string mcpProductId, string machineFingerprint)
    {
        if (_downloadService == null) return null;
        return await _downloadService.GetAccessibleToolsAsync(mcpProductId, machineFingerprint);
    }

    public async Task<ServiceStatus> StartMcpServerAsync(McpDefinition mcp)
    {
        // A locked plugin returns Error with its reason. A missing executable returns Stopped
        // without any start attempt.
        if (mcp.IsLocked)
        {
            return ServiceStatus.Error(mcp.LockReason ?? "License required");
        }

        var executablePath = GetMcpExecutablePath(mcp);
        
        if (!File.Exists(executablePath))
        {
            return ServiceStatus.Stopped;
        }

        // The process is keyed by mcp.Id and runs with the executable's folder as its working
        // directory.
        return await _processManager.StartProcessAsync(
            mcp.Id,
            executablePath,
            null,
            Path.GetDirectoryName(executablePath),
            null
        );
    }

    public async Task StopMcpServerAsync(McpDefinition mcp)
    {
        await _processManager.StopProcessAsync(mcp.Id);
    }

    public async Task RestartMcpServerAsync(McpDefinition mcp)
    {
        await StopMcpServerAsync(mcp);
        // A fixed 500 ms pause separates the stop from the start.
        await Task.Delay(500);
        await StartMcpServerAsync(mcp);
    }

    /// <summary>
    /// Looks in plugins/&lt;Id&gt;, not the folder the manifest was read from, so a server is only
    /// found when the folder name equals the manifest Id. For Id "x" the order is x.exe,
    /// McpServer.exe, x-server.exe, x, McpServer, and the first that exists is used. If none
    /// exists, the first candidate is returned anyway, and the caller's File.Exists check reports
    /// it missing.
    /// </summary>
    private string GetMcpExecutablePath(McpDefinition mcp)
    {
        var mcpFolder = Path.Combine(_pluginsPath, mcp.Id);
        var possiblePaths = new[]
        {
            Path.Combine(mcpFolder, $"{mcp.Id}.exe"),
            Path.Combine(mcpFolder, "McpServer.exe"),
            Path.Combine(mcpFolder, $"{mcp.Id}-server.exe"),
            Path.Combine(mcpFolder, mcp.Id),
            Path.Combine(mcpFolder, "McpServer")
        };

        foreach (var path in possiblePaths)
        {
            if (File.Exists(path))
                return path;
        }

        return Path.Combine(mcpFolder, $"{mcp.Id}.exe");
    }

    public async Task<ServiceStatus> GetMcpServerStatusAsync(McpDefinition mcp)
    {
        return await _processManager.GetStatusAsync(mcp.Id);
    }
}

/// <summary>
/// Every property defaults to an empty string or an empty list, so a field absent from tools.json
/// reads as empty rather than null; an explicit JSON null still sets null.
/// </summary>
public class McpManifest
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Version { get; set; } = "";
    public string Author { get; set; } = "";
    public List<ToolManifestEntry> Tools { get; set; } = new();
}

public class ToolManifestEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Category { get; set; } = "";
    public string Description { get; set; } = "";
    public List<ParameterManifestEntry> Parameters { get; set; } = new();
}

public class ParameterManifestEntry
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string DefaultValue { get; set; } = "";
    public string Description { get; set; } = "";
    public bool IsRequired { get; set; }
}

using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shell.UI.Services;

namespace Shell.UI.ViewModels;

/// <summary>
/// Represents a category with accessibility summary for tool category cards.
/// </summary>
public partial class McpToolCategorySummary : ObservableObject
{
    [ObservableProperty]
    private string _category = string.Empty;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    private int _accessibleCount;

    [ObservableProperty]
    private int _lockedCount;

    [ObservableProperty]
    private string _requiredTier = "standard";

    /// <summary>
    /// Display text for the category header (e.g., "Audio (15/17)").
    /// </summary>
    public string DisplayText => $"{Category} ({AccessibleCount}/{TotalCount})";

    /// <summary>
    /// True if all tools in this category are locked.
    /// </summary>
    public bool IsFullyLocked => AccessibleCount == 0 && TotalCount > 0;

    /// <summary>
    /// Short tier label for the category header ("Requires pro" ), empty when accessible.
    /// </summary>
    public string RequiredTierDisplay => IsFullyLocked ? $"Requires {RequiredTier}" : "";
}

public partial class McpsViewModel : ViewModelBase
{
    private readonly McpService _mcpService;

    [ObservableProperty]
    private McpDefinition? _selectedMcp;

    [ObservableProperty]
    private ToolDefinition? _selectedTool;

    public ObservableCollection<McpDefinition> McpList => _mcpService.McpList;

    public McpsViewModel()
    {
        // All instances share the singleton service, so McpList is the same collection everywhere.
        _mcpService = McpService.Instance;
        // Null when the service has no servers; the tool commands then do nothing.
        SelectedMcp = McpList.FirstOrDefault();
    }

    [RelayCommand]
    private async Task ToggleMcpAsync(McpDefinition mcp)
    {
        // A locked MCP stays off; its LockReason is shown instead.
        if (mcp.IsLocked)
        {
            return;
        }

        // The flag is flipped before the start/stop call, so the service sees the new state; if
        // the call throws, the flag stays flipped and nothing is saved.
        mcp.IsEnabled = !mcp.IsEnabled;
        if (mcp.IsEnabled)
        {
            await _mcpService.StartMcpServerAsync(mcp);
        }
        else
        {
            await _mcpService.StopMcpServerAsync(mcp);
        }

        // Save the enabled state
        McpSettingsService.Instance.SetMcpEnabled(mcp.Id, mcp.IsEnabled);
        // Counts are refreshed after saving, so they reflect the new enabled state.
        _mcpService.RefreshCounts();
        OnPropertyChanged(nameof(McpList));
    }

    [RelayCommand]
    private async Task ToggleToolAsync(ToolDefinition tool)
    {
        tool.IsEnabled = !tool.IsEnabled;
        
        // Save the tool enabled state and restart MCP if it's running
        if (SelectedMcp != null)
        {
            // Without a selected server the flag changes in memory only and is never saved, since
            // the save needs the server id.
            McpSettingsService.Instance.SetToolEnabled(SelectedMcp.Id, tool.Name, tool.IsEnabled);
            
            // Restart MCP to apply tool changes immediately
            if (SelectedMcp.IsEnabled)
            {
                // A stopped server is not restarted here; the saved choice applies the next time
                // it starts.
                await _mcpService.RestartMcpServerAsync(SelectedMcp);
            }
            
            // Raised so bindings on the selected server re-read its tools and counts after the
            // change.
            OnPropertyChanged(nameof(SelectedMcp));
        }
    }

    [RelayCommand]
    private void ToggleToolHelp(ToolDefinition tool)
    {
        tool.IsHelpExpanded = !tool.IsHelpExpanded;
    }

    [RelayCommand]
    private async Task EnableAllToolsAsync()
    {
        if (SelectedMcp == null) return;
        
        // Each tool is saved one by one, but the server restarts only once after the loop instead
        // of once per tool.
        foreach (var tool in SelectedMcp.Tools)
        {
            tool.IsEnabled = true;
            McpSettingsService.Instance.SetToolEnabled(SelectedMcp.Id, tool.Name, true);
        }
        
        // Restart MCP to apply all tool changes at once
        if (SelectedMcp.IsEnabled)
        {
            await _mcpService.RestartMcpServerAsync(SelectedMcp);
        }
    }

    [RelayCommand]
    private async Task DisableAllToolsAsync()
    {
        if (SelectedMcp == null) return;
        
        foreach (var tool in SelectedMcp.Tools)
        {
            tool.IsEnabled = false;
            McpSettingsService.Instance.SetToolEnabled(SelectedMcp.Id, tool.Name, false);
        }
        
        // Restart MCP to apply all tool changes at once
        if (SelectedMcp.IsEnabled)
        {
            await _mcpService.RestartMcpServerAsync(SelectedMcp);
        }
    }
}

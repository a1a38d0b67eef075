using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Shell.Core.Models;
using Shell.Core.Services;

namespace Shell.UI.Services;

/// <summary>
/// Observable MCP tool definition with tier information
/// </summary>
public partial class McpDefinition : ObservableObject
{
    [ObservableProperty]
    private string _id = string.Empty;
    
    [ObservableProperty]
    private string _name = string.Empty;
    
    [ObservableProperty]
    private string _description = string.Empty;
    
    [ObservableProperty]
    private string _version = string.Empty;
    
    [ObservableProperty]
    private string _author = string.Empty;
    
    [ObservableProperty]
    private bool _isEnabled;
    
    [ObservableProperty]
    private ObservableCollection<ToolDefinition> _tools = new();
    
    /// <summary>
    /// Drives ToolCountText and StatusDisplay; neither of those raises its own change notice, so a
    /// binding sees new text only when that is raised for it.
    /// </summary>
    [ObservableProperty]
    private bool _isLocked;
    
    [ObservableProperty]
    private string? _lockReason;
    
    [ObservableProperty]
    private bool _requiresPurchase;
    
    /// <summary>
    /// Whether the tool is in trial period
    /// </summary>
    [ObservableProperty]
    private bool _isInTrial;
    
    /// <summary>
    /// Days remaining in trial
    /// </summary>
    [ObservableProperty]
    private int? _trialDaysRemaining;
    
    /// <summary>
    /// Whether user can start a trial
    /// </summary>
    [ObservableProperty]
    private bool _canStartTrial;
    
    /// <summary>
    /// Tool count user has access to
    /// </summary>
    [ObservableProperty]
    private int _accessibleToolCount;
    
    /// <summary>
    /// Tool count locked
    /// </summary>
    [ObservableProperty]
    private int _lockedToolCount;
    
    /// <summary>
    /// Current user tier
    /// </summary>
    [ObservableProperty]
    private ToolTier _userTier;
    
    /// <summary>
    /// Installation status of the MCP server
    /// </summary>
    [ObservableProperty]
    private McpInstallationStatus _installationStatus;
    
    /// <summary>
    /// Currently installed version (if installed)
    /// </summary>
    [ObservableProperty]
    private string? _installedVersion;
    
    /// <summary>
    /// Latest available version
    /// </summary>
    [ObservableProperty]
    private string? _availableVersion;
    
    /// <summary>
    /// Download/install progress
    /// </summary>
    [ObservableProperty]
    private double _downloadProgress;
    
    /// <summary>
    /// Number of enabled tools that are not locked
    /// </summary>
    public int EnabledToolCount => Tools.Count(t => t.IsEnabled && !t.IsLocked);
    /// <summary>
    /// Counts every tool, locked or not, so it can exceed EnabledToolCount, which leaves out
    /// disabled and locked tools.
    /// </summary>
    public int TotalToolCount => Tools.Count;
    
    /// <summary>
    /// Whether an update is available
    /// </summary>
    public bool HasUpdate => 
        InstallationStatus == McpInstallationStatus.Installed && 
        !string.IsNullOrEmpty(AvailableVersion) && 
        !string.IsNullOrEmpty(InstalledVersion) &&
        AvailableVersion != InstalledVersion;
    
    /// <summary>
    /// Tool count text for display
    /// </summary>
    public string ToolCountText
    {
        get
        {
            // A lock outranks the count, so a locked entry never shows how many tools it has; a
            // null LockReason falls back to a fixed text.
            if (IsLocked) return LockReason ?? "License required";
            // Uses the total, not the accessible or enabled count: an entry with 3 of 5 tools
            // locked still reads "5 tools available".
            return $"{TotalToolCount} tools available";
        }
    }
    
    /// <summary>
    /// Tier display text
    /// </summary>
    public string UserTierDisplay => UserTier switch
    {
        ToolTier.Free => "Free",
        ToolTier.Trial => "Trial",
        ToolTier.Standard => "Standard",
        ToolTier.Professional => "Professional",
        _ => "Free"
    };
    
    /// <summary>
    /// Status display text
    /// </summary>
    public string StatusDisplay
    {
        get
        {
            // The lock state is checked first, so trial and tier text only appear for unlocked
            // entries.
            if (!IsLocked)
            {
                // Trial outranks tier. A null TrialDaysRemaining prints nothing between the words,
                // giving "Trial:  days left".
                if (IsInTrial)
                    return $"Trial: {TrialDaysRemaining} days left";
                // Any tier other than Free reads as licensed here, Trial included, when IsInTrial
                // is false.
                if (UserTier != ToolTier.Free)
                    return "Licensed";
                return "Free";
            }
            // A purchase requirement outranks LockReason, so a custom reason is hidden whenever
            // RequiresPurchase is set.
            if (RequiresPurchase)
                return "Purchase Required";
            return LockReason ?? "Locked";
        }
    }
    
    /// <summary>
    /// Install/Update button text
    /// </summary>
    public string InstallButtonText => InstallationStatus switch
    {
        McpInstallationStatus.NotInstalled => "Install",
        McpInstallationStatus.Installing => "Installing...",
        McpInstallationStatus.Installed => HasUpdate ? "Update" : "Installed",
        McpInstallationStatus.UpdateAvailable => "Update Available",
        McpInstallationStatus.Updating => "Updating...",
        McpInstallationStatus.Uninstalling => "Uninstalling...",
        _ => "Install"
    };
    
    /// <summary>
    /// Can install or update
    /// </summary>
    public bool CanInstall => 
        InstallationStatus == McpInstallationStatus.NotInstalled || 
        InstallationStatus == McpInstallationStatus.UpdateAvailable ||
        HasUpdate;
    
    /// <summary>
    /// Can uninstall
    /// </summary>
    public bool CanUninstall => 
        InstallationStatus == McpInstallationStatus.Installed ||
        InstallationStatus == McpInstallationStatus.UpdateAvailable;
}

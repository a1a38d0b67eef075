/*
 * Holds one store entry's pricing, license status, installation state and tool counts for the UI,
 * and turns them into labels, colors and enable flags. Each stored field is an observable
 * property; the attributes above a field list which computed properties raise change notifications
 * when that field is set. The computed getters are re-evaluated on every read. They combine
 * status, platform support, machine binding and tier, so a single flag such as
 * CanInstallAfterPurchase depends on several fields at once. Tier strings use "professional" for
 * the user tier but "pro" for the installed package.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shell.UI.Services;
using Shell.Core.Models;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;

namespace Shell.UI.ViewModels;


// MCP Store item display model
public partial class McpStoreItem : ObservableObject
{
    // Display properties
    [ObservableProperty] private string _id = string.Empty;
    [ObservableProperty] private string _name = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private decimal _monthlyPrice;
    [ObservableProperty] private decimal _yearlyPrice;
    [ObservableProperty] private decimal _standardYearlyPrice; // Standard tier
    [ObservableProperty] private decimal _proYearlyPrice;      // Professional tier
    /// <summary>
    /// Trial length in days; zero or less hides the trial option because CanStartTrial requires a
    /// positive value.
    /// </summary>
    [ObservableProperty] private int _trialDays;
    /// <summary>
    /// Gates both CanPurchase and CanStartTrial, whatever the Status.
    /// </summary>
    [ObservableProperty] private bool _isAvailable;
    /// <summary>
    /// Only a positive value produces a label in SavingsDisplay; zero or negative gives an empty
    /// string.
    /// </summary>
    [ObservableProperty] private int _yearlySavingsPercent;
    [ObservableProperty] private int _discountPercent;
    [ObservableProperty] private int _toolCount;
    /// <summary>
    /// Entries are expected as lowercase keys ("windows", "macos", "linux"), matching both the
    /// display mapping and the current-platform check; an empty list means no restriction.
    /// </summary>
    [ObservableProperty] private List<string> _supportedPlatforms = new();
    [ObservableProperty] private List<string> _features = new();
    
    // Package info
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(UserTierDisplay), nameof(NeedsPackageUpgrade), nameof(PackageUpgradeMessage), nameof(CanUpgrade), nameof(CanDowngrade))]
    private string _userTier = "free";
    
    /// <summary>
    /// Expected values are "free", "standard" and "pro", as matched by InstalledPackageDisplay and
    /// NeedsPackageUpgrade.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InstalledPackageDisplay), nameof(NeedsPackageUpgrade), nameof(PackageUpgradeMessage))]
    private string _installedPackageType = "free";
    
    // Computed display properties
    public string StandardPriceDisplay => $"${StandardYearlyPrice:F0}/yr";
    /// <summary>
    /// F0 formats with no decimals, so 99 shows as "$99/yr".
    /// </summary>
    public string ProPriceDisplay => $"${ProYearlyPrice:F0}/yr";
    public string MonthlyPriceDisplay => $"${MonthlyPrice:F2}/mo";
    public string YearlyPriceDisplay => $"${YearlyPrice:F2}/yr";
    /// <summary>
    /// Derives a per-month figure from the yearly price, e.g. 120 / 12 gives "$10.00/mo".
    /// </summary>
    public string YearlyMonthlyPriceDisplay => $"${(YearlyPrice / 12):F2}/mo";
    public string SavingsDisplay => YearlySavingsPercent > 0 ? $"Save {YearlySavingsPercent}%" : string.Empty;
    /// <summary>
    /// Known keys get proper casing and unknown keys pass through unchanged, e.g. ["windows",
    /// "freebsd"] becomes "Windows, freebsd".
    /// </summary>
    public string SupportedPlatformsDisplay => SupportedPlatforms.Count > 0
        ? string.Join(", ", SupportedPlatforms.Select(p => p switch { "windows" => "Windows", "macos" => "macOS", "linux" => "Linux", _ => p }))
        : string.Empty;
    /// <summary>
    /// Computed on every read from the running OS, so it never changes during a session.
    /// </summary>
    public bool IsCurrentPlatformSupported
    {
        get
        {
            if (SupportedPlatforms.Count == 0) return true; // No restriction
            // Any OS that is neither Windows nor OSX is treated as "linux".
            var current = System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows) ? "windows"
                : System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX) ? "macos" : "linux";
            // List.Contains uses exact, case-sensitive matching, so an entry of "Windows" would
            // not match "windows".
            return SupportedPlatforms.Contains(current);
        }
    }
    /// <summary>
    /// The badge text and HasDiscount both depend only on a positive DiscountPercent.
    /// </summary>
    public string DiscountDisplay => DiscountPercent > 0 ? $"{DiscountPercent}% OFF" : string.Empty;
    public bool HasDiscount => DiscountPercent > 0;
    
    /// <summary>
    /// Setting Status refreshes every status label, color and purchase, trial, install and tier
    /// flag listed here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusDisplay), nameof(StatusBackgroundColor), nameof(StatusForegroundColor), nameof(StatusDisplayText), nameof(CanPurchase), nameof(CanStartTrial), nameof(IsInstalledAndActive), nameof(CanUpgrade), nameof(CanDowngrade))]
    private McpStoreItemStatus _status = McpStoreItemStatus.Available;
    
    /// <summary>
    /// Shown in StatusDisplay as "MMM dd" only while Status is Trial.
    /// </summary>
    [ObservableProperty] private DateTime? _trialExpiresAt;
    [ObservableProperty] private DateTime? _subscriptionExpiresAt;
    
    /// <summary>
    /// Drives the install button text and the install, uninstall and active flags listed here.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInstalling), nameof(InstallButtonText), nameof(CanInstall), nameof(CanUninstall), nameof(IsInstalledAndActive), nameof(CanInstallAfterPurchase))]
    private McpInstallationStatus _installationStatus = McpInstallationStatus.NotInstalled;
    
    /// <summary>
    /// Compared with AvailableVersion as plain strings, so any difference counts as an update, not
    /// only a newer version.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdate), nameof(InstallButtonText), nameof(CanInstall), nameof(VersionDisplay))]
    private string? _installedVersion;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUpdate), nameof(InstallButtonText), nameof(CanInstall), nameof(VersionDisplay))]
    private string? _availableVersion;

    /// <summary>
    /// A fraction formatted with P0, so 0.42 displays as about 42% in the install button.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(InstallButtonText))]
    private double _downloadProgress;
    
    // Tool counts
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToolCountDisplay))]
    private int _totalToolCount;
    
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToolCountDisplay))]
    private int _accessibleToolCount;
    
    /// <summary>
    /// Any positive count makes HasLockedTools true and produces the upgrade prompt in
    /// LockedToolsMessage.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ToolCountDisplay), nameof(LockedToolsMessage), nameof(HasLockedTools))]
    private int _lockedToolCount;
    
    // Category stats for configuration dialog
    [ObservableProperty] private ObservableCollection<McpToolCategorySummary> _categoryStats = new();

    // Machine binding
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLicensedForThisMachine), nameof(CanInstallAfterPurchase), nameof(LicenseBindingMessage))]
    private string? _boundMachineFingerprint;

    // Computed properties - Status
    public string StatusDisplay => Status switch
    {
        McpStoreItemStatus.Available => "Available",
        McpStoreItemStatus.Trial => TrialExpiresAt.HasValue ? $"Trial expires {TrialExpiresAt:MMM dd}" : "Trial Active",
        McpStoreItemStatus.Active => SubscriptionExpiresAt.HasValue ? $"Active until {SubscriptionExpiresAt:MMM dd}" : "Active",
        McpStoreItemStatus.Expired => "Expired",
        McpStoreItemStatus.PendingPayment => "Pending Payment...",
        _ => "Unknown"
    };
    
    /// <summary>
    /// Trial and Active keep their own color even on an unsupported platform; all other states turn
    /// red when the platform is not supported.
    /// </summary>
    public string StatusBackgroundColor => Status switch
    {
        McpStoreItemStatus.Trial => "#FEF3C7",
        McpStoreItemStatus.Active => "#DCFCE7",
        _ => IsCurrentPlatformSupported ? "#EFF6FF" : "#FEE2E2"
    };
    
    public string StatusForegroundColor => Status switch
    {
        McpStoreItemStatus.Trial => "#92400E",
        McpStoreItemStatus.Active => "#166534",
        _ => IsCurrentPlatformSupported ? "#2563EB" : "#DC2626"
    };
    
    /// <summary>
    /// Platform support takes precedence over status, and Expired or PendingPayment fall through to
    /// "Available".
    /// </summary>
    public string StatusDisplayText => !IsCurrentPlatformSupported ? "Incompatible" : Status switch
    {
        McpStoreItemStatus.Available => "Available",
        McpStoreItemStatus.Trial => "Trial",
        McpStoreItemStatus.Active => "Active",
        _ => "Available"
    };
    
    /// <summary>
    /// Expired items may be bought again; Trial, Active and PendingPayment cannot.
    /// </summary>
    public bool CanPurchase => IsAvailable && IsCurrentPlatformSupported && (Status == McpStoreItemStatus.Available || Status == McpStoreItemStatus.Expired);
    /// <summary>
    /// A trial is offered only from the Available state, so an expired item cannot start another
    /// trial.
    /// </summary>
    public bool CanStartTrial => IsAvailable && IsCurrentPlatformSupported && TrialDays > 0 && Status == McpStoreItemStatus.Available;
    
    // Computed properties - Installation
    public bool IsInstalling => InstallationStatus == McpInstallationStatus.Installing || 
                                InstallationStatus == McpInstallationStatus.Updating ||
                                InstallationStatus == McpInstallationStatus.Uninstalling;
    /// <summary>
    /// Needs both versions present; if either is null or empty, no update is reported.
    /// </summary>
    public bool HasUpdate => InstallationStatus == McpInstallationStatus.Installed && 
                             !string.IsNullOrEmpty(AvailableVersion) && 
                             !string.IsNullOrEmpty(InstalledVersion) &&
                             AvailableVersion != InstalledVersion;
    
    /// <summary>
    /// With Installed and differing versions, the button reads "Update" rather than "Installed".
    /// </summary>
    public string InstallButtonText => InstallationStatus switch
    {
        McpInstallationStatus.NotInstalled => "Install",
        McpInstallationStatus.Installing => $"Installing {DownloadProgress:P0}",
        McpInstallationStatus.Installed => HasUpdate ? "Update" : "Installed",
        McpInstallationStatus.UpdateAvailable => "Update Available",
        McpInstallationStatus.Updating => $"Updating {DownloadProgress:P0}",
        McpInstallationStatus.Uninstalling => "Uninstalling...",
        _ => "Install"
    };
    
    /// <summary>
    /// HasUpdate lets an Installed item with a different available version count as installable
    /// again.
    /// </summary>
    public bool CanInstall => InstallationStatus == McpInstallationStatus.NotInstalled || 
                              InstallationStatus == McpInstallationStatus.UpdateAvailable ||
                              HasUpdate;
    /// <summary>
    /// Uninstall is not offered while Installing, Updating or Uninstalling are in progress.
    /// </summary>
    public bool CanUninstall => InstallationStatus == McpInstallationStatus.Installed || 
                                InstallationStatus == McpInstallationStatus.UpdateAvailable;
    
    // Machine binding
    public bool IsLicensedForThisMachine => string.IsNullOrEmpty(BoundMachineFingerprint) || 
                                            BoundMachineFingerprint == McpService.Instance.MachineFingerprint;
    
    /// <summary>
    /// A null or empty bound fingerprint counts as licensed anywhere; otherwise it must equal the
    /// fingerprint held by the shared McpService instance.
    /// </summary>
    public string LicenseBindingMessage => IsLicensedForThisMachine ? "" : "License is bound to another device";
    
    /// <summary>
    /// All four conditions must hold, so a license that is active but bound to another machine
    /// still blocks install.
    /// </summary>
    public bool CanInstallAfterPurchase => IsCurrentPlatformSupported &&
                                           IsLicensedForThisMachine &&
                                           (Status == McpStoreItemStatus.Active || Status == McpStoreItemStatus.Trial) &&
                                           InstallationStatus == McpInstallationStatus.NotInstalled;
    /// <summary>
    /// UpdateAvailable does not count as Installed here, so CanUpgrade and CanDowngrade are false
    /// in that state.
    /// </summary>
    public bool IsInstalledAndActive => (Status == McpStoreItemStatus.Active || Status == McpStoreItemStatus.Trial) &&
                                        InstallationStatus == McpInstallationStatus.Installed;
    /// <summary>
    /// The two flags are exact complements whenever IsInstalledAndActive holds, keyed on the exact
    /// string "professional".
    /// </summary>
    public bool CanUpgrade => IsInstalledAndActive && UserTier != "professional";
    public bool CanDowngrade => IsInstalledAndActive && UserTier == "professional";
    
    // Display strings
    public string VersionDisplay => InstallationStatus == McpInstallationStatus.NotInstalled 
        ? $"v{AvailableVersion}" 
        : HasUpdate ? $"v{InstalledVersion} → v{AvailableVersion}" : $"v{InstalledVersion ?? AvailableVersion}";
    
    public string InstallationStatusDisplay => InstallationStatus switch
    {
        McpInstallationStatus.NotInstalled => "Not Installed",
        McpInstallationStatus.Installing => "Installing...",
        McpInstallationStatus.Installed => "Installed",
        McpInstallationStatus.UpdateAvailable => "Update Available",
        McpInstallationStatus.Updating => "Updating...",
        McpInstallationStatus.Uninstalling => "Uninstalling...",
        _ => "Unknown"
    };
    
    // Display strings for package types
    public string UserTierDisplay => UserTier switch
    {
        "free" => "Free",
        "trial" => "Trial",
        "standard" => "Standard",
        "professional" => "Professional",
        _ => "Free"
    };
    
    /// <summary>
    /// Uses "pro" rather than "professional"; any unrecognised value shows as "Free Edition".
    /// </summary>
    public string InstalledPackageDisplay => InstalledPackageType switch
    {
        "free" => "Free Edition",
        "standard" => "Standard Edition",
        "pro" => "Professional Edition",
        _ => "Free Edition"
    };
    
    // Tool count display
    public string ToolCountDisplay => TotalToolCount > 0 
        ? $"{AccessibleToolCount}/{TotalToolCount} tools accessible" 
        : string.Empty;
    
    /// <summary>
    /// For example, 3 locked tools gives "Upgrade to unlock 3 more tools".
    /// </summary>
    public string LockedToolsMessage => LockedToolCount > 0 
        ? $"Upgrade to unlock {LockedToolCount} more tools" 
        : string.Empty;
    
    public bool HasLockedTools => LockedToolCount > 0;
    
    // Package versioning
    public bool NeedsPackageUpgrade
    {
        // Maps the user tier onto package names: a trial user is entitled to the standard package,
        // and any unknown tier maps to "free".
        get
        {
            // Check if installed package doesn't match highest accessible tier
            var highestTier = UserTier switch
            {
                "professional" => "pro",
                "standard" or "trial" => "standard",
                _ => "free"
            };
            // Only an Installed package is checked, e.g. tier "trial" with package "free" gives
            // "standard" != "free", so this is true.
            return InstallationStatus == McpInstallationStatus.Installed && 
                   InstalledPackageType != highestTier;
        }
    }
    
    /// <summary>
    /// Appends " Edition" to the tier label, e.g. "Package update needed: Standard Edition →
    /// Professional Edition" for tier "professional" with package "standard".
    /// </summary>
    public string PackageUpgradeMessage => NeedsPackageUpgrade 
        ? $"Package update needed: {InstalledPackageDisplay} → {UserTierDisplay} Edition" 
        : string.Empty;
}

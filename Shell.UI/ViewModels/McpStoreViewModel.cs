/*
 * Drives the MCP store screen by combining the product catalog from PurchaseService with local
 * install state and per-machine access tiers from the McpService singleton into McpStoreItem rows.
 * LoadProductsAsync builds the rows, and each row's tier details are filled in later by a
 * background task. Install, uninstall, update and reinstall commands change an item's
 * InstallationStatus around calls to McpService. Purchase, trial, upgrade and downgrade commands
 * call PurchaseService with the machine fingerprint. The shared InstallProgress, InstallStatusText
 * and ErrorMessage properties report the most recent operation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shell.Core.Models;
using Shell.UI.Services;

namespace Shell.UI.ViewModels;

public partial class McpStoreViewModel : ViewModelBase
{
    /// <summary>
    /// Every catalog, purchase, trial and subscription call goes through this service; install
    /// state goes through McpService.Instance instead.
    /// </summary>
    private readonly PurchaseService _purchaseService;
    /// <summary>
    /// Called again at each use rather than cached, so a fingerprint that only becomes available
    /// later is still picked up; the retry loop in LoadToolAccessInfoAsync depends on this.
    /// </summary>
    private readonly Func<string> _getMachineFingerprint;

    /// <summary>
    /// Parameterless constructor for XAML designer
    /// </summary>
    public McpStoreViewModel()
        : this(new PurchaseService(null), () => McpService.Instance.MachineFingerprint) { }

    /// <summary>
    /// The toolkit generates a public Products property from this field, and likewise for each
    /// field below. The same collection instance is kept and only cleared and refilled, so bindings
    /// to it stay valid across reloads.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<McpStoreItem> _products = new();

    [ObservableProperty]
    private McpStoreItem? _selectedProduct;

    /// <summary>
    /// True only while LoadProductsAsync is running. It is reset in its finally block, even when
    /// loading fails.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>
    /// Optional. A blank or whitespace value is sent to the trial service as null.
    /// </summary>
    [ObservableProperty]
    private string _userEmail = string.Empty;

    [ObservableProperty]
    private bool _isYearlyBilling;

    /// <summary>
    /// Selected subscription tier (standard or professional)
    /// </summary>
    [ObservableProperty]
    private string _selectedTier = "standard";

    /// <summary>
    /// Set by a successful PurchaseAsync and cleared only when CheckPaymentStatusAsync sees a
    /// "paid" status. While it is empty, the check does nothing.
    /// </summary>
    [ObservableProperty]
    private string? _pendingSessionId;

    /// <summary>
    /// True during PurchaseAsync and StartTrialAsync, and cleared in their finally blocks.
    /// </summary>
    [ObservableProperty]
    private bool _isPurchasing;

    /// <summary>
    /// Shared by every install path and reset to 0 when each one ends, so it reflects only the
    /// latest operation.
    /// </summary>
    [ObservableProperty]
    private double _installProgress;

    [ObservableProperty]
    private string? _installStatusText;

    public McpStoreViewModel(
        PurchaseService purchaseService,
        Func<string> getMachineFingerprint)
    {
        // The two dependencies are stored before the load starts because LoadProductsAsync uses
        // both of them immediately.
        _purchaseService = purchaseService;
        _getMachineFingerprint = getMachineFingerprint;

        // Load products on construction (fire and forget)
        _ = LoadProductsAsync();
    }

    /// <summary>
    /// The toolkit generates LoadProductsCommand from this method by dropping the Async suffix. The
    /// constructor also calls it directly.
    /// </summary>
    [RelayCommand]
    public async Task LoadProductsAsync()
    {
        // Set before the first await, so a fire-and-forget call from the constructor shows the
        // loading state at once.
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            var products = await _purchaseService.GetAvailableProductsAsync();

            var items = new List<McpStoreItem>();
            var mcpService = McpService.Instance;
            // Read once for the whole batch. Each item's access task retries on its own if this
            // value is still empty.
            var fingerprint = _getMachineFingerprint();

            foreach (var product in products)
            {
                var item = new McpStoreItem
                {
                    Id = product.Id,
                    Name = product.Name,
                    Description = product.Description,
                    MonthlyPrice = product.MonthlyPrice,
                    YearlyPrice = product.YearlyPrice,
                    StandardYearlyPrice = product.StandardYearlyPrice,
                    ProYearlyPrice = product.ProYearlyPrice,
                    TrialDays = product.TrialDays,
                    IsAvailable = product.IsAvailable,
                    AvailableVersion = product.Version,
                    YearlySavingsPercent = product.YearlySavingsPercent,
                    DiscountPercent = product.DiscountPercent,
                    SupportedPlatforms = product.SupportedPlatforms,
                    Features = product.Features,
                    ToolCount = product.ToolCount
                };

                // Check if MCP is installed
                var installed = await mcpService.GetInstalledMcpAsync(product.Id);
                // A missing install record yields NotInstalled. An install record without a
                // package type is treated as "free".
                if (installed != null)
                {
                    item.InstalledVersion = installed.InstalledVersion;
                    item.InstalledPackageType = installed.InstalledPackageType ?? "free";

                    // Check for updates
                    if (installed.InstalledVersion != product.Version)
                    {
                        // This is plain string inequality, so any difference counts, e.g.
                        // installed "1.2.0" against catalog "1.10.0", and also an installed
                        // version that is newer than the catalog's.
                        item.InstallationStatus = McpInstallationStatus.UpdateAvailable;
                    }
                    else
                    {
                        item.InstallationStatus = McpInstallationStatus.Installed;
                    }
                }
                else
                {
                    item.InstallationStatus = McpInstallationStatus.NotInstalled;
                }

                // For MCPs, load tiered access info if user is authenticated
                // This sets the item status to Active/Trial if they have access
                _ = LoadToolAccessInfoAsync(item, fingerprint);

                // Items are added before their access task finishes, so tier fields may be filled
                // in on these same instances after they are already in Products.
                items.Add(item);
            }

            // Products is cleared and refilled in place in one step on the UI thread, so neither a
            // load on another thread nor an overlapping reload changes it elsewhere or mixes items.
            await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() =>
            {
                Products.Clear();
                foreach (var item in items)
                    Products.Add(item);
            });
        }
        catch (Exception ex)
        {
            // Only the message is recorded; Products keeps whatever it held before the failed
            // load.
            ErrorMessage = $"Failed to load products: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Loads tool access information for an MCP and updates the item with tier stats
    /// </summary>
    private async Task LoadToolAccessInfoAsync(McpStoreItem item, string fingerprint)
    {
        try
        {
            // Retry a few times if fingerprint not ready
            var retries = 0;
            // Waits at most 10 × 500 ms, about 5 seconds, for each item. Because these tasks are
            // started per item, the waits run in parallel rather than one after another.
            while (string.IsNullOrEmpty(fingerprint) && retries < 10)
            {
                await Task.Delay(500);
                fingerprint = _getMachineFingerprint();
                retries++;
            }

            // When no fingerprint is available, the item keeps the status that LoadProductsAsync
            // gave it.
            if (string.IsNullOrEmpty(fingerprint))
            {
                // Not authenticated or fingerprint not available - leave default status
                return;
            }

            var accessResponse = await McpService.Instance.GetAccessibleToolsAsync(item.Id, fingerprint);
            // A null response means no access, and the item's fields stay unchanged.
            if (accessResponse == null)
            {
                // User doesn't have access to this MCP - leave default status
                return;
            }

            // Store tier info
            item.UserTier = accessResponse.UserTier;
            item.BoundMachineFingerprint = accessResponse.BoundMachineFingerprint;
            // Stats is dereferenced without a check, so any exception here is absorbed by the
            // catch below.
            item.TotalToolCount = accessResponse.Stats.Total;
            item.AccessibleToolCount = accessResponse.Stats.Accessible;
            item.LockedToolCount = accessResponse.Stats.Locked;

            // Update status based on tier - user has access
            item.Status = accessResponse.UserTier switch
            {
                "professional" or "standard" => McpStoreItemStatus.Active,
                "trial" => McpStoreItemStatus.Trial,
                _ => McpStoreItemStatus.Available
            };

            // Update category stats with required tier
            item.CategoryStats.Clear();
            // Stats are cleared first, so a response without CategoryStats leaves the item with an
            // empty list.
            if (accessResponse.CategoryStats != null)
            {
                foreach (var (category, stats) in accessResponse.CategoryStats)
                {
                    // Find required tier for this category from tools
                    var requiredTier = "standard";
                    // A category counts as locked only when none of its tools are accessible.
                    // Partly accessible categories keep "standard".
                    if (stats.Accessible == 0)
                    {
                        // All tools locked - derive the tier from the category's tools
                        requiredTier = accessResponse.Tools
                            .Where(t => t.Category == category)
                            .Select(t => t.Tier)
                            .Max() ?? "standard";
                    }

                    item.CategoryStats.Add(new McpToolCategorySummary
                    {
                        Category = category,
                        TotalCount = stats.Total,
                        AccessibleCount = stats.Accessible,
                        LockedCount = stats.Locked,
                        RequiredTier = requiredTier
                    });
                }
            }
        }
        catch (Exception)
        {
            // Failed to load access info - leave default status
        }
    }

    /// <summary>
    /// The item parameter comes from a row binding. When it is null, the current selection is used
    /// instead.
    /// </summary>
    [RelayCommand]
    public async Task InstallMcpAsync(McpStoreItem? item)
    {
        item ??= SelectedProduct;
        if (item == null)
        {
            ErrorMessage = "Please select an MCP to install";
            return;
        }

        ErrorMessage = null;

        try
        {
            item.InstallationStatus = McpInstallationStatus.Installing;
            InstallStatusText = $"Installing {item.Name}...";

            // Progress<T> captures the synchronization context at construction and posts each
            // report through it. Each report updates both the shared bar and the item's own bar.
            var progress = new Progress<double>(p =>
            {
                InstallProgress = p;
                item.DownloadProgress = p;
            });

            var result = await McpService.Instance.InstallMcpAsync(item.Id, progress);

            if (result.Success)
            {
                item.InstallationStatus = McpInstallationStatus.Installed;
                // When the service returns no installed record, the catalog version is assumed to
                // be the one that was installed.
                item.InstalledVersion = result.InstalledMcp?.InstalledVersion ?? item.AvailableVersion;
                InstallStatusText = $"{item.Name} installed successfully!";
                // Clear status after delay
                _ = Task.Delay(3000).ContinueWith(_ =>
                {
                    // Posted to the UI thread after 3 seconds. The text is cleared only if it
                    // still contains "successfully", so a newer message from a later operation is
                    // kept.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        if (InstallStatusText?.Contains("successfully") == true)
                            InstallStatusText = null;
                    });
                });
            }
            else
            {
                // Revert to NotInstalled so user can retry
                item.InstallationStatus = McpInstallationStatus.NotInstalled;
                // A failure always reverts to NotInstalled, even when this install was started as
                // an update.
                ErrorMessage = result.Error ?? "Installation failed";
                InstallStatusText = null;
            }
        }
        catch (Exception ex)
        {
            item.InstallationStatus = McpInstallationStatus.NotInstalled;
            ErrorMessage = $"Installation failed: {ex.Message}";
            InstallStatusText = null;
        }
        finally
        {
            // Only the shared bar is reset here; item.DownloadProgress keeps the last value that
            // was reported.
            InstallProgress = 0;
        }
    }

    [RelayCommand]
    public async Task UninstallMcpAsync(McpStoreItem? item)
    {
        item ??= SelectedProduct;
        if (item == null)
        {
            ErrorMessage = "Please select an MCP to uninstall";
            return;
        }

        ErrorMessage = null;

        try
        {
            item.InstallationStatus = McpInstallationStatus.Uninstalling;
            InstallStatusText = $"Uninstalling {item.Name}...";

            // The call reports only a bool with no progress. On failure the item goes back to
            // Installed, and the success text is not cleared automatically.
            var success = await McpService.Instance.UninstallMcpAsync(item.Id);

            if (success)
            {
                item.InstallationStatus = McpInstallationStatus.NotInstalled;
                item.InstalledVersion = null;
                InstallStatusText = $"{item.Name} uninstalled successfully!";
            }
            else
            {
                item.InstallationStatus = McpInstallationStatus.Installed;
                ErrorMessage = "Uninstallation failed";
                InstallStatusText = null;
            }
        }
        catch (Exception ex)
        {
            item.InstallationStatus = McpInstallationStatus.Installed;
            ErrorMessage = $"Uninstallation failed: {ex.Message}";
            InstallStatusText = null;
        }
    }

    [RelayCommand]
    public async Task UpdateMcpAsync(McpStoreItem? item)
    {
        item ??= SelectedProduct;
        if (item == null)
        {
            ErrorMessage = "Please select an MCP to update";
            return;
        }

        ErrorMessage = null;

        // InstallMcpAsync sets Installing and its own status text as soon as it runs, so this
        // Updating state lasts only until that call begins.
        item.InstallationStatus = McpInstallationStatus.Updating;
        InstallStatusText = $"Updating {item.Name}...";

        // Reinstall to update
        await InstallMcpAsync(item);
    }

    [RelayCommand]
    public async Task PurchaseAsync()
    {
        if (SelectedProduct == null)
        {
            ErrorMessage = "Please select a product";
            return;
        }

        IsPurchasing = true;
        ErrorMessage = null;

        try
        {
            // The period is always "yearly", and the tier comes from SelectedTier as set by
            // SelectStandard or SelectPro.
            var request = new PurchaseRequest
            {
                McpProductId = SelectedProduct.Id,
                Period = "yearly",
                Tier = SelectedTier,
                MachineFingerprint = _getMachineFingerprint()
            };

            var result = await _purchaseService.StartPurchaseAsync(request);

            if (result.Success)
            {
                // The session id is what makes later calls to CheckPaymentStatusAsync do anything.
                PendingSessionId = result.SessionId;
                SelectedProduct.Status = McpStoreItemStatus.PendingPayment;
            }
            else
            {
                ErrorMessage = result.Error;
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Purchase failed: {ex.Message}";
        }
        finally
        {
            IsPurchasing = false;
        }
    }

    [RelayCommand]
    public async Task StartTrialAsync()
    {
        if (SelectedProduct == null)
        {
            ErrorMessage = "Please select a product";
            return;
        }

        IsPurchasing = true;
        ErrorMessage = null;

        try
        {
            var result = await _purchaseService.StartTrialAsync(
                SelectedProduct.Id,
                _getMachineFingerprint(),
                string.IsNullOrWhiteSpace(UserEmail) ? null : UserEmail);

            if (result.Success)
            {
                SelectedProduct.Status = McpStoreItemStatus.Trial;
                SelectedProduct.TrialExpiresAt = result.ExpiresAt;
            }
            else
            {
                ErrorMessage = result.Error ?? "Failed to start trial";
            }
        }
        catch (Exception ex)
        {
            ErrorMessage = $"Trial start failed: {ex.Message}";
        }
        finally
        {
            IsPurchasing = false;
        }
    }

    [RelayCommand]
    public async Task CheckPaymentStatusAsync()
    {
        // Meant to be called repeatedly. Any status other than "paid" keeps the session pending
        // for the next poll.
        if (string.IsNullOrEmpty(PendingSessionId)) return;

        try
        {
            var status = await _purchaseService.CheckSessionStatusAsync(PendingSessionId);
            if (status?.PaymentStatus == "paid")
            {
                // Marks whichever product is selected at the time of the check, not one that was
                // recorded at purchase time.
                if (SelectedProduct != null)
                {
                    SelectedProduct.Status = McpStoreItemStatus.Active;
                }
                PendingSessionId = null;
            }
        }
        catch
        {
            // Ignore - will retry on next check
        }
    }

    [RelayCommand]
    public void SelectStandard()
    {
        // These tier strings match the ones that LoadToolAccessInfoAsync maps to Active.
        SelectedTier = "standard";
    }

    [RelayCommand]
    public void SelectPro()
    {
        SelectedTier = "professional";
    }

    [RelayCommand]
    public async Task UpgradeAsync()
    {
        if (SelectedProduct == null) return;

        ErrorMessage = null;
        InstallStatusText = "Upgrading to Professional...";

        // The service call is not wrapped in try/catch here. Its message, when present, takes the
        // place of the default text.
        var (success, message) = await _purchaseService.UpgradeSubscriptionAsync(
            _getMachineFingerprint(),
            SelectedProduct.Id);

        if (success)
        {
            InstallStatusText = message ?? "Successfully upgraded to Professional!";
            // This local tier value lasts only until the reload at the end of
            // UpdatePackageForTierChangeAsync replaces Products with freshly built items.
            SelectedProduct.UserTier = "professional";

            // Upgrade package to Pro version after successful subscription change
            await UpdatePackageForTierChangeAsync(SelectedProduct);
        }
        else
        {
            ErrorMessage = message ?? "Failed to upgrade. Please try again.";
            InstallStatusText = null;
        }
    }

    [RelayCommand]
    public async Task ManageSubscriptionAsync()
    {
        await _purchaseService.OpenCustomerPortalAsync(_getMachineFingerprint());
    }

    [RelayCommand]
    public async Task DowngradeAsync()
    {
        if (SelectedProduct == null) return;

        ErrorMessage = null;
        InstallStatusText = "Downgrading to Standard...";

        // Mirrors UpgradeAsync with the standard tier.
        var (success, message) = await _purchaseService.DowngradeSubscriptionAsync(
            _getMachineFingerprint(),
            SelectedProduct.Id);

        if (success)
        {
            InstallStatusText = message ?? "Successfully downgraded to Standard!";
            SelectedProduct.UserTier = "standard";

            // Downgrade package to Standard version after successful subscription change
            await UpdatePackageForTierChangeAsync(SelectedProduct);
        }
        else
        {
            ErrorMessage = message ?? "Failed to downgrade. Please try again.";
            InstallStatusText = null;
        }
    }

    /// <summary>
    /// Update/reinstall MCP package after tier change to download the new package
    /// </summary>
    private async Task UpdatePackageForTierChangeAsync(McpStoreItem item)
    {
        try
        {
            InstallStatusText = "Updating package for new tier...";
            // The entitlement has already changed when this runs, so a failure here reports only
            // an error and does not roll back the tier.
            item.InstallationStatus = McpInstallationStatus.Updating;

            var progress = new Progress<double>(p =>
            {
                InstallProgress = p;
                item.DownloadProgress = p;
            });

            // Uninstall current version first
            await McpService.Instance.UninstallMcpAsync(item.Id);

            // Install new tier package
            var result = await McpService.Instance.InstallMcpAsync(item.Id, progress);

            if (result.Success)
            {
                item.InstallationStatus = McpInstallationStatus.Installed;
                InstallStatusText = "Package updated successfully!";
            }
            else
            {
                // Package install failed, but entitlement was updated
                ErrorMessage = result.Error;
            }
        }
        catch (Exception ex)
        {
            // Package install failed, but entitlement was updated
            ErrorMessage = $"Failed to update package: {ex.Message}";
        }
        finally
        {
            InstallProgress = 0;
            // Runs on both success and failure, rebuilding every item's install and tier state
            // from the services. It also clears and resets IsLoading and ErrorMessage at its
            // start.
            await LoadProductsAsync(); // Reload to get updated status
        }
    }

    [RelayCommand]
    public async Task ReinstallMcpAsync(McpStoreItem? item)
    {
        item ??= SelectedProduct;
        if (item == null) return;

        ErrorMessage = null;
        // Set before the try, so the item shows Installing during the uninstall step as well.
        item.InstallationStatus = McpInstallationStatus.Installing;
        InstallStatusText = $"Reinstalling {item.Name}...";

        try
        {
            // Uninstall first
            await McpService.Instance.UninstallMcpAsync(item.Id);

            // Reinstall
            var progress = new Progress<double>(p =>
            {
                InstallProgress = p;
                item.DownloadProgress = p;
            });

            var result = await McpService.Instance.InstallMcpAsync(item.Id, progress);

            if (result.Success)
            {
                item.InstallationStatus = McpInstallationStatus.Installed;
                item.InstalledVersion = result.InstalledMcp?.InstalledVersion ?? item.AvailableVersion;
                InstallStatusText = $"{item.Name} reinstalled successfully!";
            }
            else
            {
                item.InstallationStatus = McpInstallationStatus.NotInstalled;
                ErrorMessage = result.Error ?? "Reinstall failed";
                // Unlike InstallMcpAsync, a failure leaves a status text in place, and the
                // exception path below shows only the raw exception message.
                InstallStatusText = $"Failed to reinstall {item.Name}";
            }
        }
        catch (Exception ex)
        {
            item.InstallationStatus = McpInstallationStatus.NotInstalled;
            ErrorMessage = ex.Message;
            InstallStatusText = $"Error reinstalling {item.Name}";
        }
        finally
        {
            InstallProgress = 0;
        }
    }
}

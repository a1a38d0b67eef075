/*
 * Drives the main shell window: it mirrors the MCP service's active and total counts into a status
 * text and colour, reduces all license statuses to one label, and swaps the current page as
 * navigation changes. Count changes on the MCP service raise notifications for the two computed
 * properties, and license StatusChanged events re-query every status asynchronously. Selecting a
 * navigation item builds a new page by reflection, while the store and settings commands set the
 * page directly and clear the selection.
 */
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Shell.Core.Interfaces;
using Shell.UI.Services;

namespace Shell.UI.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    private readonly McpService _mcpService;
    private readonly MultiLicenseManagerService _licenseManager;

    /// <summary>
    /// Green once at least one MCP is active, gray at zero.
    /// </summary>
    public IBrush ServiceStatusColor => _mcpService.ActiveMcpCount > 0
        ? Brushes.LimeGreen
        : Brushes.Gray;

    public string StatusText => $"{_mcpService.ActiveMcpCount}/{_mcpService.TotalMcpCount} MCPs Active";

    [ObservableProperty] private ObservableCollection<NavigationItemViewModel> _navigationItems = new();
    [ObservableProperty] private NavigationItemViewModel? _selectedNavigationItem;
    [ObservableProperty] private ViewModelBase? _currentPage;
    [ObservableProperty] private string _licenseStatusText = "Free";
    
    public MainWindowViewModel(MultiLicenseManagerService? licenseManager = null)
    {
        _mcpService = McpService.Instance;
        _licenseManager = licenseManager ?? new MultiLicenseManagerService();

        // Subscribe to MCP count changes to update status indicator
        _mcpService.PropertyChanged += (s, e) =>
        {
            // The active and the total count both refresh StatusText.
            if (e.PropertyName is nameof(McpService.ActiveMcpCount) or nameof(McpService.TotalMcpCount))
            {
                // Both properties are computed without a backing field, so bindings refresh only
                // through these explicit notifications.
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(ServiceStatusColor));
            }
        };

        // Subscribe to license status changes
        _licenseManager.StatusChanged += (s, e) => UpdateLicenseStatus();

        InitializeNavigation();
        UpdateLicenseStatusAsync();
    }

    private async Task UpdateLicenseStatusAsync()
    {
        var statuses = await _licenseManager.GetAllMcpStatusesAsync();
        UpdateLicenseStatusFromStatuses(statuses);
    }

    private void UpdateLicenseStatus()
    {
        // Fire and forget - we don't need to await this
        _ = UpdateLicenseStatusAsync();
    }

    private void UpdateLicenseStatusFromStatuses(IReadOnlyList<McpLicenseStatus> statuses)
    {
        // An unexpired license outranks an unexpired trial, so one licensed MCP plus one trial MCP
        // yields "Licensed".
        var hasLicense = statuses.Any(s => s.IsLicensed && !s.IsExpired);
        var hasTrial = statuses.Any(s => s.IsInTrial && !s.IsExpired);

        if (hasLicense)
        {
            LicenseStatusText = "Licensed";
        }
        else if (hasTrial)
        {
            var trialStatus = statuses.FirstOrDefault(s => s.IsInTrial && !s.IsExpired);
            // Only the first unexpired trial's days are shown; since hasTrial is true, a match
            // exists here.
            LicenseStatusText = $"Trial ({trialStatus?.DaysRemaining ?? 0} days)";
        }
        else
        {
            LicenseStatusText = "Free";
        }
    }
    
    private void InitializeNavigation()
    {
        RebuildNavigation();
        SelectedNavigationItem = NavigationItems.FirstOrDefault();
    }

    private void RebuildNavigation()
    {
        // The selection is kept by title so the rebuilt list can reselect its matching item, else
        // the first one.
        var selected = SelectedNavigationItem?.Title;

        var items = new List<NavigationItemViewModel>
        {
            new("MCPs", typeof(McpsViewModel)),
        };

        NavigationItems = new ObservableCollection<NavigationItemViewModel>(items);

        SelectedNavigationItem = NavigationItems.FirstOrDefault(n => n.Title == selected)
                                 ?? NavigationItems.FirstOrDefault();
    }
    
    partial void OnSelectedNavigationItemChanged(NavigationItemViewModel? value)
    {
        if (value?.ViewModelType != null)
        {
            // Each selection creates a fresh page instance, so page state is lost when switching;
            // the type needs a public parameterless constructor.
            CurrentPage = (ViewModelBase)Activator.CreateInstance(value.ViewModelType)!;
        }
    }

    [RelayCommand]
    private void NavigateToStore()
    {
        CurrentPage = new McpStoreViewModel();
        // Clearing the selection leaves CurrentPage as set, because the change handler ignores a
        // null item.
        SelectedNavigationItem = null; // Deselect nav item when going to store
    }

    [RelayCommand]
    private void NavigateToSettings()
    {
        CurrentPage = new SettingsViewModel();
        SelectedNavigationItem = null;
    }
}

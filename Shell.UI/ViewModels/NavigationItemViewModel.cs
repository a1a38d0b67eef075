/*
 * Pairs a display title with the page view-model type that the main window creates when this item
 * is selected.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Shell.UI.ViewModels;

public partial class NavigationItemViewModel : ViewModelBase
{
    public Type ViewModelType { get; }
    [ObservableProperty] private string _title;
    
    public NavigationItemViewModel(string title, Type viewModelType)
    {
        _title = title;
        ViewModelType = viewModelType;
    }
}

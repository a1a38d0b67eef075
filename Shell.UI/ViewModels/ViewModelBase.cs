using CommunityToolkit.Mvvm.ComponentModel;

namespace Shell.UI.ViewModels;

/// <summary>
/// Base view model class using CommunityToolkit.Mvvm
/// </summary>
public abstract class ViewModelBase : ObservableObject
{
}

using Avalonia.Controls;

namespace Shell.UI.Views;

public partial class SettingsView : UserControl
{
    /// <summary>
    /// Builds the tree from SettingsView.axaml; DataContext must be SettingsViewModel.
    /// </summary>
    public SettingsView()
    {
        InitializeComponent();
    }
}

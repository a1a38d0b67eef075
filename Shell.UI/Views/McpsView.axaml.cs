using Avalonia.Controls;

namespace Shell.UI.Views;

public partial class McpsView : UserControl
{
    /// <summary>
    /// Builds the tree from McpsView.axaml; DataContext must be McpsViewModel.
    /// </summary>
    public McpsView()
    {
        InitializeComponent();
    }
}

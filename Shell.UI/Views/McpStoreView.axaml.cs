/*
 * Avalonia user control whose layout is defined in paired XAML.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace Shell.UI.Views;

public partial class McpStoreView : UserControl
{
    public McpStoreView()
    {
        // Builds the XAML content; child controls exist only afterward.
        InitializeComponent();
    }
}

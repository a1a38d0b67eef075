using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Shell.Core.Models;

namespace Shell.UI.Services;

/// <summary>
/// Observable tool of an MCP, read from its tools.json; tier and lock come from the server's
/// accessible-tools answer.
/// </summary>
public partial class ToolDefinition : ObservableObject
{
    [ObservableProperty]
    private string _id = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _category = string.Empty;

    [ObservableProperty]
    private string _description = string.Empty;

    [ObservableProperty]
    private bool _isEnabled;

    /// <summary>
    /// Whether the user's tier does not reach this tool
    /// </summary>
    [ObservableProperty]
    private bool _isLocked;

    [ObservableProperty]
    private ToolTier _tier;

    [ObservableProperty]
    private ToolTier _requiredTier;

    /// <summary>
    /// Whether the help with the parameters is shown
    /// </summary>
    [ObservableProperty]
    private bool _isHelpExpanded;

    [ObservableProperty]
    private ObservableCollection<ParameterDefinition> _parameters = new();
}

/// <summary>
/// A tool parameter shown in the tool help
/// </summary>
public class ParameterDefinition
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
    public string DefaultValue { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool IsRequired { get; set; }
}

namespace Shell.UI.ViewModels;

/// <summary>
/// Display states for the MCP store per-item button.
/// </summary>
public enum McpStoreItemStatus
{
    /// <summary>No subscription, no trial used.</summary>
    Available,

    /// <summary>Trial in progress.</summary>
    Trial,

    /// <summary>Active subscription.</summary>
    Active,

    /// <summary>Subscription expired.</summary>
    Expired,

    /// <summary>Payment created, waiting for completion.</summary>
    PendingPayment,
}

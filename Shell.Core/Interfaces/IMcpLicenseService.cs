namespace Shell.Core.Interfaces;

/// <summary>
/// Service for per-MCP license management via MCP Manager v2 API.
/// Each MCP has its own license (ipman_01xxx, hdhb_01xxx, etc.)
/// </summary>
public interface IMcpLicenseService
{
    /// <summary>
    /// Event raised when any MCP license status changes.
    /// </summary>
    event EventHandler<McpLicenseStatusChangedEventArgs>? McpLicenseChanged;

    /// <summary>
    /// Gets license status for a specific MCP.
    /// </summary>
    /// <param name="mcpProductId">MCP product ID (e.g., "ipman", "hdhb").</param>
    McpLicenseStatus GetLicenseStatus(string mcpProductId);

    /// <summary>
    /// Gets license status for all installed MCPs.
    /// </summary>
    IReadOnlyDictionary<string, McpLicenseStatus> GetAllLicenses();

    /// <summary>
    /// Activates a license for a specific MCP.
    /// </summary>
    /// <param name="mcpProductId">MCP product ID (e.g., "ipman", "hdhb").</param>
    /// <param name="licenseKey">License key starting with mcp_id (e.g., "ipman_01xxx").</param>
    /// <returns>Activation result.</returns>
    Task<ActivationResult> ActivateAsync(string mcpProductId, string licenseKey);

    /// <summary>
    /// Starts a 14-day trial for a specific MCP.
    /// </summary>
    /// <param name="mcpProductId">MCP product ID.</param>
    /// <returns>True if trial started successfully.</returns>
    Task<bool> StartTrialAsync(string mcpProductId);

    /// <summary>
    /// Verifies a trial from a previous session.
    /// </summary>
    /// <param name="mcpProductId">MCP product ID.</param>
    /// <returns>Trial days remaining, or 0 if no valid trial.</returns>
    Task<int> VerifyTrialAsync(string mcpProductId);

    /// <summary>
    /// Forces online verification for an MCP license.
    /// </summary>
    /// <param name="mcpProductId">MCP product ID.</param>
    Task<bool> VerifyOnlineAsync(string mcpProductId);

    /// <summary>
    /// Deactivates a license for an MCP.
    /// </summary>
    /// <param name="mcpProductId">MCP product ID.</param>
    Task DeactivateAsync(string mcpProductId);

    /// <summary>
    /// Checks if a specific feature is enabled for an MCP.
    /// </summary>
    /// <param name="mcpProductId">MCP product ID.</param>
    /// <param name="featureId">Feature identifier (e.g., "ip_blocking").</param>
    bool IsFeatureEnabled(string mcpProductId, string featureId);

    /// <summary>
    /// Refreshes license status for all MCPs from v2 API.
    /// </summary>
    Task RefreshAllAsync();
}

/// <summary>
/// License status for a single MCP.
/// </summary>
public class McpLicenseStatus
{
    /// <summary>MCP product ID (e.g., "ipman").</summary>
    public string McpProductId { get; set; } = string.Empty;

    /// <summary>MCP display name (e.g., "IP Manager").</summary>
    public string McpName { get; set; } = string.Empty;

    /// <summary>Whether a valid license is active.</summary>
    public bool IsLicensed { get; set; }

    /// <summary>Whether currently in trial period.</summary>
    public bool IsInTrial { get; set; }

    /// <summary>Whether the license is expired.</summary>
    public bool IsExpired { get; set; }

    /// <summary>Whether the license is locked (payment issue).</summary>
    public bool IsLocked { get; set; }

    /// <summary>Lock reason if locked.</summary>
    public string? LockReason { get; set; }

    /// <summary>Masked license key (e.g., "ipman_****xxxx").</summary>
    public string? MaskedLicenseKey { get; set; }

    /// <summary>License expiration date.</summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>Days remaining until expiration.</summary>
    public int? DaysRemaining { get; set; }

    /// <summary>Plan type (trial, monthly, yearly, lifetime).</summary>
    public string? Plan { get; set; }

    /// <summary>Last successful online verification.</summary>
    public DateTime? LastOnlineVerified { get; set; }

    /// <summary>Days since last online verification.</summary>
    public int OfflineDays { get; set; }

    /// <summary>Whether user can start a trial.</summary>
    public bool CanStartTrial { get; set; }

    /// <summary>Whether online check is required.</summary>
    public bool NeedsOnlineVerification { get; set; }
}

/// <summary>
/// Event arguments for MCP license changes.
/// </summary>
public class McpLicenseStatusChangedEventArgs : EventArgs
{
    /// <summary>MCP product ID that changed.</summary>
    public string McpProductId { get; set; } = string.Empty;

    /// <summary>Previous status.</summary>
    public McpLicenseStatus? OldStatus { get; set; }

    /// <summary>New status.</summary>
    public McpLicenseStatus NewStatus { get; set; } = new();

    /// <summary>Type of change.</summary>
    public LicenseChangeType ChangeType { get; set; }
}

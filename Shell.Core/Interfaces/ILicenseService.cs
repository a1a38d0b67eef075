/*
 * Declares license operations (machine code, license info, key activation, deactivation and
 * tier-availability checks) plus a LicenseChanged event carrying LicenseInfo.
 */
using Shell.Core.Models;

namespace Shell.Core.Interfaces;

/// <summary>
/// Service for license validation and trial management.
/// Shell-level licensing is separate from per-MCP licensing.
/// </summary>
public interface ILicenseService
{
    /// <summary>
    /// Event raised when license status changes.
    /// </summary>
    event EventHandler<LicenseInfo>? LicenseChanged;

    /// <summary>
    /// Gets current license information.
    /// </summary>
    LicenseInfo CurrentLicense { get; }

    /// <summary>
    /// Validates current license status.
    /// </summary>
    Task<LicenseInfo> ValidateAsync();

    /// <summary>
    /// Activates a license key.
    /// </summary>
    /// <param name="licenseKey">The license key to activate.</param>
    /// <returns>Activation result.</returns>
    Task<ActivationResult> ActivateAsync(string licenseKey);

    /// <summary>
    /// Starts a trial period.
    /// </summary>
    /// <returns>True if trial started successfully.</returns>
    Task<bool> StartTrialAsync();

    /// <summary>
    /// Gets remaining trial days.
    /// </summary>
    int TrialDaysRemaining { get; }

    /// <summary>
    /// Checks if a feature is enabled for current license.
    /// </summary>
    /// <param name="featureId">Feature identifier.</param>
    /// <returns>True if feature is enabled.</returns>
    bool IsFeatureEnabled(string featureId);

    /// <summary>
    /// Gets the enabled features for current license.
    /// </summary>
    IReadOnlySet<string> GetEnabledFeatures();

    /// <summary>
    /// Gets the current license tier for an MCP.
    /// </summary>
    /// <param name="mcpProductId">MCP product ID (e.g., "ipman", "hdhb").</param>
    LicenseTier GetMcpTier(string mcpProductId);

    /// <summary>
    /// Checks if installing a new MCP is allowed.
    /// </summary>
    /// <param name="currentInstalledCount">Currently installed paid MCPs.</param>
    /// <returns>True if more MCPs can be installed.</returns>
    Task<InstallationCheckResult> CanInstallMcpAsync(int currentInstalledCount);

    string GetMachineCode();
    Task<LicenseInfo> GetLicenseInfoAsync();
    Task<bool> DeactivateAsync();
    bool IsFeatureAvailable(LicenseTier requiredTier);
}

/// <summary>
/// License information.
/// </summary>
public record LicenseInfo
{
    /// <summary>Whether the license is valid.</summary>
    public bool IsValid { get; init; }

    /// <summary>License tier.</summary>
    public LicenseTier Tier { get; init; }

    /// <summary>License expiration date.</summary>
    public DateTime? ExpiresAt { get; init; }

    /// <summary>Days remaining (for trial).</summary>
    public int? DaysRemaining { get; init; }

    /// <summary>User name the license is issued to.</summary>
    public string? LicensedTo { get; init; }

    /// <summary>License key (masked for display).</summary>
    public string? LicenseKey { get; init; }

    /// <summary>Error message if validation failed.</summary>
    public string? ErrorMessage { get; init; }

    /// <summary>Creates an invalid license info.</summary>
    public static LicenseInfo Invalid(string message) => new()
    {
        IsValid = false,
        Tier = LicenseTier.Trial,
        ErrorMessage = message
    };

    /// <summary>Creates a trial license info.</summary>
    public static LicenseInfo Trial(int daysRemaining) => new()
    {
        IsValid = true,
        Tier = LicenseTier.Trial,
        DaysRemaining = daysRemaining
    };
}

/// <summary>
/// Result of license activation.
/// </summary>
public record ActivationResult(bool Success, string Message, LicenseInfo? LicenseInfo = null);

/// <summary>
/// Result of installation permission check.
/// </summary>
public class InstallationCheckResult
{
    /// <summary>Whether installation is allowed.</summary>
    public bool Allowed { get; set; }

    /// <summary>Reason message (success or failure explanation).</summary>
    public string Reason { get; set; } = string.Empty;

    /// <summary>Whether this is a trial installation.</summary>
    public bool IsInTrial { get; set; }

    /// <summary>Trial days remaining (if in trial).</summary>
    public int? TrialDaysRemaining { get; set; }

    /// <summary>Whether the user can start a trial.</summary>
    public bool CanStartTrial { get; set; }

    /// <summary>Whether a purchase is required.</summary>
    public bool RequiresPurchase { get; set; }

    /// <summary>License expiration date (for subscriptions).</summary>
    public DateTime? ExpiresAt { get; set; }

    /// <summary>Whether online verification is required.</summary>
    public bool RequiresOnlineVerification { get; set; }

    /// <summary>Whether in offline grace period.</summary>
    public bool IsInGracePeriod { get; set; }

    /// <summary>Grace period days remaining.</summary>
    public int? GracePeriodDaysRemaining { get; set; }

    /// <summary>Creates an allowed result.</summary>
    public static InstallationCheckResult Allow(string reason = "Licensed") =>
        new() { Allowed = true, Reason = reason };

    /// <summary>Creates an allowed trial result.</summary>
    public static InstallationCheckResult AllowTrial(int daysRemaining) =>
        new()
        {
            Allowed = true,
            Reason = $"Trial: {daysRemaining} days remaining",
            IsInTrial = true,
            TrialDaysRemaining = daysRemaining
        };

    /// <summary>Creates a denied result.</summary>
    public static InstallationCheckResult Deny(string reason, bool canStartTrial = false, bool requiresPurchase = false) =>
        new() { Allowed = false, Reason = reason, CanStartTrial = canStartTrial, RequiresPurchase = requiresPurchase };

    /// <summary>Creates a purchase-required result.</summary>
    public static InstallationCheckResult RequirePurchase(string reason = "Purchase required", bool canStartTrial = true) =>
        new() { Allowed = false, Reason = reason, RequiresPurchase = true, CanStartTrial = canStartTrial };

    /// <summary>Creates an online-verification-required result.</summary>
    public static InstallationCheckResult RequireOnline(string reason) =>
        new() { Allowed = false, Reason = reason, RequiresOnlineVerification = true };
}

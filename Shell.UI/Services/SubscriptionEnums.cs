/*
 * Defines enums for billing period, trial refusal reasons and trial state.
 */
namespace Shell.UI.Services;

/// <summary>
/// Members start at 1, so an unset zero value matches neither period.
/// </summary>
public enum SubscriptionPeriod { Monthly = 1, Yearly = 2 }

public enum TrialDeniedReason
{
    MachineAlreadyUsed,
    EmailAlreadyUsed,
    IpRateLimited,
    TrialNotAvailable,
    AccountBlocked,
    Other
}

public enum TrialStatus { Active, Expired, Converted, Blocked }

/*
 * License change kinds: activation, renewal, expiry, revocation, trials, online verification.
 */
namespace Shell.Core.Interfaces;

public enum LicenseChangeType
{
    Activated,
    Renewed,
    Expired,
    Revoked,
    TrialStarted,
    TrialExpired,
    OnlineVerificationRequired
}

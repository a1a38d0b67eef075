/*
 * Declares license operations (machine code, license info, key activation, deactivation and
 * tier-availability checks) plus a LicenseChanged event carrying LicenseInfo.
 */
using Shell.Core.Models;

namespace Shell.Core.Interfaces;

public interface ILicenseService
{
    string GetMachineCode();
    Task<LicenseInfo> GetLicenseInfoAsync();
    Task<ActivationResult> ActivateAsync(string licenseKey);
    Task<bool> DeactivateAsync();
    bool IsFeatureAvailable(LicenseTier requiredTier);
    event EventHandler<LicenseInfo>? LicenseChanged;
}

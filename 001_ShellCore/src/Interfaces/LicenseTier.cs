/*
 * License tiers valued 0 to 3, so comparisons follow declaration order.
 */
namespace Shell.Core.Interfaces;

public enum LicenseTier
{
    Trial,
    Standard,
    Professional,
    Enterprise
}

/*
 * License tiers valued 0 to 4, Free lowest, so comparisons follow declaration order.
 */
namespace Shell.Core.Interfaces;

public enum LicenseTier
{
    Free,
    Trial,
    Standard,
    Professional,
    Enterprise
}

/*
 * Four tool tiers valued 0 to 3, Free lowest.
 */
namespace Shell.Core.Models;

public enum ToolTier
{
    Free,
    Trial,
    Standard,
    Professional
}

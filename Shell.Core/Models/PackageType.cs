/*
 * Three package variants, Free, Standard and Pro, valued 0 to 2.
 */
namespace Shell.Core.Models;

public enum PackageType
{
    Free,
    Standard,
    Pro
}

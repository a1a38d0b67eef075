/*
 * Package states, from not installed through install, update and uninstall.
 */
namespace Shell.Core.Models;

public enum McpInstallationStatus
{
    NotInstalled,
    Installing,
    Installed,
    UpdateAvailable,
    Updating,
    Uninstalling
}

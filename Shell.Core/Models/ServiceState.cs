/*
 * Service run states, valued 0 to 4 in declaration order.
 */
namespace Shell.Core.Models;

public enum ServiceState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Error
}

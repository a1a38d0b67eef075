/*
 * Names each state an MCP subscription can report, from pending through suspended.
 */
namespace Shell.UI.Services;

public enum McpSubscriptionStatus
{
    Pending,
    Trial,
    Active,
    PastDue,
    ExpiredInGracePeriod,
    Expired,
    Cancelled,
    Revoked,
    Suspended
}

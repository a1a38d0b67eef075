/*
 * The one setting that points every server-facing service (catalogue, licences, billing) at a
 * server: the environment variable MCP_SHELL_SERVER_URL, read when no URL is passed. Unset, each
 * service keeps its own default.
 */
namespace Shell.Core.Services;

public static class ServerUrl
{
    public const string EnvironmentVariable = "MCP_SHELL_SERVER_URL";

    public static string? Configured =>
        Environment.GetEnvironmentVariable(EnvironmentVariable) is { Length: > 0 } url ? url : null;
}

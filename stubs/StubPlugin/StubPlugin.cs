/*
 * Stand-in plugin: the smallest IMcpPlugin, built as StubMcp.Plugin.dll so that PluginLoader can
 * discover, load and unload a real file. It runs no tool server; Start and Stop only track state.
 */
using Shell.Core.Interfaces;
using Shell.Core.Models;

namespace StubMcp;

public class StubPlugin : IMcpPlugin
{
    private ServiceStatus _status = ServiceStatus.Stopped;

    public string Id => "stub-mcp";
    public string Name => "Stub MCP";
    public string Version => "1.0.0";
    public string Description => "Stand-in plugin for the plugin loader";
    public string? IconPath => null;
    public Type ConfigurationType => typeof(Dictionary<string, string>);
    public LicenseTier MinimumTier => LicenseTier.Free;

    public object GetDefaultConfiguration() => new Dictionary<string, string>();

    public ValidationResult ValidateConfiguration(object config) =>
        config is Dictionary<string, string> ? ValidationResult.Success : ValidationResult.Failure("Expected a string dictionary");

    public Task<bool> InstallAsync(IProgress<InstallProgress>? progress = null) => Task.FromResult(true);

    public Task<bool> UninstallAsync() => Task.FromResult(true);

    public Task<ServiceStatus> StartAsync(object configuration)
    {
        _status = ServiceStatus.Running(Environment.ProcessId, DateTime.UtcNow);
        return Task.FromResult(_status);
    }

    public Task StopAsync()
    {
        _status = ServiceStatus.Stopped;
        return Task.CompletedTask;
    }

    public Task<ServiceStatus> GetStatusAsync() => Task.FromResult(_status);

    public IEnumerable<FeatureDefinition> GetFeatures() =>
        [new FeatureDefinition("echo", "Echo", "Answers what it is sent", LicenseTier.Free)];
}

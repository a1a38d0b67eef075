/*
 * Contract each tool server plugin implements: metadata, a configuration type with defaults and
 * validation, calls to install, uninstall, start, stop and report status, and a minimum license
 * tier with its feature list. Configurations are passed as plain object.
 */
using Shell.Core.Models;

namespace Shell.Core.Interfaces;

public interface IMcpPlugin
{
    string Id { get; }
    string Name { get; }
    string Version { get; }
    string Description { get; }
    string? IconPath { get; }
    Type ConfigurationType { get; }

    object GetDefaultConfiguration();
    ValidationResult ValidateConfiguration(object config);

    Task<bool> InstallAsync(IProgress<InstallProgress>? progress = null);
    Task<bool> UninstallAsync();
    Task<ServiceStatus> StartAsync(object configuration);
    Task StopAsync();
    Task<ServiceStatus> GetStatusAsync();

    LicenseTier MinimumTier { get; }
    IEnumerable<FeatureDefinition> GetFeatures();
}

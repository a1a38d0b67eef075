/*
 * An immutable record describing one discovered add-on. It is built either by setting its required
 * members directly or through FromPlugin, which copies identity, description, icon path and
 * minimum tier from a live plugin instance. FromPlugin leaves IsInstalled and IsRunning at false,
 * so a caller has to make a copy with a with-expression to set them. When an initializer omits
 * them, MinimumTier defaults to Free and Features to an empty list.
 */
using Shell.Core.Interfaces;

namespace Shell.Core.Models;

/// <summary>
/// Metadata about a discovered plugin.
/// </summary>
public record PluginMetadata
{
    /// <summary>Plugin identifier.</summary>
    public required string Id { get; init; }

    /// <summary>Plugin display name.</summary>
    public required string Name { get; init; }

    /// <summary>Plugin version.</summary>
    public required string Version { get; init; }

    /// <summary>Plugin description.</summary>
    public required string Description { get; init; }

    /// <summary>Path to the plugin icon.</summary>
    public string? IconPath { get; init; }

    /// <summary>Path to the plugin assembly.</summary>
    public required string AssemblyPath { get; init; }

    /// <summary>Minimum license tier required.</summary>
    public LicenseTier MinimumTier { get; init; } = LicenseTier.Free;

    /// <summary>Feature definitions.</summary>
    public IReadOnlyList<FeatureDefinition> Features { get; init; } = [];

    /// <summary>Whether the plugin has been installed to the plugins directory.</summary>
    public bool IsInstalled { get; init; }

    /// <summary>Whether the plugin is currently running.</summary>
    public bool IsRunning { get; init; }

    /// <summary>
    /// Creates metadata from a plugin instance.
    /// </summary>
    public static PluginMetadata FromPlugin(IMcpPlugin plugin, string assemblyPath)
    {
        // GetFeatures is enumerated once here and copied into a new list by ToList, so the record
        // keeps a snapshot taken at creation and is not affected by what the plugin yields later.
        return new PluginMetadata
        {
            Id = plugin.Id,
            Name = plugin.Name,
            Version = plugin.Version,
            Description = plugin.Description,
            IconPath = plugin.IconPath,
            AssemblyPath = assemblyPath,
            MinimumTier = plugin.MinimumTier,
            Features = plugin.GetFeatures().ToList()
        };
    }
}

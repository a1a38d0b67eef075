/*
 * Defines the settings the host keeps: application-wide ShellSettings holding a map of per-plugin
 * McpConfiguration entries, each with logging, transport and auto-start options, and the values
 * stored by key.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Shell.Core.Models;

/// <summary>
/// Configuration for a specific MCP plugin
/// </summary>
public class McpConfiguration
{
    public required string PluginId { get; set; }
    public string LogLevel { get; set; } = "Information";
    public string? LogFilePath { get; set; }
    public string Transport { get; set; } = "stdio";
    public int? TcpPort { get; set; }
    public bool AutoStart { get; set; }
    /// <summary>
    /// JsonExtensionData collects JSON properties not matched above when reading and writes them
    /// back when serializing, so plugin-specific keys survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, object>? ExtendedProperties { get; set; }
}

/// <summary>
/// Shell application settings
/// </summary>
public class ShellSettings
{
    public string PluginsDirectory { get; set; } = "plugins";
    public string ConfigDirectory { get; set; } = "config";
    public string LogsDirectory { get; set; } = "logs";
    public string Theme { get; set; } = "System";
    public string Language { get; set; } = "en";
    public bool MinimizeToTray { get; set; } = true;
    public bool StartMinimized { get; set; }
    public string? ActivePluginId { get; set; }
    public Dictionary<string, McpConfiguration> PluginConfigs { get; set; } = new();
    /// <summary>
    /// Values set by key; like ExtendedProperties above, they stand beside the named settings in
    /// the same file.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Values { get; set; }
}

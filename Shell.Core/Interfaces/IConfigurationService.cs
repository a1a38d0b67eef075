using Shell.Core.Models;

namespace Shell.Core.Interfaces;

/// <summary>
/// Service for managing application configuration.
/// 設定管理サービス
/// </summary>
public interface IConfigurationService
{
    /// <summary>
    /// Event raised when configuration changes.
    /// </summary>
    event EventHandler<ConfigurationChangedEventArgs>? ConfigurationChanged;

    /// <summary>
    /// Gets a configuration value.
    /// </summary>
    /// <typeparam name="T">Value type.</typeparam>
    /// <param name="key">Configuration key.</param>
    /// <param name="defaultValue">Default value if not found.</param>
    /// <returns>Configuration value.</returns>
    T? Get<T>(string key, T? defaultValue = default);

    /// <summary>
    /// Sets a configuration value.
    /// </summary>
    /// <typeparam name="T">Value type.</typeparam>
    /// <param name="key">Configuration key.</param>
    /// <param name="value">Value to set.</param>
    void Set<T>(string key, T value);

    /// <summary>
    /// Gets plugin-specific configuration.
    /// </summary>
    /// <typeparam name="T">Config type.</typeparam>
    /// <param name="pluginId">Plugin identifier.</param>
    /// <returns>Plugin configuration.</returns>
    T? GetPluginConfig<T>(string pluginId) where T : new();

    /// <summary>
    /// Saves plugin-specific configuration.
    /// </summary>
    /// <typeparam name="T">Config type.</typeparam>
    /// <param name="pluginId">Plugin identifier.</param>
    /// <param name="config">Configuration to save.</param>
    void SavePluginConfig<T>(string pluginId, T config);

    /// <summary>
    /// Saves configuration to disk.
    /// </summary>
    Task SaveAsync();

    /// <summary>
    /// シェル全体の設定を取得
    /// </summary>
    ShellSettings GetSettings();

    /// <summary>
    /// シェル全体の設定を保存
    /// </summary>
    Task SaveSettingsAsync(ShellSettings settings);

    /// <summary>
    /// MCPの設定を取得
    /// </summary>
    McpConfiguration? GetPluginConfiguration(string pluginId);

    /// <summary>
    /// MCPの設定を保存
    /// </summary>
    Task SavePluginConfigurationAsync(string pluginId, McpConfiguration config);

    /// <summary>
    /// MCP固有設定を型付きで取得
    /// </summary>
    T? GetTypedConfiguration<T>(string pluginId) where T : class;

    /// <summary>
    /// MCP固有設定を型付きで保存
    /// </summary>
    Task SaveTypedConfigurationAsync<T>(string pluginId, T config) where T : class;

    /// <summary>
    /// MCPの設定をデフォルトにリセット
    /// </summary>
    Task ResetPluginConfigurationAsync(string pluginId);
}

/// <summary>
/// Event arguments for configuration changes.
/// </summary>
public class ConfigurationChangedEventArgs : EventArgs
{
    /// <summary>Changed plugin ID, or null for shell settings.</summary>
    public string? PluginId { get; init; }

    /// <summary>Whether this is a shell setting change.</summary>
    public bool IsShellSettings { get; init; }
}

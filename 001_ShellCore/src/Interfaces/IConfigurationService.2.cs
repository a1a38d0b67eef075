using Shell.Core.Models;

namespace Shell.Core.Interfaces;

/// <summary>
/// 設定管理サービス
/// </summary>
public interface IConfigurationService
{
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
    McpConfiguration GetPluginConfiguration(string pluginId);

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

    /// <summary>
    /// 設定変更イベント
    /// </summary>
    event EventHandler<ConfigurationChangedEventArgs>? ConfigurationChanged;
}

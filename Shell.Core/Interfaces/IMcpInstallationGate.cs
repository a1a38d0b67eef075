using Shell.Core.Models;

namespace Shell.Core.Interfaces;

/// <summary>
/// MCP インストール制御サービス
/// MCPをロード・使用可能な状態にする条件を一元管理
/// </summary>
public interface IMcpInstallationGate
{
    /// <summary>
    /// MCPのインストール可否をチェック
    /// 条件: 認証済みライセンス + Tier条件クリア
    /// </summary>
    Task<InstallationCheckResult> CanInstallAsync(string mcpProductId);

    /// <summary>
    /// 指定MCPをロードできるか判定
    /// </summary>
    Task<InstallationCheckResult> CanLoadAsync(string mcpProductId);

    /// <summary>
    /// MCPのツール使用可否をTier単位で判定
    /// </summary>
    Task<InstallationCheckResult> CanUseToolsAsync(string mcpProductId);

    /// <summary>
    /// MCPのライセンスステータスを取得
    /// </summary>
    Task<McpLicenseStatus> GetMcpStatusAsync(string mcpProductId);

    /// <summary>
    /// 全MCPのライセンスステータスを取得
    /// </summary>
    Task<IReadOnlyList<McpLicenseStatus>> GetAllMcpStatusesAsync();

    /// <summary>
    /// サーバーから最新Tier情報を取得して更新
    /// </summary>
    Task RefreshAsync();

    /// <summary>
    /// ステータス変更通知
    /// </summary>
    event EventHandler<McpLicenseStatusChangedEventArgs>? StatusChanged;
}

/*
 * Declares the package lifecycle for tool servers: listing catalogue entries, checking versions,
 * downloading with optional progress, installing, uninstalling, querying installed packages and
 * checking for updates. InstallAsync works from a zip path rather than fetching the package
 * itself. UpdatePackageTierAsync chains uninstall, download and install into one call. The machine
 * fingerprint is set from outside after license activation, while GetAccessibleToolsAsync also
 * takes one as an argument.
 */
using Shell.Core.Models;

namespace Shell.Core.Interfaces;

public interface IMcpDownloadService
{
    /// <summary>
    /// 製品カタログからMCP一覧を取得
    /// </summary>
    Task<IReadOnlyList<McpVersionInfo>> GetAvailableMcpsAsync();

    Task<McpVersionInfo?> CheckVersionAsync(string mcpProductId);

    Task<DownloadResult> DownloadAsync(string mcpProductId, IProgress<double>? progress = null);

    /// <summary>
    /// The zip path is supplied by the caller, separate from the product id.
    /// </summary>
    Task<InstallResult> InstallAsync(string mcpProductId, string zipPath);

    Task<bool> UninstallAsync(string mcpProductId);

    Task<IReadOnlyList<InstalledMcp>> GetInstalledMcpsAsync();

    Task<InstalledMcp?> GetInstalledMcpAsync(string mcpProductId);

    Task<bool> HasUpdateAsync(string mcpProductId);

    /// <summary>
    /// アクセス可能ツール情報を取得（サーバーベース判定のクライアント対応）
    /// </summary>
    Task<McpToolsAccessibleResponse?> GetAccessibleToolsAsync(string mcpProductId, string machineFingerprint);

    /// <summary>
    /// マシンフィンガープリントを設定（ライセンス認証後に外部から設定）
    /// </summary>
    void SetMachineFingerprint(string fingerprint);

    /// <summary>
    /// 現在のパッケージのTierがサーバーの最新Tierと一致するかチェック
    /// </summary>
    /// <returns>一致する場合はnull、不一致の場合は現在のTier名（例: "Free"）</returns>
    Task<string?> CheckPackageNeedsUpdateAsync(string mcpProductId);

    /// <summary>
    /// パッケージを現在のライセンスTierに合わせて更新
    /// （アンインストール→ダウンロード→インストールの連鎖）
    /// </summary>
    Task<InstallResult> UpdatePackageTierAsync(string mcpProductId, IProgress<double>? progress = null);
}

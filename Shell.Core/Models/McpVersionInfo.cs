/*
 * Holds the data shapes for an add-on catalogue: version and download responses, local install
 * records, download and install results, tool listings with access tiers and counts, and
 * dependency checks. The classes only carry data; most strings default to empty text or "free" and
 * lists start empty. Each result type pairs a Success or Satisfied flag with static factories that
 * fill in only the fields matching that outcome.
 */
namespace Shell.Core.Models;

#region MCP API Models

public class McpVersionInfo
{
    public string McpProductId { get; set; } = "";
    
    public string Version { get; set; } = "";
    
    /// <summary>
    /// Dates here are kept as raw strings and are not parsed by these types.
    /// </summary>
    public string ReleaseDate { get; set; } = "";
    
    public string DownloadUrl { get; set; } = "";
    
    public string Sha256 { get; set; } = "";
    
    public long Size { get; set; }
    
    public string MinShellVersion { get; set; } = "";
    
    public string? Changelog { get; set; }
}

public class McpAvailableResponse
{
    public List<McpVersionInfo> Mcps { get; set; } = new();
}

public class McpDownloadResponse
{
    public string DownloadUrl { get; set; } = "";
    
    public string Version { get; set; } = "";
    
    public string? Sha256 { get; set; }
    
    public long Size { get; set; }
    
    public string ExpiresAt { get; set; } = "";
    
    /// <summary>
    /// PackageType and UserTier fall back to "free" when the response omits them.
    /// </summary>
    public string PackageType { get; set; } = "free"; // "free" | "subscribed"
    
    public int ToolCount { get; set; }
    
    public string UserTier { get; set; } = "free";
}

#endregion

#region Local Installation Info

public class InstalledMcp
{
    public string McpProductId { get; set; } = "";
    public string InstalledVersion { get; set; } = "";
    public DateTime InstalledAt { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string InstallPath { get; set; } = "";
    public string InstalledPackageType { get; set; } = "free"; // 已安装的包类型（免费/订阅）
    public int ToolCount { get; set; } // 工具数量
}

public class DownloadResult
{
    public bool Success { get; set; }
    public string? FilePath { get; set; }
    public string? Error { get; set; }
    
    /// <summary>
    /// Ok sets only FilePath and Fail only Error; the other stays null, so callers check Success
    /// before reading either.
    /// </summary>
    public static DownloadResult Ok(string filePath) => new() { Success = true, FilePath = filePath };
    public static DownloadResult Fail(string error) => new() { Success = false, Error = error };
}

public class InstallResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public InstalledMcp? InstalledMcp { get; set; }
    
    /// <summary>
    /// Likewise InstalledMcp stays null on failure and Error stays null on success.
    /// </summary>
    public static InstallResult Ok(InstalledMcp mcp) => new() { Success = true, InstalledMcp = mcp };
    public static InstallResult Fail(string error) => new() { Success = false, Error = error };
}

#endregion

#region MCP Tools Models

/// <summary>
/// MCP工具定义
/// </summary>
public class McpToolDefinition
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    /// <summary>
    /// The tier fields here use the ToolTier enum, while McpToolDefinitionDto carries tiers as
    /// strings.
    /// </summary>
    public ToolTier Tier { get; set; }
    public bool Accessible { get; set; }
    public ToolTier RequiredTier { get; set; }
}

/// <summary>
/// 用户有权限访问的工具响应
/// </summary>
public class McpToolsAccessibleResponse
{
    public string McpProductId { get; set; } = "";
    
    public string UserTier { get; set; } = "free";
    
    public string PackageType { get; set; } = "free";
    
    public string? BoundMachineFingerprint { get; set; }
    
    public List<McpToolDefinitionDto> Tools { get; set; } = new();
    
    public McpToolsStats Stats { get; set; } = new();
    
    public Dictionary<string, McpToolsCategoryStats>? CategoryStats { get; set; }
}

public class McpToolsCategoryStats
{
    public int Total { get; set; }
    
    public int Accessible { get; set; }
    
    public int Locked { get; set; }
}

/// <summary>
/// API返回的工具定义
/// </summary>
public class McpToolDefinitionDto
{
    public string Name { get; set; } = "";
    
    public string Description { get; set; } = "";
    
    public string Tier { get; set; } = "free"; // free | pro | enterprise
    
    public string Package { get; set; } = "standard"; // standard | pro
    
    public string? Category { get; set; }
    
    public bool Accessible { get; set; }
    
    public string RequiredTier { get; set; } = "free";
}

/// <summary>
/// 工具统计
/// </summary>
public class McpToolsStats
{
    public int Total { get; set; }
    
    public int Accessible { get; set; }
    
    public int Locked { get; set; }
}

#endregion

#region Dependency Check Result

/// <summary>
/// 依赖检查结果
/// </summary>
public class DependencyCheckResult
{
    public bool Satisfied { get; set; }
    public List<string> Missing { get; set; } = new();
    public List<string> Dependencies { get; set; } = new();
    
    /// <summary>
    /// AllSatisfied leaves Missing and Dependencies empty.
    /// </summary>
    public static DependencyCheckResult AllSatisfied() => new() { Satisfied = true };
    /// <summary>
    /// NotSatisfied stores the given list instances themselves rather than copies, so later changes
    /// by the caller show through.
    /// </summary>
    public static DependencyCheckResult NotSatisfied(List<string> missing, List<string> dependencies) => new()
    {
        Satisfied = false,
        Missing = missing,
        Dependencies = dependencies
    };
}

#endregion

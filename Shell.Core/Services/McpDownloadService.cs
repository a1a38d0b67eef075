/*
 * Downloads MCP packages from a license server, unpacks each into its own folder under the plugins
 * directory and records installs in a .installed.json manifest there. DownloadAsync asks the
 * server for a download URL, sending the fingerprint given to SetMachineFingerprint. It keeps that
 * response in _lastDownloadInfo and streams the ZIP to a temp folder. InstallAsync then reads
 * version, package type and tool count from the stored response, falling back to defaults when
 * there is none. Version and tier checks compare server answers with the manifest, and
 * UpdatePackageTierAsync chains such a check with a download and an install. Most server calls
 * turn failures into null, empty lists or failed results instead of throwing.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using Shell.Core.Interfaces;
using Shell.Core.Models;

namespace Shell.Core.Services;

/// <summary>
/// Service for downloading and managing MCP packages.
/// </summary>
public class McpDownloadService : IMcpDownloadService, IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly string _pluginsDirectory;
    private readonly string _tempDirectory;
    private readonly string _installedManifestPath;
    private readonly JsonSerializerOptions _jsonOptions;
    /// <summary>
    /// Null until SetMachineFingerprint is called. DownloadAsync then sends null, and
    /// CheckPackageNeedsUpdateAsync returns null without asking the server.
    /// </summary>
    private string? _machineFingerprint;
    /// <summary>
    /// Keyed by product id, filled by DownloadAsync and read, then removed, by InstallAsync for the
    /// same product.
    /// </summary>
    private readonly Dictionary<string, McpDownloadResponse> _lastDownloadInfo = new();

    private const string DefaultLicenseServerUrl = "https://api.brilenoai.example";

    public McpDownloadService(string? licenseServerUrl = null, string? pluginsDirectory = null)
    {
        // The server address comes from the constructor argument first, then ServerUrl.Configured,
        // then the default constant.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(licenseServerUrl ?? ServerUrl.Configured ?? DefaultLicenseServerUrl),
            Timeout = TimeSpan.FromMinutes(5) // Longer timeout for downloads
        };

        // With no directory given, plugins go beside the application's binaries. Temp downloads
        // always go under the system temp folder.
        _pluginsDirectory = pluginsDirectory ?? Path.Combine(AppContext.BaseDirectory, "plugins");
        _tempDirectory = Path.Combine(Path.GetTempPath(), "MCP-Shell", "downloads");
        _installedManifestPath = Path.Combine(_pluginsDirectory, ".installed.json");
        // Case-insensitive names let server responses bind regardless of casing; the same options
        // read local tools.json and manifest files.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        EnsureDirectoriesExist();
    }

    /// <summary>
    /// Sets the machine fingerprint for license-based operations.
    /// </summary>
    public void SetMachineFingerprint(string fingerprint)
    {
        _machineFingerprint = fingerprint;
    }

    private void EnsureDirectoriesExist()
    {
        if (!Directory.Exists(_pluginsDirectory))
            Directory.CreateDirectory(_pluginsDirectory);

        if (!Directory.Exists(_tempDirectory))
            Directory.CreateDirectory(_tempDirectory);
    }

    #region IMcpDownloadService Implementation

    /// <inheritdoc />
    public async Task<IReadOnlyList<McpVersionInfo>> GetAvailableMcpsAsync()
    {
        try
        {
            // Use v2 API endpoint
            var response = await _httpClient.GetFromJsonAsync<McpAvailableResponse>(
                "/api/v2/mcps/available", _jsonOptions);
            // A null body gives an empty list. Because the catch below does the same, an empty
            // result can mean either that nothing is available or that the request failed.
            return response?.Mcps ?? new List<McpVersionInfo>();
        }
        catch (Exception)
        {
            return new List<McpVersionInfo>();
        }
    }

    /// <inheritdoc />
    public async Task<McpVersionInfo?> CheckVersionAsync(string mcpProductId)
    {
        try
        {
            // Use v2 API endpoint for package-aware version info
            return await _httpClient.GetFromJsonAsync<McpVersionInfo>(
                $"/api/v2/mcps/{mcpProductId}/version", _jsonOptions);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <inheritdoc />
    public async Task<DownloadResult> DownloadAsync(string mcpProductId, IProgress<double>? progress = null)
    {
        try
        {
            // Step 1: Request download URL via v2 download endpoint
            // Send the machine fingerprint with the request
            var request = new { machineFingerprint = _machineFingerprint };
            // The anonymous object's property is named in camelCase in the code, so the body is
            // {"machineFingerprint": ...} whatever naming the web defaults apply.
            var response = await _httpClient.PostAsJsonAsync(
                $"/api/v2/mcps/{mcpProductId}/download", request);

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                return DownloadResult.Fail($"Failed to get download URL: {error}");
            }

            var downloadInfo = await response.Content.ReadFromJsonAsync<McpDownloadResponse>(_jsonOptions);
            // A success status with an empty body or no URL is still a failure, and nothing is
            // stored for install.
            if (downloadInfo == null || string.IsNullOrEmpty(downloadInfo.DownloadUrl))
            {
                return DownloadResult.Fail("Invalid download response from server");
            }

            // Store download info for install step
            _lastDownloadInfo[mcpProductId] = downloadInfo;

            // Step 2: Download the package from the returned URL
            var tempFilePath = Path.Combine(_tempDirectory, $"{mcpProductId}-{downloadInfo.PackageType}-v{downloadInfo.Version}.zip");

            // The package is fetched with its own client, so _httpClient's base address and
            // 5-minute timeout do not apply. This 10-minute timeout covers the whole body.
            using var downloadClient = new HttpClient();
            downloadClient.Timeout = TimeSpan.FromMinutes(10); // Large files may take time

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // in 8 KB chunks rather than buffered in memory.
            using var downloadResponse = await downloadClient.GetAsync(
                downloadInfo.DownloadUrl,
                HttpCompletionOption.ResponseHeadersRead);

            if (!downloadResponse.IsSuccessStatusCode)
            {
                return DownloadResult.Fail($"Download failed: HTTP {downloadResponse.StatusCode}");
            }

            // -1 when the server sends no Content-Length. Progress is then reported only once, as
            // 1.0 at the end.
            var totalBytes = downloadResponse.Content.Headers.ContentLength ?? -1;
            var downloadedBytes = 0L;

            await using var contentStream = await downloadResponse.Content.ReadAsStreamAsync();
            // FileMode.Create overwrites an earlier file of the same name, e.g. a repeated
            // download of the same product, package type and version.
            await using var fileStream = new FileStream(tempFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true);

            var buffer = new byte[8192];
            int bytesRead;

            while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                await fileStream.WriteAsync(buffer, 0, bytesRead);
                downloadedBytes += bytesRead;

                if (totalBytes > 0)
                {
                    // Fraction from 0 to 1, e.g. the first 8192-byte chunk of a 1,000,000-byte
                    // package reports 0.008192.
                    progress?.Report((double)downloadedBytes / totalBytes);
                }
            }

            progress?.Report(1.0);
            return DownloadResult.Ok(tempFilePath);
        }
        catch (Exception ex)
        {
            // Any exception, including a timeout or a failed file write, becomes a failed result
            // rather than propagating.
            return DownloadResult.Fail($"Download error: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<InstallResult> InstallAsync(string mcpProductId, string zipPath)
    {
        try
        {
            if (!File.Exists(zipPath))
            {
                return InstallResult.Fail("ZIP file not found");
            }

            // Extract to plugins directory
            var targetDir = Path.Combine(_pluginsDirectory, mcpProductId);

            // Extract beside the old version first, so an archive that fails leaves it in place
            var extractDir = targetDir + ".new";
            // ExtractToDirectory throws when a file it would write already exists, so a leftover
            // .new folder from an earlier attempt is cleared first.
            if (Directory.Exists(extractDir))
                Directory.Delete(extractDir, recursive: true);
            try
            {
                ZipFile.ExtractToDirectory(zipPath, extractDir);
            }
            catch
            {
                if (Directory.Exists(extractDir))
                    Directory.Delete(extractDir, recursive: true);
                // The rethrow reaches the outer catch and becomes a failed InstallResult, with the
                // old version still in place.
                throw;
            }
            
            // Remove old version if exists
            if (Directory.Exists(targetDir))
            {
                // The old folder is removed only once extraction has succeeded; the move below
                // then puts the new files under the product's name.
                Directory.Delete(targetDir, recursive: true);
            }

            Directory.Move(extractDir, targetDir);

            // Check if tools.json exists, if not create from manifest
            var toolsJsonPath = Path.Combine(targetDir, "tools.json");
            var downloadInfo = _lastDownloadInfo.GetValueOrDefault(mcpProductId);
            // "1.0.0" is used when no download info is stored, e.g. a ZIP installed without a
            // prior DownloadAsync in this instance.
            var version = downloadInfo?.Version ?? "1.0.0";

            if (File.Exists(toolsJsonPath))
            {
                try
                {
                    var toolsJson = await File.ReadAllTextAsync(toolsJsonPath);
                    var manifest = JsonSerializer.Deserialize<McpManifestFile>(toolsJson, _jsonOptions);
                    // A version in the package's own tools.json wins over the one from the
                    // download response; an unreadable tools.json keeps the earlier value.
                    version = manifest?.Version ?? version;
                }
                catch { /* Use default version */ }
            }
            else
            {
                // Generate tools.json from v2 tools API
                await GenerateToolsManifestAsync(mcpProductId, toolsJsonPath, version);
            }

            // Update installed MCPs tracking
            var packageType = downloadInfo?.PackageType ?? "free";
            // Without download info, the record says package type "free" and zero tools.
            var toolCount = downloadInfo?.ToolCount ?? 0;
            var installedMcp = new InstalledMcp
            {
                McpProductId = mcpProductId,
                InstalledVersion = version,
                InstallPath = targetDir,
                InstalledAt = DateTime.UtcNow,
                InstalledPackageType = packageType,
                ToolCount = toolCount
            };
            // This loads the manifest with forUpdate set. If the manifest cannot be read, the
            // exception becomes a failed result here, after the files have already moved into
            // place.
            await SaveInstalledMcpAsync(installedMcp);

            // Clear the download info cache
            _lastDownloadInfo.Remove(mcpProductId);

            // Clean up temp file
            try { File.Delete(zipPath); } catch { /* Ignore cleanup errors */ }

            // The stored download info and the temp ZIP are gone by now, so a retry needs a fresh
            // DownloadAsync.
            return InstallResult.Ok(installedMcp);
        }
        catch (Exception ex)
        {
            return InstallResult.Fail($"Installation error: {ex.Message}");
        }
    }

    /// <inheritdoc />
    public async Task<bool> UninstallAsync(string mcpProductId)
    {
        try
        {
            var targetDir = Path.Combine(_pluginsDirectory, mcpProductId);
            
            if (Directory.Exists(targetDir))
            {
                Directory.Delete(targetDir, recursive: true);
            }

            // The folder is deleted before the manifest entry is removed. An exception in either
            // step returns false.
            await RemoveInstalledMcpAsync(mcpProductId);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<InstalledMcp>> GetInstalledMcpsAsync()
    {
        try
        {
            var manifest = await LoadInstalledManifestAsync();
            // Returns a snapshot list; changing it does not change the manifest file.
            return manifest.InstalledMcps.Values.ToList();
        }
        catch
        {
            return new List<InstalledMcp>();
        }
    }

    /// <inheritdoc />
    public async Task<InstalledMcp?> GetInstalledMcpAsync(string mcpProductId)
    {
        var manifest = await LoadInstalledManifestAsync();
        // Read errors are swallowed in LoadInstalledManifestAsync, so an unreadable manifest shows
        // up here as null, the same as not installed.
        return manifest.InstalledMcps.GetValueOrDefault(mcpProductId);
    }

    /// <inheritdoc />
    public async Task<bool> HasUpdateAsync(string mcpProductId)
    {
        var installed = await GetInstalledMcpAsync(mcpProductId);
        if (installed == null)
            return false;

        var available = await CheckVersionAsync(mcpProductId);
        if (available == null)
            return false;

        // Compares numerically per part, e.g. available "1.10.0" against installed "1.9" gives 10
        // > 9, so there is an update.
        return CompareVersions(available.Version, installed.InstalledVersion) > 0;
    }

    /// <inheritdoc />
    public async Task<McpToolsAccessibleResponse?> GetAccessibleToolsAsync(string mcpProductId, string machineFingerprint)
    {
        try
        {
            return await _httpClient.GetFromJsonAsync<McpToolsAccessibleResponse>(
                $"/api/v2/mcps/{mcpProductId}/tools/accessible?machineFingerprint={Uri.EscapeDataString(machineFingerprint)}",
                _jsonOptions);
        }
        catch (Exception)
        {
            return null;
        }
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// A missing file gives an empty manifest in both modes, and so does a file holding JSON null.
    /// Only read and parse errors differ, as the catch explains.
    /// </summary>
    private async Task<InstalledManifest> LoadInstalledManifestAsync(bool forUpdate = false)
    {
        try
        {
            if (File.Exists(_installedManifestPath))
            {
                var json = await File.ReadAllTextAsync(_installedManifestPath);
                return JsonSerializer.Deserialize<InstalledManifest>(json, _jsonOptions) ?? new InstalledManifest();
            }
        }
        catch when (!forUpdate)
        {
            // Return empty manifest on error; an update throws instead, so that it does not save
            // the empty manifest over the file
        }
        return new InstalledManifest();
    }

    private async Task SaveInstalledManifestAsync(InstalledManifest manifest)
    {
        // The keys of InstalledMcps are written as stored, because PropertyNamingPolicy renames
        // properties, not dictionary keys.
        var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true, PropertyNamingPolicy = JsonNamingPolicy.CamelCase });
        await File.WriteAllTextAsync(_installedManifestPath, json);
    }

    private async Task SaveInstalledMcpAsync(InstalledMcp mcp)
    {
        // Read-modify-write of the whole file. Entries for other products are kept, and only this
        // product's entry is replaced.
        var manifest = await LoadInstalledManifestAsync(forUpdate: true);
        manifest.InstalledMcps[mcp.McpProductId] = mcp;
        await SaveInstalledManifestAsync(manifest);
    }

    private async Task RemoveInstalledMcpAsync(string mcpProductId)
    {
        var manifest = await LoadInstalledManifestAsync(forUpdate: true);
        manifest.InstalledMcps.Remove(mcpProductId);
        await SaveInstalledManifestAsync(manifest);
    }

    /// <summary>
    /// Only called when the package has no tools.json. Any failure here leaves the package without
    /// one, and the install still continues.
    /// </summary>
    private async Task GenerateToolsManifestAsync(string mcpProductId, string manifestPath, string version)
    {
        try
        {
            // Use v2 tools endpoint
            var response = await _httpClient.GetAsync($"/api/v2/mcps/{mcpProductId}/tools");
            if (!response.IsSuccessStatusCode)
                return;

            var toolsResponse = await response.Content.ReadFromJsonAsync<McpToolsApiResponse>(_jsonOptions);
            if (toolsResponse == null)
                return;

            // Build manifest in ToolManifest format
            var manifest = new
            {
                Id = mcpProductId,
                Name = toolsResponse.Name ?? mcpProductId,
                Description = toolsResponse.Description ?? $"MCP adapter for {mcpProductId}",
                Version = toolsResponse.Version ?? version,
                Author = "BrileNo AI",
                Tools = (toolsResponse.Tools ?? new List<McpToolApiEntry>()).Select(t => new
                {
                    Id = t.Name ?? "",
                    Name = t.Name ?? "",
                    Category = t.Category ?? "General",
                    Description = t.Description ?? "",
                    Tier = t.Tier ?? "free",
                    Parameters = Array.Empty<object>()
                }).ToArray()
            };

            // Each tool's Name is used for both Id and Name, missing fields get defaults such as
            // "General" and "free", and every tool gets an empty Parameters array.
            var json = JsonSerializer.Serialize(manifest, new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase
            });
            await File.WriteAllTextAsync(manifestPath, json);
        }
        catch (Exception)
        {
            // Non-critical: ignore manifest generation errors
        }
    }

    private static int CompareVersions(string v1, string v2)
    {
        // Parts that are not plain integers count as 0, e.g. "1.2-beta" becomes [1, 0] and so
        // ranks below "1.2".
        var parts1 = v1.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var parts2 = v2.Split('.').Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();

        var maxLen = Math.Max(parts1.Length, parts2.Length);
        for (int i = 0; i < maxLen; i++)
        {
            // Missing trailing parts count as 0, so "1.0" and "1.0.0" compare equal.
            var p1 = i < parts1.Length ? parts1[i] : 0;
            var p2 = i < parts2.Length ? parts2[i] : 0;
            if (p1 > p2) return 1;
            if (p1 < p2) return -1;
        }
        return 0;
    }

    #endregion

    public void Dispose()
    {
        // Only the shared client is held here; DownloadAsync disposes its own client on each call.
        _httpClient.Dispose();
    }

    #region Package Tier Methods

    /// <summary>
    /// Check if a package tier change is needed for a plugin.
    /// Returns the new package type ID, or null if no change needed.
    /// </summary>
    public async Task<string?> CheckPackageNeedsUpdateAsync(string mcpProductId)
    {
        if (string.IsNullOrEmpty(_machineFingerprint))
            return null;

        var installed = await GetInstalledMcpAsync(mcpProductId);
        if (installed == null)
            return null;

        var accessible = await GetAccessibleToolsAsync(mcpProductId, _machineFingerprint);
        if (accessible == null)
            return null;

        // Determine eligible package type from server response
        var eligiblePackage = accessible.PackageType;

        // Package type hierarchy: free < standard < pro
        var tierOrder = new Dictionary<string, int> { ["free"] = 0, ["standard"] = 1, ["pro"] = 2 };
        // Tier names outside the table rank as free, e.g. an installed "free" and a server answer
        // of "enterprise" both give 0, so no change is reported.
        var eligibleTier = tierOrder.GetValueOrDefault(eligiblePackage, 0);
        var installedTier = tierOrder.GetValueOrDefault(installed.InstalledPackageType ?? "free", 0);

        // Any difference counts, so a move down from pro to standard is reported as well as a move
        // up. The server's string is returned as given.
        if (eligibleTier != installedTier)
            return eligiblePackage;

        return null;
    }

    /// <summary>
    /// Update the installed package tier for a plugin.
    /// Downloads the new package type and replaces the current installation.
    /// </summary>
    public async Task<InstallResult> UpdatePackageTierAsync(string mcpProductId, IProgress<double>? progress = null)
    {
        // The tier found here is not sent on. DownloadAsync asks the server again, and the
        // server's download response decides which package type comes back.
        var newPackageType = await CheckPackageNeedsUpdateAsync(mcpProductId);
        if (newPackageType == null)
            return InstallResult.Fail("No package update needed");

        // Download new package
        var downloadResult = await DownloadAsync(mcpProductId, progress);
        // A failed download also leaves the installed version untouched, since nothing has been
        // extracted yet.
        if (!downloadResult.Success || string.IsNullOrEmpty(downloadResult.FilePath))
            return InstallResult.Fail(downloadResult.Error ?? "Download failed");

        // Install (will replace existing)
        return await InstallAsync(mcpProductId, downloadResult.FilePath);
    }

    #endregion

    #region Private Classes

    /// <summary>
    /// Matches the .installed.json shape: one object whose installedMcps map goes from product id
    /// to install record.
    /// </summary>
    private class InstalledManifest
    {
        public Dictionary<string, InstalledMcp> InstalledMcps { get; set; } = new();
    }

    /// <summary>
    /// Binds the package's tools.json. Of these fields, InstallAsync reads only Version.
    /// </summary>
    private class McpManifestFile
    {
        public string? Version { get; set; }
        public string? Id { get; set; }
        public string? Name { get; set; }
    }

    /// <summary>
    /// Shape of the server's tools response. Names bind case-insensitively through _jsonOptions.
    /// </summary>
    private class McpToolsApiResponse
    {
        public string? McpProductId { get; set; }
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Version { get; set; }
        public List<McpToolApiEntry>? Tools { get; set; }
    }

    /// <summary>
    /// One tool from that response. GenerateToolsManifestAsync copies Name, Description, Category
    /// and Tier into the written manifest.
    /// </summary>
    private class McpToolApiEntry
    {
        public string? Name { get; set; }
        public string? Description { get; set; }
        public string? Category { get; set; }
        public string? Tier { get; set; }
        public string? Package { get; set; }
    }

    #endregion
}

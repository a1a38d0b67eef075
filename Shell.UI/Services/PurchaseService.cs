/*
 * Talks to a licence server over HTTP to start checkouts and trials, activate licence keys, change
 * plans and list products, and returns a result object, null, false or an empty list instead of
 * letting exceptions escape. A single HttpClient, built in the constructor with the server address
 * as its base, serves every request, so each call names only a relative path. Checkout and portal
 * replies carry a URL that OpenBrowser hands to the operating system. Upgrade and downgrade read
 * the body as text first, so the same text can be parsed as either an error or a success reply.
 * The small model classes mirror the JSON bodies that are sent and read.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Shell.Core.Services;

namespace Shell.UI.Services;

internal class StartTrialApiResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public TrialInfo? Trial { get; set; }
    public TrialDeniedReason? DeniedReason { get; set; }
}

internal class ActivationApiResponse
{
    public bool Success { get; set; }
    public McpSubscription? Subscription { get; set; }
}

internal class CheckoutApiResponse
{
    public string? CheckoutUrl { get; set; }
    public string? SessionId { get; set; }
}

/// <summary>
/// API response model for the sync bundle
/// </summary>
internal class SyncBundleApiResponse
{
    public List<SyncSubscriptionInfo>? Subscriptions { get; set; }
    public List<SyncTrialInfo>? Trials { get; set; }
    public string? ServerTime { get; set; }
    public long BundleVersion { get; set; }
    public string? Error { get; set; }
}

internal class SyncSubscriptionInfo
{
    /// <summary>
    /// A missing field leaves this initializer's empty string in place rather than null, because
    /// the deserializer sets only the properties present in the JSON.
    /// </summary>
    public string McpProductId { get; set; } = "";
    public string? LicenseKey { get; set; }
    public string? Status { get; set; }
    public string? ExpiresAt { get; set; }
    public string? Signature { get; set; }
}

internal class SyncTrialInfo
{
    /// <summary>
    /// Same empty-string default as the subscription entry; ExpiresAt below behaves the same way.
    /// </summary>
    public string McpProductId { get; set; } = "";
    public string ExpiresAt { get; set; } = "";
    public int DaysRemaining { get; set; }
}

/// <summary>
/// Service for purchasing MCP subscriptions
/// </summary>
public class PurchaseService
{
    /// <summary>
    /// Reused by every request. Its 30-second timeout makes a stalled call throw, and each method's
    /// catch turns that into a failed result.
    /// </summary>
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private const string DefaultLicenseServerUrl = "https://api.license-server.example";

    public PurchaseService(string? licenseServerUrl = null)
    {
        // Precedence is the constructor argument, then ServerUrl.Configured, then the built-in
        // constant. A string that is not an absolute URI makes new Uri throw here, and nothing in
        // the constructor catches it.
        _baseUrl = licenseServerUrl ?? ServerUrl.Configured ?? DefaultLicenseServerUrl;
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(_baseUrl),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Start a purchase - creates checkout session and opens browser
    /// </summary>
    public async Task<PurchaseResult> StartPurchaseAsync(PurchaseRequest request)
    {
        try
        {
            // The path starts with a slash, so it resolves against the host root of the base
            // address and replaces any path the base address carries.
            var response = await _httpClient.PostAsJsonAsync("/api/v2/checkout/create", new
            {
                mcpProductId = request.McpProductId,
                period = request.Period,
                tier = request.Tier,
                machineFingerprint = request.MachineFingerprint
            });

            if (!response.IsSuccessStatusCode)
            {
                // The raw response body becomes the message, so a server error text appears
                // verbatim after the prefix.
                var error = await response.Content.ReadAsStringAsync();
                return PurchaseResult.Failed($"Failed to create checkout: {error}");
            }

            // The parameterless ReadFromJsonAsync uses the web defaults, which match names
            // case-insensitively, so a "checkoutUrl" key fills CheckoutUrl.
            var result = await response.Content.ReadFromJsonAsync<CheckoutResponse>();
            
            // A 2xx reply with no checkout URL, or a JSON null body, still counts as failure, and
            // the browser is not opened.
            if (result == null || string.IsNullOrEmpty(result.CheckoutUrl))
            {
                return PurchaseResult.Failed("Invalid response from server");
            }

            // Open checkout URL in browser
            OpenBrowser(result.CheckoutUrl);

            // Success means the session was created and a browser launch was attempted.
            // OpenBrowser swallows its own errors, so the URL is returned for the caller to show
            // if no browser appeared. SessionId may be null.
            return PurchaseResult.Succeeded(result.SessionId, result.CheckoutUrl);
        }
        catch (HttpRequestException ex)
        {
            // Only connection-level failures arrive here. A timeout or malformed JSON falls
            // through to the general branch below, which uses the "Error:" prefix.
            return PurchaseResult.Failed($"Network error: {ex.Message}");
        }
        catch (Exception ex)
        {
            return PurchaseResult.Failed($"Error: {ex.Message}");
        }
    }

    /// <summary>
    /// Start a free trial for the specified MCP product
    /// </summary>
    public async Task<TrialResult> StartTrialAsync(string mcpProductId, string machineFingerprint, string? email = null)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync("/api/v2/trials/start", new
            {
                mcpProductId = mcpProductId,
                machineFingerprint = machineFingerprint,
                email = email
            });

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                // Unlike purchases, the body text is returned without a prefix.
                return new TrialResult { Success = false, Error = error };
            }

            var result = await response.Content.ReadFromJsonAsync<TrialResponse>();
            
            // A JSON null body gives Success false with a null Error, so a caller can get a
            // failure that has no message.
            return new TrialResult
            {
                Success = result?.Success ?? false,
                TrialId = result?.TrialId,
                ExpiresAt = result?.ExpiresAt,
                Error = result?.Error
            };
        }
        catch (Exception ex)
        {
            // Covers timeouts, network failures and JSON parse errors alike.
            return new TrialResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Check checkout session status
    /// </summary>
    public async Task<SessionStatus?> CheckSessionStatusAsync(string sessionId)
    {
        try
        {
            // The session id is inserted into the path exactly as given.
            var response = await _httpClient.GetAsync($"/api/v2/checkout/session/{sessionId}");
            
            if (!response.IsSuccessStatusCode)
            {
                // Null stands for a non-success status, any exception or a JSON null body, so
                // callers cannot tell these cases apart.
                return null;
            }

            return await response.Content.ReadFromJsonAsync<SessionStatus>();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Activate a license key
    /// </summary>
    public async Task<ActivationResult> ActivateLicenseAsync(string licenseKey, string machineFingerprint, string? machineName = null)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync("/api/v2/subscriptions/activate", new
            {
                licenseKey = licenseKey,
                machineFingerprint = machineFingerprint,
                machineName = machineName
            });

            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                return new ActivationResult { Success = false, Error = error };
            }

            // Only Success and Error are read. Any other fields in the reply are ignored by the
            // deserializer.
            var result = await response.Content.ReadFromJsonAsync<ActivationResponse>();
            
            return new ActivationResult
            {
                Success = result?.Success ?? false,
                Error = result?.Error
            };
        }
        catch (Exception ex)
        {
            return new ActivationResult { Success = false, Error = ex.Message };
        }
    }

    /// <summary>
    /// Get available MCP products
    /// </summary>
    public async Task<List<McpProductInfo>> GetAvailableProductsAsync()
    {
        try
        {
            var response = await _httpClient.GetAsync("/api/v2/products");
            
            if (!response.IsSuccessStatusCode)
            {
                return new List<McpProductInfo>();
            }

            // Because options are passed explicitly, this flag is what allows product fields in
            // any casing to match. The list itself is bound through the explicit "products" name
            // on ProductsResponse.
            var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
            var result = await response.Content.ReadFromJsonAsync<ProductsResponse>(options);
            // Every failure path returns an empty list rather than null, so callers can iterate
            // directly. The trade-off is that an empty catalogue and a failed request look the
            // same.
            return result?.Products ?? new List<McpProductInfo>();
        }
        catch
        {
            return new List<McpProductInfo>();
        }
    }

    /// <summary>
    /// Open customer portal to manage subscription
    /// </summary>
    public async Task<bool> OpenCustomerPortalAsync(string machineFingerprint)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync("/api/v2/checkout/portal", new
            {
                machineFingerprint = machineFingerprint
            });

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            var result = await response.Content.ReadFromJsonAsync<PortalResponse>();
            
            // True only when a portal URL came back. Because OpenBrowser swallows errors, true
            // does not prove that a browser opened.
            if (result != null && !string.IsNullOrEmpty(result.PortalUrl))
            {
                OpenBrowser(result.PortalUrl);
                return true;
            }

            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Upgrade subscription directly (no redirect)
    /// </summary>
    public async Task<(bool success, string message)> UpgradeSubscriptionAsync(string machineFingerprint, string mcpProductId)
    {
        try
        {
            var response = await _httpClient.PostAsJsonAsync("/api/v2/checkout/upgrade", new
            {
                machineFingerprint = machineFingerprint,
                mcpProductId = mcpProductId
            });

            // The body is read before the status check so that the same text serves both error
            // parsing and success parsing.
            var content = await response.Content.ReadAsStringAsync();
            
            if (!response.IsSuccessStatusCode)
            {
                try
                {
                    // Uses the serializer defaults, which match names case-sensitively, so only an
                    // exact "Error" key is picked up; if that key is absent or null, the raw text
                    // is returned. A body that is not JSON at all, such as plain "Not found",
                    // throws and is returned whole by the catch below.
                    var error = JsonSerializer.Deserialize<ErrorResponse>(content);
                    return (false, error?.Error ?? content);
                }
                catch
                {
                    return (false, content);
                }
            }

            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var result = JsonSerializer.Deserialize<UpgradeResponse>(content, options);
                // A 2xx reply whose Success is false or missing is still reported as a failure.
                if (result?.Success == true)
                {
                    return (true, result.Message!);
                }
                return (false, "Unexpected response format");
            }
            catch
            {
                return (false, "Failed to parse response");
            }
        }
        catch (Exception ex)
        {
            // Every exception from sending or reading, including a timeout, is reported with the
            // network-error prefix.
            return (false, $"Network error: {ex.Message}");
        }
    }

    /// <summary>
    /// Legacy method for browser-based upgrade (deprecated)
    /// </summary>
    [Obsolete("Use UpgradeSubscriptionAsync instead")]
    public async Task<(bool success, string message)> OpenUpgradePortalAsync(string machineFingerprint, string mcpProductId)
    {
        // Forwards unchanged, so both methods produce identical results.
        return await UpgradeSubscriptionAsync(machineFingerprint, mcpProductId);
    }

    /// <summary>
    /// Downgrade subscription directly (no redirect)
    /// </summary>
    public async Task<(bool success, string message)> DowngradeSubscriptionAsync(string machineFingerprint, string mcpProductId)
    {
        // Follows the same flow as UpgradeSubscriptionAsync against the downgrade path, and parses
        // the same UpgradeResponse shape for success.
        try
        {
            var response = await _httpClient.PostAsJsonAsync("/api/v2/checkout/downgrade", new
            {
                machineFingerprint = machineFingerprint,
                mcpProductId = mcpProductId
            });

            var content = await response.Content.ReadAsStringAsync();
            
            if (!response.IsSuccessStatusCode)
            {
                try
                {
                    var error = JsonSerializer.Deserialize<ErrorResponse>(content);
                    return (false, error?.Error ?? content);
                }
                catch
                {
                    return (false, content);
                }
            }

            try
            {
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                var result = JsonSerializer.Deserialize<UpgradeResponse>(content, options);
                if (result?.Success == true)
                {
                    return (true, result.Message!);
                }
                return (false, "Unexpected response format");
            }
            catch
            {
                return (false, "Failed to parse response");
            }
        }
        catch (Exception ex)
        {
            return (false, $"Network error: {ex.Message}");
        }
    }

    /// <summary>
    /// Chooses a launcher by operating system and does nothing on any other platform. All launch
    /// errors are swallowed, so callers report success whether or not a browser appeared.
    /// </summary>
    private void OpenBrowser(string url)
    {
        try
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // UseShellExecute lets the shell open the URL with its default handler. Without
                // it, Process.Start would try to run the URL as an executable.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
            {
                // On macOS, open receives the URL as its argument; xdg-open plays the same role on
                // Linux below.
                System.Diagnostics.Process.Start("open", url);
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                System.Diagnostics.Process.Start("xdg-open", url);
            }
        }
        catch
        {
            // Ignore errors opening browser
        }
    }
}

#region Request/Response Models

/// <summary>
/// Unless the caller sets them, Period and Tier are sent as "yearly" and "standard". A null
/// fingerprint is sent as JSON null.
/// </summary>
public class PurchaseRequest
{
    public string McpProductId { get; set; } = string.Empty;
    public string Period { get; set; } = "yearly";
    public string Tier { get; set; } = "standard";
    public string? MachineFingerprint { get; set; }
}

/// <summary>
/// The two factories keep the shape consistent: success carries the session and URL, and failure
/// carries only Error.
/// </summary>
public class PurchaseResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? SessionId { get; set; }
    public string? CheckoutUrl { get; set; }

    public static PurchaseResult Succeeded(string? sessionId, string? checkoutUrl)
    {
        return new PurchaseResult { Success = true, SessionId = sessionId, CheckoutUrl = checkoutUrl };
    }

    public static PurchaseResult Failed(string error)
    {
        return new PurchaseResult { Success = false, Error = error };
    }
}

public class TrialResult
{
    public bool Success { get; set; }
    public string? TrialId { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? Error { get; set; }
}

public class ActivationResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }

    /// <summary>
    /// The parameterless constructor is the one the object initializers in PurchaseService use.
    /// </summary>
    public ActivationResult() { }

    public ActivationResult(bool success, string? error = null)
    {
        Success = success;
        Error = error;
    }
}

/// <summary>
/// Filled from the checkout-session reply with the web defaults. SessionId stays empty if the reply
/// omits it.
/// </summary>
public class SessionStatus
{
    public string SessionId { get; set; } = string.Empty;
    public string? Status { get; set; }
    public string? PaymentStatus { get; set; }
    public string? CustomerEmail { get; set; }
    public string? SubscriptionId { get; set; }
    public string? McpProductId { get; set; }
}

/// <summary>
/// A catalogue product as the server lists it
/// </summary>
public class McpProductInfo
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public decimal MonthlyPrice { get; set; }
    public decimal YearlyPrice { get; set; }
    public decimal StandardYearlyPrice { get; set; }
    public decimal ProYearlyPrice { get; set; }
    /// <summary>
    /// Percentages and prices are shown as the server sends them; nothing here computes them.
    /// </summary>
    public int YearlySavingsPercent { get; set; }
    public int DiscountPercent { get; set; }
    public int TrialDays { get; set; }
    public bool IsAvailable { get; set; }
    public int ToolCount { get; set; }
    public List<string> SupportedPlatforms { get; set; } = new();
    public List<string> Features { get; set; } = new();
}

// Internal response models for API parsing
internal class CheckoutResponse
{
    public string? CheckoutUrl { get; set; }
    public string? SessionId { get; set; }
}

internal class TrialResponse
{
    public bool Success { get; set; }
    public string? TrialId { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? Error { get; set; }
}

internal class ActivationResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

internal class PortalResponse
{
    public string? PortalUrl { get; set; }
}

internal class ProductsResponse
{
    /// <summary>
    /// The explicit name binds the "products" key regardless of the serializer options.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("products")]
    public List<McpProductInfo> Products { get; set; } = new();
}

internal class ErrorResponse
{
    public string? Error { get; set; }
}

/// <summary>
/// Also used for downgrade replies. Success must be true for Message to be returned.
/// </summary>
internal class UpgradeResponse
{
    public bool Success { get; set; }
    public string? Message { get; set; }
}

#endregion

using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Shell.Core.Services;

namespace Shell.UI.Services;

/// <summary>
/// Deep-link handler for payment completion
/// Handles mcp-shell://purchase/success URLs
/// </summary>
public class DeepLinkHandler
{
    private readonly HttpClient _httpClient;
    private readonly MultiLicenseManagerService _licenseManager;
    private const string DefaultLicenseServerUrl = "https://api.taltelor.example";

    public event EventHandler<PurchaseCompletedEventArgs>? PurchaseCompleted;
    public event EventHandler<DeepLinkErrorEventArgs>? DeepLinkError;

    public DeepLinkHandler(MultiLicenseManagerService licenseManager, string? serverUrl = null)
    {
        _licenseManager = licenseManager;
        // This handler owns its HttpClient and never disposes it, so it should be created once
        // rather than per link.
        _httpClient = new HttpClient
        {
            BaseAddress = new Uri(serverUrl ?? ServerUrl.Configured ?? DefaultLicenseServerUrl),
            Timeout = TimeSpan.FromSeconds(30)
        };
    }

    /// <summary>
    /// Handle a deep-link URL
    /// Supported formats:
    ///   mcp-shell://purchase/success?session_id=cs_xxx
    ///   mcp-shell://purchase/cancel?session_id=cs_xxx
    /// </summary>
    public async Task HandleUrlAsync(string url)
    {
        try
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                RaiseError("Invalid URL format", url);
                return;
            }

            if (uri.Scheme != "mcp-shell")
            {
                RaiseError("Invalid URL scheme", url);
                return;
            }

            // Parse the path
            var path = uri.Host + uri.AbsolutePath;

            switch (path)
            {
                case "purchase/success":
                case "purchase//success":  // Handle potential double slash
                    await HandlePurchaseSuccessAsync(uri);
                    break;

                case "purchase/cancel":
                case "purchase//cancel":
                    // Cancel doesn't require verification, just acknowledge
                    break;

                default:
                    RaiseError($"Unknown deep link path: {path}", url);
                    break;
            }
        }
        catch (Exception ex)
        {
            RaiseError(ex.Message, url);
        }
    }

    /// <summary>
    /// Handle purchase success callback
    /// Calls Subscription API to get and save subscription information
    /// </summary>
    private async Task HandlePurchaseSuccessAsync(Uri uri)
    {
        // ParseQueryString URL-decodes the values and tolerates the leading '?'.
        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        var sessionId = query["session_id"];

        if (string.IsNullOrEmpty(sessionId))
        {
            RaiseError("Missing session_id parameter", uri.ToString());
            return;
        }

        // Get session status from server
        var sessionStatus = await GetSessionStatusAsync(sessionId);
        if (sessionStatus == null)
        {
            RaiseError("Failed to get session status", uri.ToString());
            return;
        }

        // Both checks are required: a session can be complete while its payment is still pending
        // or not needed.
        if (sessionStatus.Status != "complete" || sessionStatus.PaymentStatus != "paid")
        {
            RaiseError($"Payment not completed. Status: {sessionStatus.Status}", uri.ToString());
            return;
        }

        // Refresh licenses to load the new subscription
        await _licenseManager.RefreshAsync();

        PurchaseCompleted?.Invoke(this, new PurchaseCompletedEventArgs
        {
            SessionId = sessionId,
            McpProductId = sessionStatus.McpProductId ?? "",
            SubscriptionId = sessionStatus.SubscriptionId,
            CustomerEmail = sessionStatus.CustomerEmail
        });
    }

    private async Task<SessionStatusResponse?> GetSessionStatusAsync(string sessionId)
    {
        try
        {
            // sessionId comes from the external URL and is inserted into the path without
            // escaping.
            var response = await _httpClient.GetAsync($"/api/v2/checkout/session/{sessionId}");

            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var result = await response.Content.ReadFromJsonAsync<SessionStatusResponse>();
            return result;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void RaiseError(string message, string url)
    {
        DeepLinkError?.Invoke(this, new DeepLinkErrorEventArgs
        {
            Message = message,
            Url = url
        });
    }
}

/// <summary>
/// Purchase completed event arguments
/// </summary>
public class PurchaseCompletedEventArgs : EventArgs
{
    public string SessionId { get; set; } = "";
    public string McpProductId { get; set; } = "";
    public string? SubscriptionId { get; set; }
    public string? CustomerEmail { get; set; }
    /// <summary>
    /// HandlePurchaseSuccessAsync never sets this.
    /// </summary>
    public string? LicenseKey { get; set; }
}

/// <summary>
/// Deep-link error event arguments
/// </summary>
public class DeepLinkErrorEventArgs : EventArgs
{
    public string Message { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>
/// Session status response from server
/// </summary>
internal class SessionStatusResponse
{
    public string? Status { get; set; }
    public string? PaymentStatus { get; set; }
    public string? CustomerEmail { get; set; }
    public string? SubscriptionId { get; set; }
    public string? McpProductId { get; set; }
}

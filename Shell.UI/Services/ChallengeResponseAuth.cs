using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace Shell.UI.Services;

/// <summary>
/// Challenge-Response based authentication client
/// Prevents replay attacks by including timestamp and challenge in the authentication flow
/// </summary>
public class ChallengeResponseAuth
{
    private readonly HttpClient _httpClient;
    private readonly Func<string> _getFingerprintFunc;
    private const string DefaultLicenseServerUrl = "https://api.taltelor.example";

    // Shared secret for HMAC (must match server configuration)
    // In production, this should be obtained securely or use asymmetric crypto
    private static readonly byte[] SharedSecret = Encoding.UTF8.GetBytes("YOUR_SHARED_SECRET_HERE");

    /// <summary>
    /// Without a fingerprint function, a hash of machine name, user name and OS version is used, so
    /// the same license can fail after a rename or an OS update.
    /// </summary>
    public ChallengeResponseAuth(HttpClient httpClient, Func<string>? getFingerprintFunc = null)
    {
        _httpClient = httpClient;
        _getFingerprintFunc = getFingerprintFunc ?? GetLocalMachineFingerprint;
    }

    /// <summary>
    /// Verify license using challenge-response flow
    /// </summary>
    public async Task<ChallengeVerifyResult> VerifyAsync(string licenseKey)
    {
        // All failures become a result instead of an exception; CanRetry is set only for network
        // errors, timeouts and an expired challenge.
        try
        {
            // Step 1: Request challenge
            var challengeResponse = await RequestChallengeAsync(licenseKey);
            if (!challengeResponse.Success)
            {
                return new ChallengeVerifyResult
                {
                    Success = false,
                    Error = challengeResponse.Error ?? "Failed to get challenge",
                    ErrorCode = "CHALLENGE_FAILED"
                };
            }

            // Step 2: Compute response
            var fingerprint = _getFingerprintFunc();
            // Unix seconds, formatted with the default culture in the signed string and sent as a
            // JSON number, so both sides have to format it the same way.
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // The challenge is used as returned; a successful response with no Challenge field
            // gives null, and the signed string starts with an empty field.
            var response = ComputeResponse(challengeResponse.Challenge!, fingerprint, timestamp);

            // Step 3: Submit response for verification
            var verifyResult = await SubmitResponseAsync(licenseKey, challengeResponse.Challenge!, response, timestamp);
            return verifyResult;
        }
        catch (HttpRequestException ex)
        {
            return new ChallengeVerifyResult
            {
                Success = false,
                Error = "Network error: " + ex.Message,
                ErrorCode = "NETWORK_ERROR",
                CanRetry = true
            };
        }
        catch (TaskCanceledException)
        {
            return new ChallengeVerifyResult
            {
                Success = false,
                Error = "Request timed out",
                ErrorCode = "TIMEOUT",
                CanRetry = true
            };
        }
        catch (Exception ex)
        {
            return new ChallengeVerifyResult
            {
                Success = false,
                Error = "Verification error: " + ex.Message,
                ErrorCode = "UNKNOWN_ERROR"
            };
        }
    }

    /// <summary>
    /// Request a challenge from the server
    /// </summary>
    private async Task<ChallengeApiResponse> RequestChallengeAsync(string licenseKey)
    {
        var requestBody = new { licenseKey };

        var response = await _httpClient.PostAsJsonAsync("/api/v2/subscriptions/challenge", requestBody);

        // On a non-success status the body is returned as text inside the error, because it may
        // not be JSON.
        if (response.IsSuccessStatusCode)
        {
            var result = await response.Content.ReadFromJsonAsync<ChallengeApiResponse>();
            // A "null" JSON body deserializes to null and is mapped to a failure.
            return result ?? new ChallengeApiResponse { Success = false, Error = "Invalid response" };
        }

        var errorContent = await response.Content.ReadAsStringAsync();
        return new ChallengeApiResponse
        {
            Success = false,
            Error = $"Challenge request failed: {errorContent}"
        };
    }

    /// <summary>
    /// Submit the computed response for verification
    /// </summary>
    private async Task<ChallengeVerifyResult> SubmitResponseAsync(string licenseKey, string challenge, string response, long timestamp)
    {
        var requestBody = new
        {
            licenseKey,
            challenge,
            response,
            timestamp
        };

        var httpResponse = await _httpClient.PostAsJsonAsync("/api/v2/subscriptions/verify", requestBody);
        // The status code is not checked here; an error body in the VerifyApiResponse shape still
        // comes back as a result, and a body that is not JSON throws and ends in UNKNOWN_ERROR.
        var result = await httpResponse.Content.ReadFromJsonAsync<VerifyApiResponse>();

        if (result == null)
        {
            return new ChallengeVerifyResult
            {
                Success = false,
                Error = "Invalid server response",
                ErrorCode = "INVALID_RESPONSE"
            };
        }

        return new ChallengeVerifyResult
        {
            Success = result.Success,
            Error = result.Error,
            ErrorCode = result.ErrorCode,
            ServerTime = result.ServerTime,
            NextVerificationRequired = result.NextVerificationRequired,
            CanRetry = result.ErrorCode == "CHALLENGE_EXPIRED"
        };
    }

    /// <summary>
    /// Compute HMAC-SHA256 response
    /// Format: base64(HMAC-SHA256(SharedSecret, challenge|fingerprint|timestamp))
    /// </summary>
    private static string ComputeResponse(string challenge, string fingerprint, long timestamp)
    {
        // Field order and the '|' separator have to match the server exactly; a '|' inside any
        // field makes the split ambiguous.
        var data = $"{challenge}|{fingerprint}|{timestamp}";
        using var hmac = new HMACSHA256(SharedSecret);
        var hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
        return Convert.ToBase64String(hash);
    }

    /// <summary>
    /// Get a local machine fingerprint for challenge-response
    /// </summary>
    private static string GetLocalMachineFingerprint()
    {
        var components = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}";
        using var sha256 = SHA256.Create();
        var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(components));
        // A SHA-256 hash is 32 bytes, which is 44 Base64 characters, so taking 32 characters never
        // goes out of range.
        return Convert.ToBase64String(hash).Substring(0, 32);
    }
}

/// <summary>
/// Challenge request/response API types
/// </summary>
internal class ChallengeApiResponse
{
    /// <summary>
    /// Defaults to true, so a JSON body that has no "success" field counts as success.
    /// </summary>
    public bool Success { get; set; } = true;
    public string? Challenge { get; set; }
    public string? ChallengeId { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Verify API response
/// </summary>
internal class VerifyApiResponse
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? ErrorCode { get; set; }
    public DateTime? ServerTime { get; set; }
    public DateTime? NextVerificationRequired { get; set; }
}

/// <summary>
/// Challenge verification result
/// </summary>
public class ChallengeVerifyResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
    public string? ErrorCode { get; set; }
    public DateTime? ServerTime { get; set; }
    public DateTime? NextVerificationRequired { get; set; }
    public bool CanRetry { get; set; }

    /// <summary>
    /// Check if this is a fingerprint mismatch error
    /// </summary>
    public bool IsFingerprintMismatch => ErrorCode == "FINGERPRINT_MISMATCH";
}

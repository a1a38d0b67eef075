using System.Text.Json;
using Shell.UI.Services;

namespace Shell.Tests;

public class LicenseTests
{
    private static string BundlePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MCP-Shell", "license.bundle");

    [Fact]
    public async Task Licence_manager_against_the_server_grants_nothing()
    {
        using var licences = new MultiLicenseManagerService(machineFingerprint: "fp-licence-test");

        var load = await licences.CanLoadAsync("notes-mcp");
        Assert.False(load.Allowed);
        Assert.Equal("No license found", load.Reason);
        Assert.True(load.CanStartTrial);

        var trial = await licences.StartTrialAsync("notes-mcp");
        Assert.False(trial.Success);
        Assert.Equal("Trials are not available", trial.Error);
        Assert.Equal(TrialDeniedReason.TrialNotAvailable, trial.DeniedReason);

        var activation = await licences.ActivateAsync("NOTES-0000-0000");
        Assert.False(activation.Success);
        Assert.Contains("License key not found", activation.Error);

        Assert.StartsWith(TestEnvironment.ServerAddress, await licences.GetPurchaseUrlAsync("notes-mcp", "user@example.org"));
        await licences.RefreshAsync();
        Assert.Empty(await licences.GetAllMcpStatusesAsync());
        Assert.False((await licences.CanLoadAsync("notes-mcp")).Allowed);

        var verify = await new ChallengeResponseAuth(new HttpClient { BaseAddress = new Uri(TestEnvironment.ServerAddress) }, () => "fp")
            .VerifyAsync("NOTES-0000-0000");
        Assert.False(verify.Success);
        Assert.Equal("CHALLENGE_FAILED", verify.ErrorCode);
    }

    [Fact]
    public async Task Saved_bundle_lapses_lock_the_mcp()
    {
        var now = DateTime.UtcNow;
        var bundle = new MultiLicenseBundle
        {
            Trials = { ["trial-mcp"] = new TrialInfo { McpProductId = "trial-mcp", Status = TrialStatus.Active, TrialExpiresAt = now.AddDays(-1) } },
            Subscriptions =
            {
                ["lapsed-mcp"] = new McpSubscription { McpProductId = "lapsed-mcp", Status = McpSubscriptionStatus.Active, SubscriptionExpiry = now.AddDays(-8) },
                ["offline-mcp"] = new McpSubscription
                {
                    McpProductId = "offline-mcp", Status = McpSubscriptionStatus.Active, SubscriptionExpiry = now.AddDays(30), LastOnlineVerified = now.AddDays(-20)
                },
                ["revoked-mcp"] = new McpSubscription
                {
                    McpProductId = "revoked-mcp", Status = McpSubscriptionStatus.Active, SubscriptionExpiry = now.AddDays(30), IsRevoked = true, RevokeReason = "Refunded"
                }
            }
        };
        Directory.CreateDirectory(Path.GetDirectoryName(BundlePath)!);
        File.WriteAllText(BundlePath, JsonSerializer.Serialize(bundle));
        try
        {
            using var licences = new MultiLicenseManagerService(machineFingerprint: "fp-bundle-test");

            var trial = await licences.CanLoadAsync("trial-mcp");
            Assert.Equal((false, "Trial has expired"), (trial.Allowed, trial.Reason));
            Assert.True((await licences.GetMcpStatusAsync("trial-mcp")).IsExpired);

            var lapsed = await licences.CanLoadAsync("lapsed-mcp");
            Assert.Equal((false, "Subscription has expired"), (lapsed.Allowed, lapsed.Reason));

            var offline = await licences.CanLoadAsync("offline-mcp");
            Assert.False(offline.Allowed);
            Assert.True(offline.RequiresOnlineVerification);
            Assert.StartsWith("Online verification required", (await licences.GetMcpStatusAsync("offline-mcp")).LockReason);

            Assert.Equal((false, "Refunded"), ((await licences.CanLoadAsync("revoked-mcp")).Allowed, (await licences.CanLoadAsync("revoked-mcp")).Reason));
            Assert.Equal(4, (await licences.GetAllMcpStatusesAsync()).Count);
        }
        finally
        {
            File.Delete(BundlePath);
        }
    }

    [Theory]
    [InlineData("mcp-shell://purchase/success?session_id=cs_unknown", "Failed to get session status")]
    [InlineData("mcp-shell://purchase/success", "Missing session_id parameter")]
    [InlineData("mcp-shell://purchase/refund", "Unknown deep link path: purchase/refund")]
    [InlineData("https://example.org/purchase/success", "Invalid URL scheme")]
    [InlineData("not a url", "Invalid URL format")]
    public async Task Deep_link_errors_are_reported(string url, string message)
    {
        using var licences = new MultiLicenseManagerService(machineFingerprint: "fp-link-test");
        var links = new DeepLinkHandler(licences);
        var errors = new List<string>();
        links.DeepLinkError += (_, e) => errors.Add(e.Message);

        await links.HandleUrlAsync(url);
        Assert.Equal([message], errors);
    }

    [Fact]
    public async Task Deep_link_for_an_unpaid_checkout_completes_nothing()
    {
        using var licences = new MultiLicenseManagerService(machineFingerprint: "fp-link-test");
        var checkout = await licences.GetPurchaseUrlAsync("notes-mcp", "user@example.org");
        var sessionId = checkout!.Split('/').Last();
        var links = new DeepLinkHandler(licences);
        var errors = new List<string>();
        var completed = 0;
        links.DeepLinkError += (_, e) => errors.Add(e.Message);
        links.PurchaseCompleted += (_, _) => completed++;

        await links.HandleUrlAsync($"mcp-shell://purchase/success?session_id={sessionId}");
        await links.HandleUrlAsync($"mcp-shell://purchase/cancel?session_id={sessionId}");

        Assert.Equal(["Payment not completed. Status: open"], errors);
        Assert.Equal(0, completed);
        Assert.False((await licences.CanLoadAsync("notes-mcp")).Allowed);
    }
}

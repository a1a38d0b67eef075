/*
 * Keeps a per-machine record of product subscriptions and trials, mirrored to a JSON file under
 * the user's application data folder and refreshed from a licensing server. The constructor loads
 * the file and starts an hourly timer plus a sync five seconds later. The public checks first call
 * EnsureSyncedAsync and then read the in-memory bundle. Syncs, verification and saves share that
 * bundle. Any path that changes it writes it back to disk and raises StatusChanged on the thread
 * pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Shell.Core.Interfaces;
using Shell.Core.Services;
using ShellMcpStatus = Shell.Core.Interfaces.McpLicenseStatus;

namespace Shell.UI.Services
{
    /// <summary>
    /// Answers install, load and tool-use checks from the cached bundle, preferring a product's
    /// subscription over its trial. It also starts trials, activates keys and asks the server for
    /// checkout links.
    /// </summary>
    public class MultiLicenseManagerService : IMcpInstallationGate, IDisposable
    {
        private readonly HttpClient _httpClient;
        private readonly string _bundlePath;
        private readonly string _machineFingerprint;
        private readonly ChallengeResponseAuth _challengeAuth;
        /// <summary>
        /// Loaded from disk in the constructor and replaced with an empty bundle if missing or
        /// unreadable, so after construction it is non-null. Later writes replace or add entries by
        /// product id.
        /// </summary>
        private MultiLicenseBundle? _bundle;
        /// <summary>
        /// Records when a sync last started, whether or not it succeeded. A failed sync therefore
        /// still holds off EnsureSyncedAsync retries for a full interval.
        /// </summary>
        private DateTime? _lastSyncAttempt;
        private readonly TimeSpan _syncInterval = TimeSpan.FromHours(1);
        private System.Timers.Timer? _syncTimer;
        /// <summary>
        /// Lets only one SyncWithServerAsync run at a time, whether started by the timer, the
        /// startup task, EnsureSyncedAsync or RefreshAsync.
        /// </summary>
        private readonly SemaphoreSlim _lock = new(1, 1);
        private bool _isDisposed;

        private const int MaxOfflineDays = 14;
        private const int GracePeriodDays = 7;
        private const string DefaultLicenseServerUrl = "https://api.licensing.example";

        public event EventHandler<McpLicenseStatusChangedEventArgs>? StatusChanged;

        public string MachineFingerprint => _machineFingerprint;

        /// <summary>
        /// Any argument left null falls back to a computed value. For the server URL that is
        /// ServerUrl.Configured, then the default constant. For the fingerprint it is the hash from
        /// GetMachineFingerprint.
        /// </summary>
        public MultiLicenseManagerService(string? licenseServerUrl = null, string? machineFingerprint = null)
        {
            _httpClient = new HttpClient
            {
                BaseAddress = new Uri(licenseServerUrl ?? ServerUrl.Configured ?? DefaultLicenseServerUrl),
                Timeout = TimeSpan.FromSeconds(10)
            };
            // The lambda reads _machineFingerprint only when ChallengeResponseAuth invokes it, so
            // it sees the value assigned on the next line.
            _challengeAuth = new ChallengeResponseAuth(_httpClient, () => _machineFingerprint);
            _machineFingerprint = machineFingerprint ?? GetMachineFingerprint();
            _bundlePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MCP-Shell", "license.bundle");

            // Loading must come before the sync starts so that the first sync sends the stored
            // BundleVersion instead of 0.
            LoadBundle();
            StartBackgroundSync();
        }

        private void StartBackgroundSync()
        {
            // AutoReset keeps the timer firing every hour until Dispose stops it.
            _syncTimer = new System.Timers.Timer(_syncInterval.TotalMilliseconds);
            _syncTimer.Elapsed += async (s, e) => await BackgroundSyncAsync();
            _syncTimer.AutoReset = true;
            _syncTimer.Start();

            // The first sync is delayed five seconds on the thread pool so that construction
            // returns without waiting on the network.
            _ = Task.Run(async () =>
            {
                await Task.Delay(5000);
                await SyncWithServerAsync();
            });
        }

        private async Task BackgroundSyncAsync()
        {
            // Exceptions are dropped here so a failed tick does not escape the timer's async
            // handler; the next tick tries again.
            try { await SyncWithServerAsync(); }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (_isDisposed) return;
            _isDisposed = true;
            _syncTimer?.Stop();
            _syncTimer?.Dispose();
            _httpClient.Dispose();
            _lock.Dispose();
        }

        public async Task<InstallationCheckResult> CanInstallAsync(string mcpProductId)
            => await CanLoadAsync(mcpProductId);

        /// <summary>
        /// Checks run in a fixed order. If a subscription record exists, only EvaluateSubscription
        /// decides, and the trial is not consulted. Otherwise an Active trial allows use until
        /// TrialExpiresAt. Anything else, including a trial in another status, ends in
        /// RequirePurchase.
        /// </summary>
        public async Task<InstallationCheckResult> CanLoadAsync(string mcpProductId)
        {
            await EnsureSyncedAsync();

            var subscription = _bundle?.Subscriptions.GetValueOrDefault(mcpProductId);
            if (subscription != null)
            {
                return EvaluateSubscription(subscription);
            }

            var trial = _bundle?.Trials.GetValueOrDefault(mcpProductId);
            if (trial != null && trial.Status == TrialStatus.Active)
            {
                // The remaining days are truncated, so 2.9 days left is reported as 2.
                if (DateTime.UtcNow < trial.TrialExpiresAt)
                    return InstallationCheckResult.AllowTrial((int)(trial.TrialExpiresAt - DateTime.UtcNow).TotalDays);
                else
                    return InstallationCheckResult.Deny("Trial has expired", false, true);
            }

            return InstallationCheckResult.RequirePurchase("No license found", true);
        }

        public async Task<InstallationCheckResult> CanUseToolsAsync(string mcpProductId)
            => await CanLoadAsync(mcpProductId);

        /// <summary>
        /// Builds a display status from the same records as CanLoadAsync. A subscription fills the
        /// licence fields, a trial fills the trial fields, and with neither record the product is
        /// marked as able to start a trial.
        /// </summary>
        public async Task<ShellMcpStatus> GetMcpStatusAsync(string mcpProductId)
        {
            await EnsureSyncedAsync();

            var status = new ShellMcpStatus
            {
                McpProductId = mcpProductId,
                McpName = GetMcpName(mcpProductId)
            };

            var subscription = _bundle?.Subscriptions.GetValueOrDefault(mcpProductId);
            if (subscription != null)
            {
                // A subscription counts as licensed only when its status is Active and it is not
                // revoked; grace periods do not count.
                status.IsLicensed = subscription.Status == McpSubscriptionStatus.Active && !subscription.IsRevoked;
                status.IsExpired = subscription.Status == McpSubscriptionStatus.Expired;
                status.ExpiresAt = subscription.SubscriptionExpiry;
                status.DaysRemaining = subscription.DaysRemaining;
                status.MaskedLicenseKey = MaskLicenseKey(subscription.LicenseKey);
                status.Plan = subscription.Period.ToString();
                status.LastOnlineVerified = subscription.LastOnlineVerified;
                status.OfflineDays = subscription.OfflineDays;
                status.NeedsOnlineVerification = subscription.RequiresOnlineVerification;

                // Revocation takes priority over the offline check for the lock reason. A revoked
                // subscription that is also long offline shows the revoke reason.
                if (subscription.IsRevoked)
                {
                    status.IsLocked = true;
                    status.LockReason = subscription.RevokeReason ?? "License revoked";
                }
                else if (subscription.RequiresOnlineVerification)
                {
                    status.IsLocked = true;
                    status.LockReason = $"Online verification required (offline {subscription.OfflineDays} days)";
                }

                return status;
            }

            var trial = _bundle?.Trials.GetValueOrDefault(mcpProductId);
            if (trial != null)
            {
                // IsInTrial and IsExpired both check the clock as well as Status, so an Active
                // trial past its end date reads as expired and not in trial.
                status.IsInTrial = trial.Status == TrialStatus.Active && DateTime.UtcNow < trial.TrialExpiresAt;
                status.DaysRemaining = trial.DaysRemaining;
                status.ExpiresAt = trial.TrialExpiresAt;
                status.IsExpired = trial.Status == TrialStatus.Expired || DateTime.UtcNow >= trial.TrialExpiresAt;
                // Any trial record, even an expired one, rules out starting another trial.
                status.CanStartTrial = false;
                return status;
            }

            status.CanStartTrial = true;
            return status;
        }

        public async Task<IReadOnlyList<ShellMcpStatus>> GetAllMcpStatusesAsync()
        {
            await EnsureSyncedAsync();
            var statuses = new List<ShellMcpStatus>();
            if (_bundle != null)
            {
                // Covers every product that has a subscription, a trial or both, once each. Each
                // GetMcpStatusAsync call rechecks the sync interval, but the sync just done above
                // normally keeps it from syncing again.
                var productIds = _bundle.Subscriptions.Keys.Union(_bundle.Trials.Keys).Distinct();
                foreach (var id in productIds)
                    statuses.Add(await GetMcpStatusAsync(id));
            }
            return statuses;
        }

        public async Task RefreshAsync()
        {
            // Calling SyncWithServerAsync directly bypasses the interval check in
            // EnsureSyncedAsync, so a sync always runs, waiting its turn on the lock.
            await SyncWithServerAsync(force: true);
        }

        /// <summary>
        /// The reply body is parsed whatever the HTTP status. On success the trial is stored under
        /// the requested product id, saved, and announced. Failures return the server's error and
        /// denial reason, or the exception message.
        /// </summary>
        public async Task<StartTrialResult> StartTrialAsync(string mcpProductId, string? email = null)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("/api/v2/trials/start", new
                {
                    McpProductId = mcpProductId,
                    MachineFingerprint = _machineFingerprint,
                    Email = email
                });

                var result = await response.Content.ReadFromJsonAsync<StartTrialApiResponse>();

                if (result?.Success == true && result.Trial != null)
                {
                    _bundle ??= CreateEmptyBundle();
                    _bundle.Trials[mcpProductId] = result.Trial;
                    await SaveBundleAsync();
                    RaiseStatusChanged(mcpProductId, LicenseChangeType.TrialStarted);

                    return new StartTrialResult { Success = true, Trial = result.Trial };
                }

                return new StartTrialResult
                {
                    Success = false,
                    Error = result?.Error ?? "Unknown error",
                    DeniedReason = result?.DeniedReason
                };
            }
            catch (Exception ex)
            {
                return new StartTrialResult { Success = false, Error = "Failed to start trial: " + ex.Message };
            }
        }

        /// <summary>
        /// Only a success status with Success true and a subscription in the body changes state.
        /// The subscription is keyed by the product id the server returns, not by anything derived
        /// from the key. In every other case the raw response body is returned as the error text.
        /// </summary>
        public async Task<ActivationResult> ActivateAsync(string licenseKey)
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("/api/v2/subscriptions/activate", new
                {
                    LicenseKey = licenseKey,
                    MachineFingerprint = _machineFingerprint,
                    MachineName = Environment.MachineName
                });

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<ActivationApiResponse>();
                    if (result?.Success == true && result.Subscription != null)
                    {
                        _bundle ??= CreateEmptyBundle();
                        _bundle.Subscriptions[result.Subscription.McpProductId] = result.Subscription;
                        await SaveBundleAsync();
                        RaiseStatusChanged(result.Subscription.McpProductId, LicenseChangeType.Activated);
                        return new ActivationResult(true, "License activated successfully");
                    }
                }

                var error = await response.Content.ReadAsStringAsync();
                return new ActivationResult(false, "Activation failed: " + error);
            }
            catch (Exception ex)
            {
                return new ActivationResult(false, "Activation error: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the server's checkout URL, or null if the reply lacks one or any step throws.
        /// The period defaults to "monthly".
        /// </summary>
        public async Task<string?> GetPurchaseUrlAsync(string mcpProductId, string email, string period = "monthly")
        {
            try
            {
                var response = await _httpClient.PostAsJsonAsync("/api/v2/checkout/create", new
                {
                    Email = email,
                    McpProductId = mcpProductId,
                    Period = period,
                    MachineFingerprint = _machineFingerprint
                });

                var result = await response.Content.ReadFromJsonAsync<CheckoutApiResponse>();
                return result?.CheckoutUrl;
            }
            catch { return null; }
        }

        /// <summary>
        /// Decides in this order: a revoked flag denies, a Revoked or Cancelled status requires
        /// purchase, and a past expiry either allows within grace or requires purchase. Beyond 14
        /// offline days it requires going online, and otherwise it allows. Other statuses such as
        /// Suspended or PastDue fall through to the date checks.
        /// </summary>
        private InstallationCheckResult EvaluateSubscription(McpSubscription subscription)
        {
            if (subscription.IsRevoked)
                return InstallationCheckResult.Deny(subscription.RevokeReason ?? "License has been revoked", false, true);

            if (subscription.Status == McpSubscriptionStatus.Revoked || subscription.Status == McpSubscriptionStatus.Cancelled)
                return InstallationCheckResult.RequirePurchase("License cancelled or revoked", true);

            if (DateTime.UtcNow > subscription.SubscriptionExpiry)
            {
                // The grace length comes from the subscription itself, which defaults to 7. For
                // example, expiry 3 days ago with 7 grace days leaves about 4 days, reported as
                // "Grace period: 4 days remaining to renew".
                var graceEnd = subscription.SubscriptionExpiry.AddDays(subscription.GracePeriodDays);
                if (DateTime.UtcNow <= graceEnd)
                {
                    var graceDaysRemaining = (int)(graceEnd - DateTime.UtcNow).TotalDays;
                    return new InstallationCheckResult
                    {
                        Allowed = true,
                        Reason = $"Grace period: {graceDaysRemaining} days remaining to renew",
                        IsInGracePeriod = true,
                        GracePeriodDaysRemaining = graceDaysRemaining
                    };
                }
                return InstallationCheckResult.RequirePurchase("Subscription has expired", false);
            }

            if (subscription.LastOnlineVerified.HasValue)
            {
                // TimeSpan.Days gives whole days, so with the default limit of 14, an offline time
                // of 14.9 days still passes and 15 days requires going online. A subscription
                // never verified online skips this check.
                var offlineDays = (DateTime.UtcNow - subscription.LastOnlineVerified.Value).Days;
                if (offlineDays > subscription.MaxOfflineDays)
                    return InstallationCheckResult.RequireOnline($"Offline for {offlineDays} days. Please connect to verify license.");
            }

            return new InstallationCheckResult
            {
                Allowed = true,
                Reason = "Licensed",
                ExpiresAt = subscription.SubscriptionExpiry
            };
        }

        /// <summary>
        /// Syncs only when no sync has been attempted or more than one hour has passed since the
        /// last attempt. Callers then read _bundle right after, possibly with data from a failed
        /// sync.
        /// </summary>
        private async Task EnsureSyncedAsync()
        {
            if (_lastSyncAttempt == null || DateTime.UtcNow - _lastSyncAttempt > _syncInterval)
                await SyncWithServerAsync();
        }

        /// <summary>
        /// Runs under _lock and sends the machine fingerprint and current bundle version. It merges
        /// the server's subscriptions and trials into the bundle, saves it and reports changes,
        /// then re-verifies active subscriptions. A throw from the post, as when offline, goes
        /// straight to the catch and skips verification. A non-success reply still reaches it.
        /// </summary>
        private async Task SyncWithServerAsync(bool force = false)
        {
            await _lock.WaitAsync();
            try
            {
                _lastSyncAttempt = DateTime.UtcNow;

                var request = new
                {
                    MachineFingerprint = _machineFingerprint,
                    BundleVersion = _bundle?.BundleVersion ?? 0
                };

                var response = await _httpClient.PostAsJsonAsync("/api/v2/subscriptions/sync", request);

                if (response.IsSuccessStatusCode)
                {
                    var result = await response.Content.ReadFromJsonAsync<SyncBundleApiResponse>();
                    if (result != null && string.IsNullOrEmpty(result.Error))
                    {
                        // The snapshot copies the dictionary, so entries replaced below leave the
                        // old objects in place for DetectAndRaiseChanges to compare against.
                        var oldBundle = _bundle == null ? null : new MultiLicenseBundle
                        {
                            Subscriptions = new Dictionary<string, McpSubscription>(_bundle.Subscriptions)
                        };
                        _bundle ??= CreateEmptyBundle();

                        if (result.Subscriptions != null)
                        {
                            foreach (var sub in result.Subscriptions)
                            {
                                // Each server entry replaces the local one entirely. Fields the
                                // server does not send, such as IsRevoked, Period and the grace
                                // and offline limits, return to their defaults. An unparseable
                                // expiry becomes DateTime.MaxValue, meaning it never expires, and
                                // LastOnlineVerified is reset to now.
                                _bundle.Subscriptions[sub.McpProductId] = new McpSubscription
                                {
                                    McpProductId = sub.McpProductId,
                                    LicenseKey = sub.LicenseKey!,
                                    Status = ParseSubscriptionStatus(sub.Status),
                                    SubscriptionExpiry = DateTime.TryParse(sub.ExpiresAt, out var d) ? d : DateTime.MaxValue,
                                    Signature = sub.Signature,
                                    LastOnlineVerified = DateTime.UtcNow
                                };
                            }
                        }

                        if (result.Trials != null)
                        {
                            foreach (var trial in result.Trials)
                            {
                                // Trials from the server are always stored as Active; an
                                // unparseable end date becomes seven days from now. Local entries
                                // the server does not mention are kept.
                                _bundle.Trials[trial.McpProductId] = new TrialInfo
                                {
                                    McpProductId = trial.McpProductId,
                                    TrialExpiresAt = DateTime.TryParse(trial.ExpiresAt, out var d) ? d : DateTime.UtcNow.AddDays(7),
                                    Status = TrialStatus.Active
                                };
                            }
                        }

                        _bundle.BundleVersion = result.BundleVersion;
                        _bundle.LastSyncedAt = DateTime.UtcNow;
                        _bundle.UpdatedAt = DateTime.UtcNow;
                        await SaveBundleAsync();

                        DetectAndRaiseChanges(oldBundle, _bundle);
                    }
                }

                await VerifyActiveSubscriptionsAsync();
            }
            catch (Exception) { }
            finally { _lock.Release(); }
        }

        /// <summary>
        /// Matching is case-insensitive through ToLower, so "Past_Due" maps to PastDue; null and
        /// any unlisted string map to Pending.
        /// </summary>
        private static McpSubscriptionStatus ParseSubscriptionStatus(string? status) => status?.ToLower() switch
        {
            "active" => McpSubscriptionStatus.Active,
            "suspended" => McpSubscriptionStatus.Suspended,
            "cancelled" => McpSubscriptionStatus.Cancelled,
            "expired" => McpSubscriptionStatus.Expired,
            "past_due" => McpSubscriptionStatus.PastDue,
            _ => McpSubscriptionStatus.Pending
        };

        /// <summary>
        /// Runs inside the sync's lock and checks every Active subscription that has a key through
        /// the challenge-response exchange. A fingerprint mismatch suspends and revokes it. A
        /// success refreshes LastOnlineVerified. Any other failure leaves the record unchanged, so
        /// its offline clock keeps running.
        /// </summary>
        private async Task VerifyActiveSubscriptionsAsync()
        {
            if (_bundle?.Subscriptions == null) return;

            foreach (var (mcpId, sub) in _bundle.Subscriptions)
            {
                if (sub.Status == McpSubscriptionStatus.Active && !string.IsNullOrEmpty(sub.LicenseKey))
                {
                    try
                    {
                        var result = await _challengeAuth.VerifyAsync(sub.LicenseKey);
                        if (!result.Success && result.IsFingerprintMismatch)
                        {
                            // Only entry fields change, not the dictionary itself, so the
                            // enumeration continues without error.
                            sub.Status = McpSubscriptionStatus.Suspended;
                            sub.IsRevoked = true;
                            sub.RevokeReason = "License verification failed - machine fingerprint mismatch";
                            RaiseStatusChanged(mcpId, LicenseChangeType.Revoked);
                        }
                        else if (result.Success)
                        {
                            sub.LastOnlineVerified = DateTime.UtcNow;
                        }
                    }
                    catch (Exception) { }
                }
            }
            // The bundle is written after the loop even when no entry changed.
            await SaveBundleAsync();
        }

        /// <summary>
        /// A missing file, unreadable file, bad JSON or JSON "null" all end with a fresh empty
        /// bundle, because the catch and the final assignment cover every case.
        /// </summary>
        private void LoadBundle()
        {
            try
            {
                if (File.Exists(_bundlePath))
                {
                    var json = File.ReadAllText(_bundlePath);
                    _bundle = JsonSerializer.Deserialize<MultiLicenseBundle>(json);
                }
            }
            catch { _bundle = null; }

            _bundle ??= CreateEmptyBundle();
        }

        /// <summary>
        /// Creates the folder on first save and writes indented JSON. Write failures are ignored,
        /// so changes then live only in memory until a later save succeeds.
        /// </summary>
        private async Task SaveBundleAsync()
        {
            try
            {
                var dir = Path.GetDirectoryName(_bundlePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var json = JsonSerializer.Serialize(_bundle, new JsonSerializerOptions { WriteIndented = true });
                await File.WriteAllTextAsync(_bundlePath, json);
            }
            catch { }
        }

        /// <summary>
        /// The bundle is stamped with this machine's fingerprint and the current time for both
        /// created and updated.
        /// </summary>
        private MultiLicenseBundle CreateEmptyBundle() => new()
        {
            MachineFingerprint = _machineFingerprint,
            CreatedAt = DateTime.UtcNow,
            UpdatedAt = DateTime.UtcNow
        };

        /// <summary>
        /// Hashes machine name, user name and OS version string with SHA-256. The 32-byte hash is
        /// 44 Base64 characters, cut to the first 32. A change in any of the three, such as an OS
        /// version update, gives a different fingerprint.
        /// </summary>
        private static string GetMachineFingerprint()
        {
            var components = $"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion}";
            using var sha256 = SHA256.Create();
            return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes(components))).Substring(0, 32);
        }

        /// <summary>
        /// Three known product ids map to display names; any other id is shown as it is.
        /// </summary>
        private static string GetMcpName(string mcpProductId) => mcpProductId switch
        {
            "quickbooks-mcp" => "QuickBooks Desktop",
            "sage-mcp" => "Sage 50",
            "tally-mcp" => "Tally Prime",
            _ => mcpProductId
        };

        /// <summary>
        /// Keeps the first and last four characters, so "ABCD1234WXYZ" shows as "ABCD...WXYZ". Keys
        /// that are empty or shorter than eight characters show only "****".
        /// </summary>
        private static string MaskLicenseKey(string licenseKey)
        {
            if (string.IsNullOrEmpty(licenseKey) || licenseKey.Length < 8) return "****";
            return licenseKey.Substring(0, 4) + "..." + licenseKey.Substring(licenseKey.Length - 4);
        }

        /// <summary>
        /// Compares subscriptions only, and raises at most one event per product. In priority order
        /// these are a new entry as Activated, a newly set revoked flag as Revoked, and a later
        /// expiry as Renewed. Nothing is raised when there was no earlier bundle.
        /// </summary>
        private void DetectAndRaiseChanges(MultiLicenseBundle? oldBundle, MultiLicenseBundle newBundle)
        {
            if (oldBundle == null) return;

            foreach (var (mcpId, newSub) in newBundle.Subscriptions)
            {
                var oldSub = oldBundle.Subscriptions.GetValueOrDefault(mcpId);
                if (oldSub == null)
                    RaiseStatusChanged(mcpId, LicenseChangeType.Activated);
                else if (newSub.IsRevoked && !oldSub.IsRevoked)
                    RaiseStatusChanged(mcpId, LicenseChangeType.Revoked);
                else if (newSub.SubscriptionExpiry > oldSub.SubscriptionExpiry)
                    RaiseStatusChanged(mcpId, LicenseChangeType.Renewed);
            }
        }

        private void RaiseStatusChanged(string mcpProductId, LicenseChangeType changeType)
        {
            // Runs on the thread pool so callers holding _lock are not blocked. The status is read
            // fresh there, and the event is raised on that pool thread.
            _ = Task.Run(async () =>
            {
                var status = await GetMcpStatusAsync(mcpProductId);
                StatusChanged?.Invoke(this, new McpLicenseStatusChangedEventArgs
                {
                    McpProductId = mcpProductId,
                    NewStatus = status,
                    ChangeType = changeType
                });
            });
        }
    }

    /// <summary>
    /// The on-disk shape written by SaveBundleAsync and read by LoadBundle, with subscriptions and
    /// trials each keyed by product id.
    /// </summary>
    public class MultiLicenseBundle
    {
        /// <summary>
        /// A new id is generated whenever an instance is created; deserialization overwrites it
        /// with the stored value if the JSON has one.
        /// </summary>
        public string BundleId { get; set; } = Guid.NewGuid().ToString("N");
        public string MachineFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// Sent to the server on each sync and replaced with the server's value after a successful
        /// one; 0 when no bundle exists.
        /// </summary>
        public long BundleVersion { get; set; }
        public Dictionary<string, McpSubscription> Subscriptions { get; set; } = new();
        public Dictionary<string, TrialInfo> Trials { get; set; } = new();
        public DateTime? LastSyncedAt { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime UpdatedAt { get; set; }
    }

    public class McpSubscription
    {
        public string SubscriptionId { get; set; } = string.Empty;
        public string McpProductId { get; set; } = string.Empty;
        public string LicenseKey { get; set; } = string.Empty;
        public string? StripeSubscriptionId { get; set; }
        public SubscriptionPeriod Period { get; set; }
        public DateTime SubscriptionStart { get; set; }
        public DateTime SubscriptionExpiry { get; set; }
        public DateTime? LastOnlineVerified { get; set; }
        public McpSubscriptionStatus Status { get; set; }
        public string MachineFingerprint { get; set; } = string.Empty;
        public bool IsRevoked { get; set; }
        public string? RevokeReason { get; set; }
        /// <summary>
        /// Per-subscription limits read by EvaluateSubscription and RequiresOnlineVerification;
        /// entries built during sync keep these defaults.
        /// </summary>
        public int MaxOfflineDays { get; set; } = 14;
        public int GracePeriodDays { get; set; } = 7;
        public string? Signature { get; set; }

        /// <summary>
        /// Returns -1 once expired, otherwise truncated whole days; 3.7 days left gives 3.
        /// </summary>
        public int DaysRemaining => DateTime.UtcNow >= SubscriptionExpiry ? -1 : (int)(SubscriptionExpiry - DateTime.UtcNow).TotalDays;
        /// <summary>
        /// Zero when the subscription was never verified online, so RequiresOnlineVerification
        /// stays false for such entries.
        /// </summary>
        public int OfflineDays => LastOnlineVerified.HasValue ? (int)(DateTime.UtcNow - LastOnlineVerified.Value).TotalDays : 0;
        public bool RequiresOnlineVerification => OfflineDays > MaxOfflineDays;
    }

    public class TrialInfo
    {
        public string TrialId { get; set; } = string.Empty;
        public string McpProductId { get; set; } = string.Empty;
        public DateTime TrialStartedAt { get; set; }
        public DateTime TrialExpiresAt { get; set; }
        public TrialStatus Status { get; set; }
        public string MachineFingerprint { get; set; } = string.Empty;
        /// <summary>
        /// Unlike subscriptions, an ended trial reports 0 rather than -1.
        /// </summary>
        public int DaysRemaining => DateTime.UtcNow >= TrialExpiresAt ? 0 : (int)(TrialExpiresAt - DateTime.UtcNow).TotalDays;
    }

    /// <summary>
    /// Returned by StartTrialAsync. Trial is set only on success, while Error and DeniedReason are
    /// filled only on failure.
    /// </summary>
    public class StartTrialResult
    {
        public bool Success { get; set; }
        public string? Error { get; set; }
        public TrialInfo? Trial { get; set; }
        public TrialDeniedReason? DeniedReason { get; set; }
    }
}

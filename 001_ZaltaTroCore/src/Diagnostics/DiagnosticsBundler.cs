using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ZaltaTro.Core.Discovery;
using ZaltaTro.Core.Storage;

namespace ZaltaTro.Core.Diagnostics;

/// <summary>
/// Default <see cref="IDiagnosticsBundler"/>: gathers a snapshot of local NIC config, the
/// default-gateway reachability check, the full IPv4+IPv6 route table, the most recent app-log
/// lines, Windows Defender Firewall status (Windows only), and reachability of the FenvoRix
/// cloud's own base URL, then writes it all out as a zip the user can attach to a support
/// request.
/// </summary>
public class DiagnosticsBundler : IDiagnosticsBundler
{
    /// <summary>
    /// Recent-log tail kept small enough to be a useful attachment rather than a megabytes
    /// dump, but generous enough to cover a few minutes of discovery attempts.
    /// </summary>
    private const int LogTailLines = 200;

    /// <summary>
    /// Path used for the FenvoRix-cloud reachability probe. A plain root request is enough for a
    /// connectivity check, without needing an authenticated or specific API path.
    /// </summary>
    private const string CloudReachabilityPath = "/";

    /// <summary>
    /// Default FenvoRix cloud base URL used when a caller does not supply one. Tests, and
    /// callers that need a different value, can pass one in via the constructor.
    /// </summary>
    private const string DefaultCloudBaseUrl = "https://fenvorix.aldatec.com";

    private readonly IPinger _pinger;
    private readonly HttpClient _httpClient;
    private readonly string _cloudBaseUrl;
    private readonly AppVersionInfo? _appVersion;
    private readonly Func<string?>? _buildSettingsSnapshot;

    /// <summary>
    /// Backwards-compatible parameterless-style constructor: uses a dedicated
    /// <see cref="HttpClient"/> and <see cref="ServerEndpoint.BaseUrl"/> as the cloud base URL.
    /// No <see cref="AppVersionInfo"/> is captured by this overload, which yields a
    /// "(not available)" version line in the manifest rather than a null-reference; prefer the
    /// fuller overload from a real app entry point so the real assembly version is stamped.
    /// </summary>
    public DiagnosticsBundler(IPinger pinger)
        : this(pinger, new HttpClient(), ServerEndpoint.BaseUrl)
    {
    }

    /// <summary>
    /// Test/DI-friendly overload: callers can supply their own <paramref name="httpClient"/> and
    /// <paramref name="cloudBaseUrl"/> (e.g. a fake/in-memory one) to make the cloud-reachability
    /// check deterministic, instead of needing a real network. <paramref name="appVersion"/> is
    /// stamped at the top of every manifest; leave it null ONLY for callers (e.g. the 1-arg
    /// backwards-compatible overload) that genuinely have no version to record.
    /// <paramref name="buildSettingsSnapshot"/> is an optional supplier of a settings snapshot
    /// folded into every bundle; leave it null when there is nothing meaningful to include.
    /// </summary>
    public DiagnosticsBundler(IPinger pinger, HttpClient httpClient, string cloudBaseUrl = DefaultCloudBaseUrl, AppVersionInfo? appVersion = null, Func<string?>? buildSettingsSnapshot = null)
    {
        _pinger = pinger;
        _httpClient = httpClient;
        _cloudBaseUrl = cloudBaseUrl.TrimEnd('/');
        _appVersion = appVersion;
        _buildSettingsSnapshot = buildSettingsSnapshot;
    }

    /// <summary>
    /// Any existing file at destinationPath is deleted and replaced. Collection runs before
    /// anything touches the disk, so a failed collect leaves the destination untouched.
    /// </summary>
    public async Task<string> CreateBundleAsync(string destinationPath, CancellationToken ct = default)
    {
        DiagnosticsSnapshot snapshot = await CollectAsync(ct);
        string manifest = BuildManifest(snapshot);

        // A fresh GUID-named folder per call keeps concurrent or repeated bundles from mixing
        // files; "N" format gives 32 hex digits with no dashes.
        string stagingDir = Path.Combine(Path.GetTempPath(), $"fenvorix-diag-{Guid.NewGuid():N}");
        Directory.CreateDirectory(stagingDir);
        try
        {
            await File.WriteAllTextAsync(Path.Combine(stagingDir, "manifest.txt"), manifest, ct);
            // The route table file is always written, even when it holds only the failure text.
            // The log and settings files are written only when non-empty.
            await File.WriteAllTextAsync(Path.Combine(stagingDir, "route_table.txt"), SensitiveTextRedactor.Redact(snapshot.RouteTableText), ct);
            if (!string.IsNullOrEmpty(snapshot.LogTail))
            {
                await File.WriteAllTextAsync(Path.Combine(stagingDir, "app_log_tail.txt"), SensitiveTextRedactor.Redact(snapshot.LogTail!), ct);
            }
            if (!string.IsNullOrEmpty(snapshot.SettingsText))
            {
                await File.WriteAllTextAsync(Path.Combine(stagingDir, "settings.txt"), SensitiveTextRedactor.Redact(snapshot.SettingsText!), ct);
            }

            // ZipFile.CreateFromDirectory throws if the destination already exists, so an older
            // bundle at the same path has to be removed first.
            if (File.Exists(destinationPath))
            {
                File.Delete(destinationPath);
            }
            System.IO.Compression.ZipFile.CreateFromDirectory(stagingDir, destinationPath);
        }
        finally
        {
            // Cleanup failure is swallowed so it cannot mask an exception from the try block or
            // fail a bundle that was already written.
            try
            {
                Directory.Delete(stagingDir, recursive: true);
            }
            catch
            {
                // staging dir is in TEMP; a leftover folder there is harmless for a one-shot bundle
            }
        }

        return destinationPath;
    }

    public async Task<DiagnosticsSnapshot> CollectAsync(CancellationToken ct = default)
    {
        // Interfaces and the gateway are read synchronously before the slower probes start; the
        // gateway decides whether a ping runs at all.
        IReadOnlyList<NicSnapshot> interfaces = ReadInterfaces();
        string? gateway = ReadDefaultGateway();

        // With no gateway the ping result is null ("not checked"), distinct from false ("ping
        // failed or threw").
        Task<bool?> pingTask = string.IsNullOrEmpty(gateway)
            ? Task.FromResult<bool?>(null)
            : PingGatewayAsync(gateway);
        Task<string> routeTableTask = ReadRouteTableAsync(ct);
        Task<FirewallCheckResult> firewallTask = CheckWindowsFirewallStatusAsync(ct);
        Task<CloudReachabilityResult> cloudTask = CheckCloudReachabilityAsync(ct);

        // The four probes run concurrently, so total wait is roughly the slowest one, with the
        // cloud probe capped at 5 s. Each probe catches its own exceptions, so WhenAll never
        // faults from them.
        await Task.WhenAll(pingTask, routeTableTask, firewallTask, cloudTask);

        // The log tail is read after the probes complete, so any lines logged while probing can
        // appear in it.
        string? logTail = ReadLogTail();
        CloudReachabilityResult cloud = cloudTask.Result;

        // CollectedAtUtc is stamped after collection finishes, not when it starts.
        return new DiagnosticsSnapshot(
            CollectedAtUtc: DateTimeOffset.UtcNow,
            Interfaces: interfaces,
            DefaultGatewayAddress: gateway,
            GatewayReachable: pingTask.Result,
            RouteTableText: routeTableTask.Result,
            LogTail: logTail,
            FirewallStatus: firewallTask.Result,
            CloudReachable: cloud.Reachable,
            CloudLatencyMs: cloud.LatencyMs,
            AppVersion: _appVersion,
            SettingsText: BuildSettingsSnapshot());
    }

    /// <summary>
    /// Asks the injected supplier for the settings snapshot to fold into the bundle, if one
    /// was provided. Null when there is no supplier or the supplier yields nothing; a snapshot
    /// that throws is treated as unavailable rather than failing bundle creation, consistent
    /// with the bundler's other best-effort diagnostics.
    /// </summary>
    private string? BuildSettingsSnapshot()
    {
        try
        {
            return _buildSettingsSnapshot?.Invoke();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A ping that throws is reported as false (unreachable), not null.
    /// </summary>
    private async Task<bool?> PingGatewayAsync(string gateway)
    {
        try
        {
            return await _pinger.PingAsync(gateway);
        }
        catch
        {
            return false;
        }
    }

    private static IReadOnlyList<NicSnapshot> ReadInterfaces()
    {
        List<NicSnapshot> result = new();
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            List<string> ips = nic.GetIPProperties().UnicastAddresses
                .Select(a => a.Address.ToString())
                .ToList();

            result.Add(new NicSnapshot(
                Name: nic.Name,
                Description: nic.Description,
                Type: nic.NetworkInterfaceType.ToString(),
                Status: nic.OperationalStatus.ToString(),
                MacAddress: nic.GetPhysicalAddress().ToString(),
                Speed: nic.Speed >= 0 ? $"{nic.Speed / 1_000_000} Mbps" : "unknown",
                IpAddresses: ips));
        }

        return result;
    }

    /// <summary>
    /// This returns the first usable gateway of the first up, non-loopback adapter in enumeration
    /// order; other adapters' gateways are ignored.
    /// </summary>
    private static string? ReadDefaultGateway()
    {
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
            {
                continue;
            }

            string? gateway = nic.GetIPProperties().GatewayAddresses
                .Select(g => g.Address.ToString())
                .FirstOrDefault(a => a != "0.0.0.0");
            if (gateway is not null)
            {
                return gateway;
            }
        }

        return null;
    }

    private static async Task<string> ReadRouteTableAsync(CancellationToken ct)
    {
        try
        {
            var psi = new ProcessStartInfo("route", "print")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using Process process = Process.Start(psi)!;
            // Stdout is read to the end before waiting for exit, so the child cannot block on a
            // full pipe buffer.
            string output = await process.StandardOutput.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            return output;
        }
        catch (Exception ex)
        {
            // Failures become text in the file instead of an exception, so bundle creation
            // continues without a route table.
            return "(failed to read route table: " + ex.Message + ")";
        }
    }

    /// <summary>
    /// The Windows Firewall rule name this app checks for. Kept as a single constant so
    /// <see cref="CheckWindowsFirewallStatusAsync"/> and any callers that need to name the rule
    /// agree on it.
    /// </summary>
    private const string FirewallRuleName = "FenvoRix Companion";

    /// <summary>
    /// Queries the Windows Firewall (via <c>netsh advfirewall</c>) for this app's own inbound
    /// rule and reports whether it is allowed to reach this machine. Any failure to run or read
    /// netsh yields an "unknown" result carrying the error message.
    /// </summary>
    public async Task<FirewallCheckResult> CheckWindowsFirewallStatusAsync(CancellationToken ct = default)
    {
        try
        {
            var psi = new ProcessStartInfo("netsh", $"advfirewall firewall show rule name=\"{FirewallRuleName}\"")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            using Process process = Process.Start(psi)!;
            string output = await process.StandardOutput.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);

            // Only stdout is parsed. Output on stderr or a non-zero exit code is not inspected.
            return ParseFirewallRuleOutput(output, FirewallRuleName);
        }
        catch (Exception ex)
        {
            return new FirewallCheckResult(Allowed: null, Detail: "Could not check Windows Firewall status: " + ex.Message);
        }
    }

    /// <summary>
    /// Parses raw <c>netsh advfirewall firewall show rule name="..."</c> output into a
    /// <see cref="FirewallCheckResult"/>, exposed separately from
    /// <see cref="CheckWindowsFirewallStatusAsync"/>'s process launching so it can be covered
    /// by deterministic unit tests over canned strings.
    /// </summary>
    /// <remarks>
    /// netsh prints one stanza per matching rule separated by a blank line; we locate the rule
    /// whose <c>Rule Name:</c> matches our own (so an unrelated rule that happens to share a
    /// prefix never false-matches), then read its <c>Enabled:</c>/<c>Profiles:</c> fields to
    /// decide whether it can actually admit inbound traffic on the current network profile.
    /// </remarks>
    public static FirewallCheckResult ParseFirewallRuleOutput(string netshOutput, string ruleName)
    {
        // An empty output, or netsh's "No rules match" text, yields Allowed = null (unknown), not
        // false.
        if (string.IsNullOrWhiteSpace(netshOutput) || netshOutput.Contains("No rules match", StringComparison.OrdinalIgnoreCase))
        {
            return new FirewallCheckResult(Allowed: null, Detail: $"No matching firewall rule found for \"{ruleName}\".");
        }

        // Match the rule-name field as its own whole line rather than anywhere in the stanza,
        // so a rule whose name merely starts with ours never false-matches.
        string[] stanzas = Regex.Split(netshOutput, @"(?=^Rule Name:)", RegexOptions.Multiline);
        string? matchingStanza = stanzas.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)
            && Regex.IsMatch(s, @"^Rule Name:\s*" + Regex.Escape(ruleName) + @"\s*$", RegexOptions.Multiline));

        if (matchingStanza is null)
        {
            return new FirewallCheckResult(Allowed: null, Detail: $"No matching firewall rule found for \"{ruleName}\".");
        }

        Match enabledMatch = Regex.Match(matchingStanza, @"^Enabled:\s*(\S+)", RegexOptions.Multiline);
        Match profilesMatch = Regex.Match(matchingStanza, @"^Profiles:\s*(.+)$", RegexOptions.Multiline);
        Match actionMatch = Regex.Match(matchingStanza, @"^Action:\s*(\S+)", RegexOptions.Multiline);

        // netsh's exact "Profiles:" wording varies ("Public", "Private", "Public, Private",
        // "All", a comma-joined list, etc.), so rather than enumerating exact strings we check
        // whether any of the accepted profile keywords are present.
        string profilesText = profilesMatch.Success ? profilesMatch.Value.Trim() : "Profiles: (unknown)";
        // A missing Profiles line counts as allowing inbound. "All" also matches as a substring,
        // and "Domain" alone does not count.
        bool profilesAllowInbound = !profilesMatch.Success
            || profilesMatch.Groups[1].Value.Contains("Private", StringComparison.OrdinalIgnoreCase)
            || profilesMatch.Groups[1].Value.Contains("Any", StringComparison.OrdinalIgnoreCase)
            || profilesMatch.Groups[1].Value.Contains("All", StringComparison.OrdinalIgnoreCase);

        // A missing Enabled line is treated as enabled. A missing Action line makes allowAction
        // false, so the whole result is Allowed = false.
        bool enabled = !enabledMatch.Success
            || string.Equals(enabledMatch.Groups[1].Value, "Yes", StringComparison.OrdinalIgnoreCase);
        bool allowAction = actionMatch.Success
            && string.Equals(actionMatch.Groups[1].Value, "Allow", StringComparison.OrdinalIgnoreCase);

        bool allowed = enabled && profilesAllowInbound && allowAction;

        string detail = $"{profilesText} -- {(actionMatch.Success ? actionMatch.Groups[1].Value : "unknown")} ({(enabled ? "enabled" : "disabled")})";
        return new FirewallCheckResult(Allowed: allowed, Detail: detail);
    }

    /// <summary>
    /// Probes reachability of the cloud base URL (injected via the constructor; a plain root
    /// request, see <see cref="CloudReachabilityPath"/>) with a SHORT 5-second timeout, so a
    /// slow/blocked cloud check can never meaningfully delay bundle creation. A dedicated timeout
    /// is applied via a linked <see cref="CancellationTokenSource"/> (instead of mutating
    /// <see cref="HttpClient.Timeout"/>, which would leak into the injected client's shared
    /// state). Any response, regardless of status code, counts as reachable -- "could we get TO
    /// the cloud", not "is everything healthy". ONLY connection-level failures mark the cloud
    /// UNreachable.
    /// </summary>
    public async Task<CloudReachabilityResult> CheckCloudReachabilityAsync(CancellationToken ct = default)
    {
        using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 5 s guard is linked to the caller's token, so either one cancels the request.
        timeoutCts.CancelAfter(TimeSpan.FromSeconds(5));

        var stopwatch = Stopwatch.StartNew();
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, _cloudBaseUrl + CloudReachabilityPath);
            using HttpResponseMessage response = await _httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, timeoutCts.Token);
            stopwatch.Stop();
            return new CloudReachabilityResult(
                Reachable: true,
                LatencyMs: stopwatch.ElapsedMilliseconds,
                Detail: $"Reached {_cloudBaseUrl} (HTTP {(int)response.StatusCode}) in {stopwatch.ElapsedMilliseconds} ms.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Our own 5-second guard fired (not the caller's token), so this is a timeout, not a
            // deliberate cancellation.
            return new CloudReachabilityResult(Reachable: false, LatencyMs: null, Detail: "Timed out reaching " + _cloudBaseUrl + " after 5s.");
        }
        catch (Exception ex)
        {
            // Connection-level failure (DNS, refused, TLS, socket error...): the cloud really is
            // unreachable from here, which is exactly what this check is for.
            return new CloudReachabilityResult(Reachable: false, LatencyMs: null, Detail: "Could not reach " + _cloudBaseUrl + ": " + ex.Message);
        }
    }

    private static string? ReadLogTail()
    {
        try
        {
            string path = UserDataPaths.Combine("logs", "app.log");
            if (!File.Exists(path))
            {
                // A missing log returns this placeholder instead of null, so the bundle still
                // contains app_log_tail.txt.
                return "(no app.log found -- this build has no file logging configured yet)";
            }

            // TakeLast streams the file but still reads it all; only the last 200 lines are kept.
            IEnumerable<string> lines = File.ReadLines(path).TakeLast(LogTailLines);
            return string.Join(Environment.NewLine, lines);
        }
        catch (Exception ex)
        {
            return "(failed to read app log: " + ex.Message + ")";
        }
    }

    /// <summary>
    /// The settings are redacted here as well, because the manifest embeds them inline rather than
    /// pointing to settings.txt.
    /// </summary>
    public static string BuildManifest(DiagnosticsSnapshot snapshot)
    {
        var sb = new StringBuilder();
        sb.AppendLine("FenvoRix Companion Diagnostics Bundle");
        sb.AppendLine($"Collected (UTC): {snapshot.CollectedAtUtc:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();
        sb.AppendLine("== App Version ==");
        sb.AppendLine(snapshot.AppVersion is null
            ? "(not available)"
            : $"v{snapshot.AppVersion.Version} ({snapshot.AppVersion.GitShortSha}), built {snapshot.AppVersion.BuildTimestampUtc} UTC");
        sb.AppendLine();
        sb.AppendLine("== Default Gateway ==");
        sb.AppendLine(snapshot.DefaultGatewayAddress is null
            ? "No default gateway found."
            : $"{snapshot.DefaultGatewayAddress} -- {(snapshot.GatewayReachable == true ? "reachable" : "NOT reachable")}");
        sb.AppendLine();
        sb.AppendLine("== Network Interfaces ==");
        sb.Append(FormatInterfaces(snapshot.Interfaces));
        sb.AppendLine("== Firewall ==");
        sb.AppendLine(snapshot.FirewallStatus is null
            ? "(not checked)"
            : (snapshot.FirewallStatus.Allowed == true ? "Allowed" : snapshot.FirewallStatus.Allowed == false ? "BLOCKED" : "Unknown") + " -- " + snapshot.FirewallStatus.Detail);
        sb.AppendLine();
        sb.AppendLine("== Cloud Reachability ==");
        sb.AppendLine(snapshot.CloudReachable is null
            ? "(not checked)"
            : (snapshot.CloudReachable == true ? "Reachable" : "NOT reachable")
              + (snapshot.CloudLatencyMs is long ms ? $" ({ms} ms)" : string.Empty));
        sb.AppendLine();
        sb.AppendLine("== Route Table ==");
        sb.AppendLine("(see route_table.txt)");
        sb.AppendLine();
        sb.AppendLine("== App Log Tail ==");
        sb.AppendLine(string.IsNullOrEmpty(snapshot.LogTail) ? "(none)" : "(see app_log_tail.txt)");
        sb.AppendLine();
        sb.AppendLine("== Settings ==");
        sb.AppendLine(string.IsNullOrEmpty(snapshot.SettingsText)
            ? "(not available)"
            : SensitiveTextRedactor.Redact(snapshot.SettingsText!));
        return sb.ToString();
    }

    public static string FormatInterfaces(IReadOnlyList<NicSnapshot> interfaces)
    {
        if (interfaces.Count == 0)
        {
            // The empty case ends with the same blank line as the normal path, so the "== Firewall
            // ==" heading stays separated.
            return "(no network interfaces found)" + Environment.NewLine + Environment.NewLine;
        }

        var sb = new StringBuilder();
        foreach (NicSnapshot nic in interfaces)
        {
            sb.AppendLine($"- {nic.Name} ({nic.Description})");
            sb.AppendLine($"  Type: {nic.Type}, Status: {nic.Status}, Speed: {nic.Speed}");
            sb.AppendLine($"  MAC: {nic.MacAddress}");
            sb.AppendLine($"  IPs: {(nic.IpAddresses.Count == 0 ? "(none)" : string.Join(", ", nic.IpAddresses))}");
        }
        sb.AppendLine();
        return sb.ToString();
    }
}

/*
 * Runs a routing self-test by launching xray.exe with generated configs and sending curl requests
 * through its local SOCKS port. RunAsync first records a direct baseline IP without Xray. It then
 * tries expanded profile candidates under an all-VPN routing until one reaches an IP-echo URL
 * through the proxy. With that profile it runs a "vpn_all" scenario and one with the caller's
 * routing, then writes the report as indented JSON into a timestamped runtime directory. Each
 * scenario gets its own subdirectory, ports, config and logs. Each probe is judged by the outbound
 * tag newly appended to Xray's access log.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text.Json;

namespace QuadeRix;

public sealed class WindowsDiagnosticsRunner
{
    /// <summary>
    /// Throws InvalidOperationException for an empty profile list, and passes on the one from
    /// FindWorkingProfileAsync when no candidate works, so in both cases no report is produced.
    /// Progress receives each curl probe result, including profile-selection attempts, but not the
    /// config-test or local-socks failure entries.
    /// </summary>
    public async Task<WindowsDiagnosticsReport> RunAsync(
        IReadOnlyList<VpnProfile> profiles,
        RoutingOptions currentRouting,
        bool expandDpiProfiles,
        IProgress<WindowsDiagnosticsProbeResult>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (profiles.Count == 0)
        {
            throw new InvalidOperationException("Нет VLESS-профилей для диагностики.");
        }

        var runtimeDir = GetDiagnosticsRuntimeDir();
        Directory.CreateDirectory(runtimeDir);

        var report = new WindowsDiagnosticsReport
        {
            CreatedAt = DateTimeOffset.Now,
            RuntimeDirectory = runtimeDir,
            Notes = new List<string>
            {
                "Report is sanitized: raw VLESS links, client UUID, private keys and device tokens are not stored.",
                "Routing is verified by Xray access log outbound tags: proxy, direct or block."
            }
        };

        // A failed baseline does not stop the run; it is only recorded in the report with Ok
        // false.
        var direct = await TestDirectBaselineAsync(cancellationToken);
        report.DirectBaseline = direct;

        // Both flags are false, the default route is "vpn" and every list is empty, so every
        // destination should leave through the proxy outbound. The same routing is used for
        // profile selection and for the vpn_all scenario.
        var vpnAllRouting = new RoutingOptions(false, false, "vpn", Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>(), Array.Empty<string>());
        var candidates = DpiProfileExpander.Expand(profiles, expandDpiProfiles);
        var selectedProfile = await FindWorkingProfileAsync(candidates, vpnAllRouting, runtimeDir, progress, cancellationToken);
        report.SelectedProfile = WindowsDiagnosticsProfile.FromProfile(selectedProfile);

        // Both scenarios reuse the one selected profile, so their results differ only by routing
        // and probe set.
        report.Scenarios.Add(await RunScenarioAsync("vpn_all", "Все через VPN", selectedProfile, vpnAllRouting, WindowsDiagnosticsPlanner.BuildVpnAllProbes(), runtimeDir, progress, cancellationToken));
        report.Scenarios.Add(await RunScenarioAsync("current_routing", "Текущая маршрутизация", selectedProfile, currentRouting, WindowsDiagnosticsPlanner.BuildCurrentRoutingProbes(currentRouting), runtimeDir, progress, cancellationToken));

        // ReportPath is assigned before serialization so the JSON contains its own location.
        // TotalProbes and PassedProbes are public getters, so they are written to the JSON as
        // well.
        report.ReportPath = Path.Combine(runtimeDir, "windows-routing-report.json");
        await File.WriteAllTextAsync(report.ReportPath, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }), cancellationToken);
        return report;
    }

    /// <summary>
    /// Tries at most the first 12 candidates, in order. Every attempt runs in the same
    /// "profile-selection/profile_selection" directory, so the config and stdout/stderr files are
    /// overwritten each time. The line count taken before each probe keeps earlier access-log lines
    /// out of its verdict.
    /// </summary>
    private async Task<VpnProfile> FindWorkingProfileAsync(
        IReadOnlyList<VpnProfile> candidates,
        RoutingOptions routing,
        string runtimeDir,
        IProgress<WindowsDiagnosticsProbeResult>? progress,
        CancellationToken cancellationToken)
    {
        var attemptsDir = Path.Combine(runtimeDir, "profile-selection");
        Directory.CreateDirectory(attemptsDir);
        // Expects the "proxy" tag and captures the IP, so a candidate passes only if Xray logged a
        // proxy outbound and an IP could be extracted from the curl output.
        var probe = new WindowsRouteProbe("profile-ip-check", "https://api.ipify.org", "proxy", true);

        foreach (var profile in candidates.Take(12))
        {
            var result = await RunScenarioAsync("profile_selection", "Подбор рабочего профиля", profile, routing, new[] { probe }, attemptsDir, progress, cancellationToken);
            // Single() holds because RunScenarioAsync always adds exactly one entry here: the
            // config-test failure, the local-socks failure, or the one curl probe.
            var item = result.Probes.Single();
            if (item.Ok)
            {
                return profile;
            }
        }

        throw new InvalidOperationException("Диагностика не нашла рабочий профиль даже в режиме VPN-all.");
    }

    /// <summary>
    /// Order matters: write the config, validate it with "run -test", start Xray, wait for the
    /// SOCKS port, run the probes one by one, then kill Xray. Failures before probing become one
    /// failed probe entry, and the method returns normally instead of throwing.
    /// </summary>
    private async Task<WindowsDiagnosticsScenario> RunScenarioAsync(
        string id,
        string title,
        VpnProfile profile,
        RoutingOptions routing,
        IReadOnlyList<WindowsRouteProbe> probes,
        string runtimeDir,
        IProgress<WindowsDiagnosticsProbeResult>? progress,
        CancellationToken cancellationToken)
    {
        var scenarioDir = Path.Combine(runtimeDir, id);
        Directory.CreateDirectory(scenarioDir);

        // Two ephemeral ports are requested separately; if the OS hands back the same number, the
        // HTTP port is requested once more.
        var socksPort = GetFreeTcpPort();
        var httpPort = GetFreeTcpPort();
        if (httpPort == socksPort)
        {
            httpPort = GetFreeTcpPort();
        }

        var accessLogPath = Path.Combine(scenarioDir, "xray-access.log");
        var errorLogPath = Path.Combine(scenarioDir, "xray-error.log");
        var stdoutPath = Path.Combine(scenarioDir, "xray-stdout.log");
        var stderrPath = Path.Combine(scenarioDir, "xray-stderr.log");
        var configPath = Path.Combine(scenarioDir, "xray-client.json");
        // Debug level, with explicit access and error log paths, so RunProbeAsync can read
        // outbound tags from the access log.
        var config = XrayConfigBuilder.Build(profile, socksPort, httpPort, routing, new XrayRuntimeLogOptions("debug", accessLogPath, errorLogPath), ConnectionMode.Proxy, null);
        await File.WriteAllTextAsync(configPath, config, cancellationToken);

        var scenario = new WindowsDiagnosticsScenario
        {
            Id = id,
            Title = title,
            SocksPort = socksPort,
            HttpPort = httpPort,
            AccessLogPath = accessLogPath,
            ErrorLogPath = errorLogPath,
            Profile = WindowsDiagnosticsProfile.FromProfile(profile),
            Routing = WindowsDiagnosticsRouting.FromRouting(routing)
        };

        var xrayPath = ResolveXrayPath();
        var xrayDir = Path.GetDirectoryName(xrayPath);
        // A nonzero Item1 from the validation pass counts as an invalid config, and Item2 is
        // shortened into the message.
        var test = await ProcessRunner.RunAsync(xrayPath, $"run -test -config \"{configPath}\"", 20000, cancellationToken, xrayDir);
        if (test.Item1 != 0)
        {
            // Url holds the config path here, because no request was made.
            scenario.Probes.Add(new WindowsDiagnosticsProbeResult
            {
                ScenarioId = id,
                ProbeName = "config-test",
                Url = configPath,
                ExpectedOutbound = "proxy",
                Ok = false,
                Message = "Xray config invalid: " + Shorten(test.Item2)
            });
            return scenario;
        }

        // The writers are declared before the process, so with reverse using-var disposal the
        // process is disposed first and the writers after it.
        using var stdout = new StreamWriter(stdoutPath, false);
        using var stderr = new StreamWriter(stderrPath, false);
        using var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = xrayPath,
                Arguments = $"run -config \"{configPath}\"",
                WorkingDirectory = xrayDir,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            }
        };
        // A null Data marks the end of the stream and is skipped.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.WriteLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.WriteLine(e.Data); };
        // BeginOutputReadLine and BeginErrorReadLine are only valid after Start, and the handlers
        // must be attached before them.
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        try
        {
            var portReady = await WaitForPortAsync(socksPort, TimeSpan.FromSeconds(8), cancellationToken);
            if (!portReady)
            {
                scenario.Probes.Add(new WindowsDiagnosticsProbeResult
                {
                    ScenarioId = id,
                    ProbeName = "local-socks",
                    Url = $"127.0.0.1:{socksPort}",
                    ExpectedOutbound = "proxy",
                    Ok = false,
                    Message = "Локальный SOCKS порт не открылся."
                });
                return scenario;
            }

            // Probes run sequentially because each one treats all access-log lines added since its
            // own snapshot as its evidence.
            foreach (var probe in probes)
            {
                var result = await RunProbeAsync(id, socksPort, accessLogPath, probe, cancellationToken);
                scenario.Probes.Add(result);
                progress?.Report(result);
            }
        }
        finally
        {
            // Runs on success, early return, exception and cancellation, so Xray is killed before
            // the writers are flushed.
            await StopProcessAsync(process);
            stdout.Flush();
            stderr.Flush();
        }

        return scenario;
    }

    /// <summary>
    /// Snapshots the access-log line count, runs curl through the SOCKS port, reads only the lines
    /// added since, and takes the last outbound tag. Ok needs both a tag matching the expected one
    /// and some egress proof.
    /// </summary>
    private static async Task<WindowsDiagnosticsProbeResult> RunProbeAsync(
        string scenarioId,
        int socksPort,
        string accessLogPath,
        WindowsRouteProbe probe,
        CancellationToken cancellationToken)
    {
        var before = CountLines(accessLogPath);
        // Without IP capture the response body is discarded to NUL; with capture, the body goes to
        // stdout for IP extraction.
        var outputTarget = probe.CaptureIp ? "" : "--output NUL ";
        // --socks5-hostname sends the hostname to Xray unresolved, so domain-based rules can
        // match. curl's own limits (8 s connect, 18 s total) sit below the 25000 process timeout.
        var args = $"--ipv4 --socks5-hostname 127.0.0.1:{socksPort} --connect-timeout 8 --max-time 18 --silent --show-error --location {outputTarget}{probe.Url}";
        var stopwatch = Stopwatch.StartNew();
        var curl = await ProcessRunner.RunAsync(ResolveCommand("curl.exe"), args, 25000, cancellationToken, null);
        stopwatch.Stop();

        var after = ReadLinesAfter(accessLogPath, before);
        var observedOutbound = XrayAccessLogEvidence.FindLastOutboundTag(after);
        var observedIp = probe.CaptureIp ? ConnectivityTestTargets.ExtractIp(curl.Item2) : null;
        // A null observed tag never equals the expected one, so a probe whose traffic left no log
        // line fails.
        var expectedOk = probe.ExpectedOutbound.Equals(observedOutbound, StringComparison.OrdinalIgnoreCase);
        // For example, a probe expecting "block" whose curl exits nonzero still has proof if the
        // log shows "block", so it passes. An IP-capture probe needs a parsed IP, whatever the
        // exit code.
        var egressProofOk = probe.CaptureIp ? observedIp != null : curl.Item1 == 0 || observedOutbound != null;

        return new WindowsDiagnosticsProbeResult
        {
            ScenarioId = scenarioId,
            ProbeName = probe.Name,
            Url = probe.Url,
            ExpectedOutbound = probe.ExpectedOutbound,
            ObservedOutbound = observedOutbound,
            ObservedIp = observedIp,
            CurlExitCode = curl.Item1,
            ElapsedMs = (int)stopwatch.ElapsedMilliseconds,
            Ok = expectedOk && egressProofOk,
            Message = BuildProbeMessage(probe, observedOutbound, observedIp, curl.Item1, curl.Item2)
        };
    }

    /// <summary>
    /// Tries each default IP URL in order, with no proxy, and returns the first that exits 0 and
    /// yields a parsable IP. If none works, the result has CurlExitCode -1 and no elapsed time.
    /// </summary>
    private static async Task<WindowsDiagnosticsProbeResult> TestDirectBaselineAsync(CancellationToken cancellationToken)
    {
        foreach (var url in ConnectivityTestTargets.DefaultIpUrls)
        {
            var stopwatch = Stopwatch.StartNew();
            var curl = await ProcessRunner.RunAsync(ResolveCommand("curl.exe"), $"--ipv4 --connect-timeout 5 --max-time 12 --silent --show-error --location {url}", 16000, cancellationToken, null);
            stopwatch.Stop();
            var ip = ConnectivityTestTargets.ExtractIp(curl.Item2);
            if (curl.Item1 == 0 && ip != null)
            {
                return new WindowsDiagnosticsProbeResult
                {
                    ScenarioId = "direct_baseline",
                    ProbeName = "direct-ip-check",
                    Url = url,
                    ExpectedOutbound = "direct",
                    ObservedOutbound = "system",
                    ObservedIp = ip,
                    CurlExitCode = curl.Item1,
                    ElapsedMs = (int)stopwatch.ElapsedMilliseconds,
                    Ok = true,
                    Message = "Системный direct baseline вернул IP " + ip + "."
                };
            }
        }

        return new WindowsDiagnosticsProbeResult
        {
            ScenarioId = "direct_baseline",
            ProbeName = "direct-ip-check",
            Url = string.Join(", ", ConnectivityTestTargets.DefaultIpUrls),
            ExpectedOutbound = "direct",
            ObservedOutbound = "system",
            CurlExitCode = -1,
            Ok = false,
            Message = "Системный direct baseline не получил внешний IP."
        };
    }

    /// <summary>
    /// Example: probe "x" expecting proxy, no tag, no IP, exit 28 with output "timeout" gives "x:
    /// expected proxy, observed unknown, curl exit 28: timeout."
    /// </summary>
    private static string BuildProbeMessage(WindowsRouteProbe probe, string? observedOutbound, string? observedIp, int exitCode, string output)
    {
        var observed = observedOutbound ?? "unknown";
        var ip = observedIp == null ? "" : ", IP " + observedIp;
        var curl = exitCode == 0 ? "" : $", curl exit {exitCode}: {Shorten(output)}";
        return $"{probe.Name}: expected {probe.ExpectedOutbound}, observed {observed}{ip}{curl}.";
    }

    /// <summary>
    /// A missing log counts as 0 lines, so ReadLinesAfter then returns the whole file once it
    /// exists.
    /// </summary>
    private static int CountLines(string path)
    {
        if (!File.Exists(path))
        {
            return 0;
        }

        return File.ReadLines(path).Count();
    }

    /// <summary>
    /// Skipping past the end yields an empty list, which leaves the observed tag null.
    /// </summary>
    private static List<string> ReadLinesAfter(string path, int lineCount)
    {
        if (!File.Exists(path))
        {
            return new List<string>();
        }

        return File.ReadLines(path).Skip(lineCount).ToList();
    }

    /// <summary>
    /// Polls every 300 ms until the deadline, treating any connect error as not ready yet.
    /// Cancellation still escapes through ThrowIfCancellationRequested or Task.Delay.
    /// </summary>
    private static async Task<bool> WaitForPortAsync(int port, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync("127.0.0.1", port, cancellationToken);
                return true;
            }
            catch
            {
                await Task.Delay(300, cancellationToken);
            }
        }

        return false;
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free loopback port. The listener is disposed on return,
    /// releasing the port for Xray.
    /// </summary>
    private static int GetFreeTcpPort()
    {
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>
    /// Kills the whole process tree and waits for it to exit before the caller flushes the log
    /// writers.
    /// </summary>
    private static async Task StopProcessAsync(Process process)
    {
        if (process.HasExited)
        {
            return;
        }

        try
        {
            process.Kill(entireProcessTree: true);
            await process.WaitForExitAsync();
        }
        catch
        {
            // Process may already be exiting.
        }
    }

    /// <summary>
    /// Checks the environment-variable root first, but only if xray.exe exists there. Then it walks
    /// up from the app base directory. Throws FileNotFoundException when neither finds
    /// tools/xray-test/xray.exe.
    /// </summary>
    private static string ResolveXrayPath()
    {
        var envRoot = Environment.GetEnvironmentVariable("BELSANO_PROJECT_ROOT");
        if (!string.IsNullOrWhiteSpace(envRoot))
        {
            var candidate = Path.Combine(envRoot, "tools", "xray-test", "xray.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null)
        {
            var candidate = Path.Combine(dir.FullName, "tools", "xray-test", "xray.exe");
            if (File.Exists(candidate))
            {
                return candidate;
            }
            dir = dir.Parent;
        }

        throw new FileNotFoundException("Не найден tools/xray-test/xray.exe.");
    }

    /// <summary>
    /// Searches PATH entries in order and skips blank ones. If nothing matches, the bare name is
    /// returned and lookup is left to process start.
    /// </summary>
    private static string ResolveCommand(string name)
    {
        var pathEntries = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator);
        foreach (var entry in pathEntries)
        {
            if (string.IsNullOrWhiteSpace(entry))
            {
                continue;
            }

            var candidate = Path.Combine(entry, name);
            if (File.Exists(candidate))
            {
                return candidate;
            }
        }

        return name;
    }

    /// <summary>
    /// The stamp has one-second resolution, so two runs started in the same second share a
    /// directory.
    /// </summary>
    private static string GetDiagnosticsRuntimeDir()
    {
        var root = GetProjectRoot();
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        return Path.Combine(root, "runtime", "desktop-diagnostics", stamp);
    }

    /// <summary>
    /// Unlike ResolveXrayPath, the environment-variable root is returned without checking it.
    /// Otherwise the first ancestor holding both "desktop" and "tools" is used, with the base
    /// directory as the last resort.
    /// </summary>
    private static string GetProjectRoot()
    {
        var envRoot = Environment.GetEnvironmentVariable("BELSANO_PROJECT_ROOT");
        if (!string.IsNullOrWhiteSpace(envRoot))
        {
            return envRoot;
        }

        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null)
        {
            if (Directory.Exists(Path.Combine(dir.FullName, "desktop")) && Directory.Exists(Path.Combine(dir.FullName, "tools")))
            {
                return dir.FullName;
            }
            dir = dir.Parent;
        }

        return AppContext.BaseDirectory;
    }

    /// <summary>
    /// Collapses line endings to spaces, trims, and caps at 220 characters plus "...". A
    /// 300-character output becomes 223 characters.
    /// </summary>
    private static string Shorten(string value)
    {
        value = value.ReplaceLineEndings(" ").Trim();
        return value.Length <= 220 ? value : value[..220] + "...";
    }
}

public sealed class WindowsDiagnosticsReport
{
    public DateTimeOffset CreatedAt { get; set; }
    public string RuntimeDirectory { get; set; } = "";
    public string ReportPath { get; set; } = "";
    public WindowsDiagnosticsProbeResult? DirectBaseline { get; set; }
    public WindowsDiagnosticsProfile? SelectedProfile { get; set; }
    public List<string> Notes { get; set; } = new();
    public List<WindowsDiagnosticsScenario> Scenarios { get; set; } = new();

    /// <summary>
    /// Computed from the scenarios on every read; the direct baseline is not counted.
    /// </summary>
    public int TotalProbes => Scenarios.Sum(scenario => scenario.Probes.Count);
    public int PassedProbes => Scenarios.Sum(scenario => scenario.Probes.Count(probe => probe.Ok));
}

public sealed class WindowsDiagnosticsScenario
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public int SocksPort { get; set; }
    public int HttpPort { get; set; }
    public string AccessLogPath { get; set; } = "";
    public string ErrorLogPath { get; set; } = "";
    /// <summary>
    /// Profile and Routing are always assigned in RunScenarioAsync.
    /// </summary>
    public WindowsDiagnosticsProfile Profile { get; set; } = null!;
    public WindowsDiagnosticsRouting Routing { get; set; } = null!;
    public List<WindowsDiagnosticsProbeResult> Probes { get; set; } = new();
}

/// <summary>
/// One shape serves the baseline, profile-selection attempts, setup failures and curl probes.
/// ObservedOutbound stays null when no tag was logged.
/// </summary>
public sealed class WindowsDiagnosticsProbeResult
{
    public string ScenarioId { get; set; } = "";
    public string ProbeName { get; set; } = "";
    public string Url { get; set; } = "";
    public string ExpectedOutbound { get; set; } = "";
    public string? ObservedOutbound { get; set; }
    public string? ObservedIp { get; set; }
    public int CurlExitCode { get; set; }
    public int ElapsedMs { get; set; }
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
}

public sealed class WindowsDiagnosticsProfile
{
    public string Name { get; set; } = "";
    public string Host { get; set; } = "";
    public int Port { get; set; }
    public string Transport { get; set; } = "";
    public string XhttpMode { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string? Sni { get; set; }
    /// <summary>
    /// Filled from SafeLinkHash rather than the raw link.
    /// </summary>
    public string LinkHash { get; set; } = null!;

    public static WindowsDiagnosticsProfile FromProfile(VpnProfile profile)
    {
        return new WindowsDiagnosticsProfile
        {
            Name = profile.Name,
            Host = profile.Host,
            Port = profile.Port,
            Transport = profile.Transport,
            XhttpMode = profile.XhttpMode,
            Fingerprint = profile.Fingerprint,
            Sni = profile.Sni,
            LinkHash = profile.SafeLinkHash()
        };
    }
}

public sealed class WindowsDiagnosticsRouting
{
    public bool RuDomainsDirect { get; set; }
    public bool RuIpRangesDirect { get; set; }
    public string DefaultRoute { get; set; } = "";
    public int DirectDomainCount { get; set; }
    public int DirectCidrCount { get; set; }
    public int VpnDomainCount { get; set; }
    public int VpnCidrCount { get; set; }
    public int BlockedDomainCount { get; set; }
    public int BlockedCidrCount { get; set; }
    public int SelectedDomainCount { get; set; }
    public int SelectedCidrCount { get; set; }
    public int RuDirectCidrCount { get; set; }
    public int CustomRuleCount { get; set; }
    public int ProcessRuleCount { get; set; }

    /// <summary>
    /// Records only flags, the default route and list sizes. ProcessRuleCount counts rules with at
    /// least one process name or path.
    /// </summary>
    public static WindowsDiagnosticsRouting FromRouting(RoutingOptions routing)
    {
        return new WindowsDiagnosticsRouting
        {
            RuDomainsDirect = routing.RuDomainsDirect,
            RuIpRangesDirect = routing.RuIpRangesDirect,
            DefaultRoute = routing.DefaultRoute,
            DirectDomainCount = routing.DirectDomains.Count,
            DirectCidrCount = routing.DirectCidrs.Count,
            VpnDomainCount = routing.VpnDomains.Count,
            VpnCidrCount = routing.VpnCidrs.Count,
            BlockedDomainCount = routing.BlockedDomains.Count,
            BlockedCidrCount = routing.BlockedCidrs.Count,
            SelectedDomainCount = routing.SelectedDomains.Count,
            SelectedCidrCount = routing.SelectedCidrs.Count,
            RuDirectCidrCount = routing.RuDirectCidrs.Count,
            CustomRuleCount = routing.Rules.Count,
            ProcessRuleCount = routing.Rules.Count(rule => rule.ProcessNames.Count > 0 || rule.ProcessPaths.Count > 0)
        };
    }
}

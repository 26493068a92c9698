/*
 * Checks pure parsing and policy helpers: turning rule text into ports, networks, protocols and
 * process names, a rolling-window limit on reconnect attempts, a fingerprint of network adapters,
 * decisions on network changes and resume, refresh and back-off for remote configuration, and
 * recognition of the client's own proxy and startup-command strings. Each test feeds fixed inputs
 * and times, so no result depends on the machine or the clock.
 */
using System.Net.NetworkInformation;
using QuadeRix;
using Xunit;

namespace Libraries.Tests;

public class QuadeRixRuleTests
{
    [Fact]
    public void RoutingRulesParsePortsNetworksProtocolsAndProcesses()
    {
        // Mixes valid and invalid entries: 0, 70000, "x" and "1-2-3" are rejected, "443-443"
        // becomes port 443, reversed "2000-1000" is dropped, and the last entry splits on ';' and
        // ','.
        string[] ports = ["80", "1000:2000", "443-443", "2000-1000", "0", "x", "70000", "1-2-3", "80;8080,1000-2000"];
        Assert.Equal([80, 443, 8080], RoutingRuleCompiler.ExactPorts(ports));
        Assert.Equal(["1000:2000"], RoutingRuleCompiler.SingBoxPortRanges(ports));
        // Entries keep first-seen order with duplicates removed: 80, then the range, then 443,
        // then 8080. Both spellings of the range collapse to one "1000-2000".
        Assert.Equal("80,1000-2000,443,8080", RoutingRuleCompiler.XrayPortExpression(ports));
        // When no entry is valid the result is null rather than an empty string.
        Assert.Null(RoutingRuleCompiler.XrayPortExpression(["nope"]));
        // Names are lower-cased, deduplicated and split on ';' or ','; icmp is kept only when
        // allowIcmp is true.
        Assert.Equal(["tcp", "udp"], RoutingRuleCompiler.Networks(["TCP; icmp", "udp,tcp"], allowIcmp: false));
        Assert.Equal(["tcp", "icmp"], RoutingRuleCompiler.Networks(["TCP; icmp"], allowIcmp: true));
        // Protocols are lower-cased; a leading '-', an inner space or a 33-character name is
        // rejected.
        Assert.Equal(["quic", "bit_torrent"], RoutingRuleCompiler.Protocols(["QUIC", "bit_torrent", "-bad", "sp ace", new string('a', 33)]));
        // With stripExeSuffix set, a path reduces to its file name without ".exe". "APP.EXE" is
        // then a case-insensitive duplicate of "app", while "Other" keeps its case.
        Assert.Equal(["app", "Other"], RoutingRuleCompiler.ProcessNames(["/opt/apps/app.exe", "APP.EXE", "Other"], stripExeSuffix: true));
        // Paths are trimmed, ".." is resolved, and comparison ignores case, so both inputs yield
        // one forward-slash path.
        Assert.Equal(["/opt/apps/app.exe"], RoutingRuleCompiler.ProcessPaths([" /opt/apps/../apps/app.exe ", "/OPT/apps/app.exe"], useForwardSlashes: true));
    }

    [Fact]
    public void ReconnectLimiterSpacesAttemptsWithinTheWindowAndRefusesBeyondIt()
    {
        var start = DateTimeOffset.UnixEpoch;
        // Allows three attempts per 15-minute window.
        var limiter = new ReconnectAttemptLimiter(3, TimeSpan.FromMinutes(15));
        // Attempts one minute apart get growing delays: 0, then 2 s, then 10 s.
        Assert.Equal([TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(10)],
            Enumerable.Range(0, 3).Select(i => limiter.TryAcquire(start.AddMinutes(i)).Delay));
        // A fourth attempt inside the window is refused; RetryAt is start + 15 min, when the first
        // attempt ages out.
        var refused = limiter.TryAcquire(start.AddMinutes(5));
        Assert.False(refused.Allowed);
        Assert.Equal(start.AddMinutes(15), refused.RetryAt);
        // At exactly 15 minutes the first attempt has left the window. The new one is third among
        // those counted, so it is allowed with the 10 s delay.
        var later = limiter.TryAcquire(start.AddMinutes(15));
        Assert.True(later.Allowed);
        Assert.Equal(TimeSpan.FromSeconds(10), later.Delay);
        // A limit of zero attempts is rejected at construction.
        Assert.Throws<ArgumentOutOfRangeException>(() => new ReconnectAttemptLimiter(0));
    }

    [Fact]
    public void ReconnectReservationsAreAllOrNothing()
    {
        var now = DateTimeOffset.UnixEpoch;
        // Judging by the assertions below, the default limiter allows three attempts.
        var limiter = new ReconnectAttemptLimiter();
        var first = limiter.TryReserve(2, now);
        Assert.Equal([TimeSpan.Zero, TimeSpan.FromSeconds(2)], first.Delays);
        // Asking for 2 when one slot is left reserves nothing: no delays are returned and the
        // count stays 2.
        var refused = limiter.TryReserve(2, now);
        Assert.False(refused.Allowed);
        Assert.Empty(refused.Delays);
        Assert.Equal(2, refused.AttemptsInWindow);
        Assert.False(new ReconnectAttemptLimiter().TryReserve(4, now).Allowed);
        // Reserving zero attempts is an argument error.
        Assert.Throws<ArgumentOutOfRangeException>(() => limiter.TryReserve(0, now));
        // Reset empties the window, so a full batch of three fits again.
        limiter.Reset();
        Assert.True(limiter.TryReserve(3, now).Allowed);
    }

    /// <summary>
    /// Every test adapter has the same addresses and DNS server, so only id, status and gateways
    /// vary.
    /// </summary>
    private static PhysicalInterfaceSnapshot Adapter(string id, OperationalStatus status, params string[] gateways) =>
        new(id, NetworkInterfaceType.Ethernet, status, ["192.168.1.10", "fe80::1"], gateways, ["1.1.1.1"]);

    [Fact]
    public void NetworkSnapshotsHaveAStableFingerprintAndKnowAUsableNetwork()
    {
        // Two adapters are up and only "b" has a gateway; listing them in reverse order gives the
        // same fingerprint.
        var up = NetworkEnvironmentMonitor.FromSnapshots([Adapter("b", OperationalStatus.Up, "192.168.1.1"), Adapter("a", OperationalStatus.Up)]);
        var reordered = NetworkEnvironmentMonitor.FromSnapshots([Adapter("a", OperationalStatus.Up), Adapter("b", OperationalStatus.Up, "192.168.1.1")]);
        Assert.Equal(up.Fingerprint, reordered.Fingerprint);
        // The fingerprint is 64 lower-case hex digits.
        Assert.Matches("^[0-9a-f]{64}$", up.Fingerprint);
        Assert.True(up.HasUsableNetwork);
        // Taking down the only adapter with a gateway changes the fingerprint and leaves no usable
        // network, even though "a" is still up.
        var down = NetworkEnvironmentMonitor.FromSnapshots([Adapter("b", OperationalStatus.Down, "192.168.1.1"), Adapter("a", OperationalStatus.Up)]);
        Assert.NotEqual(up.Fingerprint, down.Fingerprint);
        Assert.False(down.HasUsableNetwork);
        // With no adapters there is no usable network.
        Assert.False(NetworkEnvironmentMonitor.FromSnapshots([]).HasUsableNetwork);
    }

    [Fact]
    public void NetworkChangesReconnectOnlyWhenSomethingCanBeRestored()
    {
        // Home and cafe differ only in fingerprint; offline also reports no network and zero
        // interfaces.
        var home = new NetworkEnvironmentSnapshot("home", true, 1);
        var cafe = new NetworkEnvironmentSnapshot("cafe", true, 1);
        var offline = new NetworkEnvironmentSnapshot("offline", false, 0);
        // The same fingerprint with only a different interface count is ignored.
        Assert.Equal(NetworkLifecycleAction.Ignore, NetworkLifecyclePolicy.EvaluateChange(home, home with { InterfaceCount = 2 }, true, true));
        Assert.Equal(NetworkLifecycleAction.Reconnect, NetworkLifecyclePolicy.EvaluateChange(home, cafe, true, true));
        // With no previous snapshot, a usable network counts as a change.
        Assert.Equal(NetworkLifecycleAction.Reconnect, NetworkLifecyclePolicy.EvaluateChange(null, cafe, true, true));
        // If either boolean argument is false, a new fingerprint is ignored.
        Assert.Equal(NetworkLifecycleAction.Ignore, NetworkLifecyclePolicy.EvaluateChange(home, cafe, false, true));
        Assert.Equal(NetworkLifecycleAction.Ignore, NetworkLifecyclePolicy.EvaluateChange(home, cafe, true, false));
        // Losing the network marks no internet instead of reconnecting.
        Assert.Equal(NetworkLifecycleAction.MarkNoInternet, NetworkLifecyclePolicy.EvaluateChange(home, offline, true, true));
        // Resume reconnects with all four flags true, and the last flag alone being false prevents
        // it.
        Assert.True(NetworkLifecyclePolicy.ShouldReconnectAfterResume(true, true, true, true));
        Assert.False(NetworkLifecyclePolicy.ShouldReconnectAfterResume(true, true, true, false));
    }

    [Fact]
    public void ConfigurationRefreshesRemoteSourcesAndBacksOffAfterFailures()
    {
        // An https source refreshes; ftp and a plain node link do not unless the second argument
        // is true.
        Assert.True(ConfigurationRefreshPolicy.ShouldRefresh("https://example.com/sub", false));
        Assert.False(ConfigurationRefreshPolicy.ShouldRefresh("ftp://example.com/sub", false));
        Assert.False(ConfigurationRefreshPolicy.ShouldRefresh("vless://node", false));
        Assert.True(ConfigurationRefreshPolicy.ShouldRefresh("vless://node", true));
        // Back-off grows with the failure count: 1 min at 0, 5 min at 2 and 15 min at 7.
        Assert.Equal(TimeSpan.FromMinutes(1), ConfigurationRefreshPolicy.DelayAfterFailure(0));
        Assert.Equal(TimeSpan.FromMinutes(5), ConfigurationRefreshPolicy.DelayAfterFailure(2));
        Assert.Equal(TimeSpan.FromMinutes(15), ConfigurationRefreshPolicy.DelayAfterFailure(7));
    }

    [Fact]
    public void ProxyAndStartupEntriesAreRecognisedAsTheClientsOwn()
    {
        // HTTP and HTTPS share the first port and SOCKS uses the second, all on 127.0.0.1.
        string server = SystemProxyManager.BuildProxyServer(10809, 10808);
        Assert.Equal("http=127.0.0.1:10809;https=127.0.0.1:10809;socks=127.0.0.1:10808", server);
        Assert.True(SystemProxyManager.IsBelsaNoProxyServer(server, 10809, 10808));
        // A string holding only the SOCKS entry on the expected port still counts as the client's
        // own.
        Assert.True(SystemProxyManager.IsBelsaNoProxyServer("socks=127.0.0.1:10808", 10809, 10808));
        Assert.False(SystemProxyManager.IsBelsaNoProxyServer("proxy.corp:8080", 10809, 10808));
        Assert.False(SystemProxyManager.IsBelsaNoProxyServer(" ", 10809, 10808));
        // A path with a space is quoted and "--autostart" is appended.
        string command = WindowsStartupManager.BuildCommand("/opt/Belsa No/BelsaNo.exe");
        Assert.Equal("\"/opt/Belsa No/BelsaNo.exe\" --autostart", command);
        Assert.True(WindowsStartupManager.IsOwnedCommand(command));
        // Ownership ignores the directory, executable-name case and a trailing space, but
        // "--autostart" must be present.
        Assert.True(WindowsStartupManager.IsOwnedCommand("\"C:\\Old\\BELSANO.EXE\" --autostart "));
        Assert.False(WindowsStartupManager.IsOwnedCommand("\"C:\\Other\\Tool.exe\" --autostart"));
        Assert.False(WindowsStartupManager.IsOwnedCommand("\"C:\\Old\\BelsaNo.exe\""));
        // A name of letters, digits, '.', '_' and '-' is accepted; empty, a backslash, a space or
        // 121 characters throws.
        _ = new WindowsStartupManager("BelsaNo.Client_2-x");
        foreach (string name in new[] { "", "Run\\Evil", "has space", new string('a', 121) })
            Assert.Throws<ArgumentException>(() => new WindowsStartupManager(name));
    }
}

// Example: the two libraries used the way a client uses them.
//   dotnet run --project examples/LibrariesExample -- <failures> <live-test-seconds> <heartbeat-age-seconds>
// It reconnects after <failures> dropped connections one minute apart, decides what a change from this
// machine's network to an offline one means, and keeps a safety session on disk whose owner last beat
// <heartbeat-age-seconds> ago, then asks the policy what to do with it.
using BelsaNo.NetworkSafety;
using QuadeRix;

int failures = args.Length > 0 ? int.Parse(args[0]) : 4;
string liveTest = args.Length > 1 ? args[1] : "60";
int heartbeatAge = args.Length > 2 ? int.Parse(args[2]) : 5;
var now = DateTimeOffset.UtcNow;

var limiter = new ReconnectAttemptLimiter();
for (int failure = 0; failure < failures; failure++)
{
    var decision = limiter.TryAcquire(now.AddMinutes(failure));
    Console.WriteLine(decision.Allowed
        ? $"drop {failure + 1}: reconnect after {decision.Delay.TotalSeconds:0} s ({decision.AttemptsInWindow} in the window)"
        : $"drop {failure + 1}: refused until {decision.RetryAt:HH:mm:ss}");
}

var here = NetworkEnvironmentMonitor.Capture();
var offline = NetworkEnvironmentMonitor.FromSnapshots([]);
Console.WriteLine($"this network: {here.InterfaceCount} adapter(s), usable {here.HasUsableNetwork}, fingerprint {here.Fingerprint[..12]}");
Console.WriteLine($"change to offline: {NetworkLifecyclePolicy.EvaluateChange(here, offline, maintainConnection: true, hasLastGoodPlan: true)}");

string root = Path.Combine(Path.GetTempPath(), "belsano-example-" + Guid.NewGuid().ToString("N"));
var store = NetworkSafetyStore.Create(root, new NetworkSafetySession
{
    SessionId = Guid.NewGuid().ToString("N"),
    Mode = NetworkSafetyMode.Proxy,
    OwnerProcessId = Environment.ProcessId,
    OwnerExecutablePath = Environment.ProcessPath ?? "",
    OwnerStartedAtUtc = now,
    CreatedAtUtc = now.AddSeconds(-heartbeatAge),
    HardDeadlineUtc = NetworkSafetyPolicy.ResolveHardDeadline(now, liveTest),
    ProxyMutationPlanned = true,
    ProxyExpectedServer = SystemProxyManager.BuildProxyServer(10809, 10808),
});
store.WriteHeartbeat(now.AddSeconds(-heartbeatAge));
var session = NetworkSafetyStore.Enumerate(root).Single().ReadManifest();
var verdict = NetworkSafetyPolicy.Evaluate(session, now, store.ReadHeartbeat(), ownerAlive: true, ownedCoresAlive: true,
    store.IsCleanupStarted, store.IsCleanupComplete, store.IsRollbackRequested, store.IsMaintenanceRequested);
Console.WriteLine($"safety session {session.SessionId[..8]}: deadline {session.HardDeadlineUtc:HH:mm:ss}, decision {verdict.Kind} ({verdict.Reason})");
Directory.Delete(root, true);

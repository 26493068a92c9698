/*
 * Tests the network-safety layer: the policy that decides whether a session keeps waiting or ends,
 * the clamp on live-test deadlines, the on-disk store of a session's manifest, heartbeat, marker
 * flags and result, and the check that a proxy snapshot belongs to this client. All tests share
 * one fixed creation instant. The Evaluate helper turns a second offset from that instant into the
 * current time passed to the policy, so each assertion reads as "N seconds after creation".
 */
using BelsaNo.Core.Models;
using BelsaNo.NetworkSafety;
using Xunit;

namespace Libraries.Tests;

public class NetworkSafetyTests
{
    /// <summary>
    /// Fixed base instant; every timestamp in these tests is an offset from it, so results never
    /// depend on the wall clock.
    /// </summary>
    private static readonly DateTimeOffset Created = DateTimeOffset.UnixEpoch.AddDays(20000);

    /// <summary>
    /// Builds a proxy-mode session created at Created; there is no hard deadline unless one is
    /// given, and the heartbeat timeout is in seconds, 12 by default.
    /// </summary>
    private static NetworkSafetySession Session(DateTimeOffset? deadline = null, int heartbeat = 12) => new()
    {
        SessionId = Guid.NewGuid().ToString("N"),
        Mode = NetworkSafetyMode.Proxy,
        OwnerProcessId = 42,
        OwnerExecutablePath = "/opt/BelsaNo/BelsaNo.exe",
        OwnerStartedAtUtc = Created,
        CreatedAtUtc = Created,
        HardDeadlineUtc = deadline,
        HeartbeatTimeoutSeconds = heartbeat,
        ProxyMutationPlanned = true,
    };

    /// <summary>
    /// Flags default to the quiet case: owner and cores alive, no cleanup, no requests. A null
    /// heartbeat means none was written, and the 12-second case below then expires, so timing falls
    /// back to creation.
    /// </summary>
    private static NetworkSafetyDecision Evaluate(NetworkSafetySession session, int seconds, bool owner = true, bool cores = true,
        bool started = false, bool completed = false, bool rollback = false, bool maintenance = false, DateTimeOffset? heartbeat = null) =>
        NetworkSafetyPolicy.Evaluate(session, Created.AddSeconds(seconds), heartbeat, owner, cores, started, completed, rollback, maintenance);

    [Fact]
    public void PolicyDecidesInPriorityOrder()
    {
        // Deadline at 30 s; each assertion below switches on more conditions than the trigger it
        // expects, to show which one wins.
        var session = Session(deadline: Created.AddSeconds(30));
        // Completed cleanup outranks an exited owner, a passed deadline and a maintenance request.
        Assert.Equal(NetworkSafetyDecisionKind.Complete, Evaluate(session, 60, owner: false, completed: true, maintenance: true).Kind);
        // A maintenance request outranks rollback, the passed deadline and owner exit.
        Assert.Equal(NetworkSafetyTrigger.MaintenanceRequested, Evaluate(session, 60, owner: false, rollback: true, maintenance: true).Trigger);
        Assert.Equal(NetworkSafetyTrigger.RollbackRequested, Evaluate(session, 60, owner: false, rollback: true).Trigger);
        // At exactly 30 s the deadline counts as reached and wins over the owner exit.
        Assert.Equal(NetworkSafetyTrigger.HardDeadlineReached, Evaluate(session, 30, owner: false).Trigger);
        Assert.Equal(NetworkSafetyTrigger.OwnerExited, Evaluate(session, 5, owner: false).Trigger);
        // With no heartbeat, 12 s reaches the 12 s timeout, and that outranks a core exit.
        Assert.Equal(NetworkSafetyTrigger.HeartbeatExpired, Evaluate(session, 12, cores: false).Trigger);
        Assert.Equal(NetworkSafetyTrigger.CoreExited, Evaluate(session, 5, cores: false).Trigger);
        // Once cleanup has started, a core exit no longer triggers anything and the policy waits.
        Assert.Equal(NetworkSafetyDecisionKind.Wait, Evaluate(session, 5, cores: false, started: true).Kind);
        // A heartbeat at 10 s leaves 20 s only 10 s past it, under the 12 s timeout.
        Assert.Equal(NetworkSafetyDecisionKind.Wait, Evaluate(session, 20, heartbeat: Created.AddSeconds(10)).Kind);
        // A zero timeout does not expire at once: the policy still waits at 2 s and only reports
        // expiry at 3 s.
        Assert.Equal("owner_heartbeat_expired", Evaluate(Session(heartbeat: 0), 3).Reason);
        Assert.Equal(NetworkSafetyDecisionKind.Wait, Evaluate(Session(heartbeat: 0), 2).Kind);
    }

    [Fact]
    public void LiveTestDeadlinesAreClamped()
    {
        // Input is seconds from creation, clamped to 15..300: 5 rises to 15, 60 stays, and 900
        // drops to 300.
        Assert.Equal(Created.AddSeconds(15), NetworkSafetyPolicy.ResolveHardDeadline(Created, "5"));
        Assert.Equal(Created.AddSeconds(60), NetworkSafetyPolicy.ResolveHardDeadline(Created, "60"));
        Assert.Equal(Created.AddSeconds(300), NetworkSafetyPolicy.ResolveHardDeadline(Created, "900"));
        // Absent, empty, zero, negative or non-numeric input gives no deadline at all.
        foreach (string? none in new[] { null, "", "0", "-4", "soon" })
            Assert.Null(NetworkSafetyPolicy.ResolveHardDeadline(Created, none));
    }

    [Fact]
    public void StoreKeepsSessionsMarkersHeartbeatsAndResults()
    {
        // A unique temp root keeps runs apart; it is deleted at the end only if every assertion
        // before it passes.
        string root = Path.Combine(Path.GetTempPath(), "safety-" + Guid.NewGuid().ToString("N"));
        // Enumerating a root that does not exist yet yields nothing rather than throwing.
        Assert.Empty(NetworkSafetyStore.Enumerate(root));
        var session = Session();
        session.ProxyBefore = new ProxySnapshot(true, 1, true, "corp:8080", false, null, false, null);
        session.CoreProcesses.Add(new OwnedProcessSnapshot(7, "/opt/core", Created));
        var store = NetworkSafetyStore.Create(root, session);
        // A directory without a manifest is skipped, so Enumerate lists only the real session.
        Directory.CreateDirectory(Path.Combine(root, "half-created"));
        var listed = Assert.Single(NetworkSafetyStore.Enumerate(root));
        var read = listed.ReadManifest();
        Assert.Equal(session.ProxyBefore, read.ProxyBefore);
        Assert.Equal(session.CoreProcesses, read.CoreProcesses);
        // A new store's heartbeat starts at the session's creation time.
        Assert.Equal(Created, listed.ReadHeartbeat());
        Assert.Contains("\"mode\": \"proxy\"", File.ReadAllText(store.ManifestPath));
        // UpdateManifest persists the change, as the fresh read shows.
        store.UpdateManifest(s => s.CoreProcessId = 7);
        Assert.Equal(7, store.ReadManifest().CoreProcessId);
        // 12,345,678 ticks is 1.2345678 s; reading back 1234 ms shows heartbeats keep millisecond
        // precision.
        store.WriteHeartbeat(Created.AddTicks(12345678));
        Assert.Equal(Created.AddMilliseconds(1234), store.ReadHeartbeat());
        Assert.False(store.IsRollbackRequested || store.IsMaintenanceRequested || store.IsCleanupStarted || store.IsCleanupComplete || store.IsMaintenanceClaimed);
        store.RequestRollback(); store.RequestMaintenance(); store.ClaimMaintenance(); store.MarkCleanupStarted(); store.MarkCleanupComplete();
        Assert.True(store.IsRollbackRequested && store.IsMaintenanceRequested && store.IsMaintenanceClaimed && store.IsCleanupStarted && store.IsCleanupComplete);
        Assert.Null(store.ReadResult());
        var result = new NetworkSafetyResult(true, NetworkSafetyTrigger.OwnerExited, "owner_process_exited");
        store.WriteResult(result);
        Assert.Equal(result, store.ReadResult());
        // An unparsable heartbeat file reads as null, not an exception.
        File.WriteAllText(Path.Combine(store.SessionDirectory, "heartbeat"), "garbage");
        Assert.Null(store.ReadHeartbeat());
        // Raising schema_version to 2 makes ReadManifest reject the file.
        File.WriteAllText(store.ManifestPath, File.ReadAllText(store.ManifestPath).Replace("\"schema_version\": 1", "\"schema_version\": 2"));
        Assert.Throws<InvalidDataException>(() => store.ReadManifest());
        var escaping = Session();
        // An id with path segments is refused, so a session directory cannot land outside root.
        escaping.SessionId = "../escape";
        Assert.Throws<ArgumentException>(() => NetworkSafetyStore.Create(root, escaping));
        Directory.Delete(root, true);
    }

    [Fact]
    public void ProxyIsOwnedOnlyWhenEnabledWithTheExpectedServer()
    {
        // The snapshot's upper-case "HTTP" still matches the lower-case expected server, so the
        // comparison ignores case.
        var ours = new ProxySnapshot(true, 1, true, "HTTP=127.0.0.1:10809", false, null, false, null);
        Assert.True(ProxyOwnership.IsOwnedByBelsaNo(ours, "http=127.0.0.1:10809"));
        // ProxyEnable of 0 means not owned, even when the server matches.
        Assert.False(ProxyOwnership.IsOwnedByBelsaNo(ours with { ProxyEnable = 0 }, "http=127.0.0.1:10809"));
        Assert.False(ProxyOwnership.IsOwnedByBelsaNo(ours, "corp:8080"));
        // A blank expected server never matches.
        Assert.False(ProxyOwnership.IsOwnedByBelsaNo(ours, " "));
        Assert.False(ProxyOwnership.IsOwnedByBelsaNo(ProxySnapshot.Empty, "http=127.0.0.1:10809"));
    }
}

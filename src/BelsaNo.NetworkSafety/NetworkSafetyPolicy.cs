/*
 * Pure decision logic for a live-test safety lease: it turns a requested duration into a clamped
 * deadline and maps a session's observed state to a wait, complete or rollback decision. Evaluate
 * reads no files itself; callers pass in flags and the last heartbeat time, and the first matching
 * check wins.
 */
namespace BelsaNo.NetworkSafety;

public static class NetworkSafetyPolicy
{
    public const int MinimumLiveTestSeconds = 15;
    public const int MaximumLiveTestSeconds = 300;

    /// <summary>
    /// Null, unparseable, zero or negative input yields no deadline; otherwise the value is
    /// clamped, so "5" gives now plus 15s and "600" gives now plus 300s.
    /// </summary>
    public static DateTimeOffset? ResolveHardDeadline(DateTimeOffset now, string? requestedSeconds) =>
        int.TryParse(requestedSeconds, out var seconds) && seconds > 0
            ? now.AddSeconds(Math.Clamp(seconds, MinimumLiveTestSeconds, MaximumLiveTestSeconds))
            : null;

    public static NetworkSafetyDecision Evaluate(
        NetworkSafetySession session,
        DateTimeOffset now,
        DateTimeOffset? lastHeartbeatUtc,
        bool ownerAlive,
        bool ownedCoresAlive,
        bool cleanupStarted,
        bool cleanupCompleted,
        bool rollbackRequested,
        bool maintenanceRequested)
    {
        // Checks run in priority order: finished cleanup beats the maintenance and rollback
        // markers, which beat the deadline, owner exit, heartbeat expiry and core exit.
        if (cleanupCompleted)
            return NetworkSafetyDecision.Complete();
        if (maintenanceRequested)
            return NetworkSafetyDecision.Rollback(
                NetworkSafetyTrigger.MaintenanceRequested,
                "maintenance_marker_present");
        if (rollbackRequested)
            return NetworkSafetyDecision.Rollback(
                NetworkSafetyTrigger.RollbackRequested,
                "rollback_marker_present");
        if (session.HardDeadlineUtc is { } deadline && now >= deadline)
            return NetworkSafetyDecision.Rollback(
                NetworkSafetyTrigger.HardDeadlineReached,
                "live_test_deadline_reached");
        if (!ownerAlive)
            return NetworkSafetyDecision.Rollback(
                NetworkSafetyTrigger.OwnerExited,
                "owner_process_exited");

        // With no heartbeat the session's creation time is the base; timeouts under 3 seconds are
        // raised to 3, so a timeout of 1 expires 3s after the last beat.
        var heartbeatBase = lastHeartbeatUtc ?? session.CreatedAtUtc;
        if (now - heartbeatBase >= TimeSpan.FromSeconds(
                Math.Max(3, session.HeartbeatTimeoutSeconds)))
            return NetworkSafetyDecision.Rollback(
                NetworkSafetyTrigger.HeartbeatExpired,
                "owner_heartbeat_expired");

        // Once cleanup has started, exited cores no longer force a rollback.
        if (!cleanupStarted && !ownedCoresAlive)
            return NetworkSafetyDecision.Rollback(
                NetworkSafetyTrigger.CoreExited,
                "owned_core_process_exited");

        return NetworkSafetyDecision.Wait("lease_active");
    }
}

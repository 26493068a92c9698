/*
 * Maps network snapshot changes and system resume into a lifecycle action, using the fingerprint
 * to tell whether anything changed.
 */
using System;

namespace QuadeRix;

public static class NetworkLifecyclePolicy
{
    public static NetworkLifecycleAction EvaluateChange(
        NetworkEnvironmentSnapshot? previous,
        NetworkEnvironmentSnapshot current,
        bool maintainConnection,
        bool hasLastGoodPlan)
    {
        // A null previous snapshot always counts as a change.
        if (previous is not null && string.Equals(previous.Fingerprint, current.Fingerprint, StringComparison.Ordinal))
            return NetworkLifecycleAction.Ignore;
        if (!maintainConnection || !hasLastGoodPlan)
            return NetworkLifecycleAction.Ignore;
        // Because this check comes after the ignore rules, a lost network with maintenance off or
        // no last good plan yields Ignore, not MarkNoInternet.
        if (!current.HasUsableNetwork)
            return NetworkLifecycleAction.MarkNoInternet;
        return NetworkLifecycleAction.Reconnect;
    }

    /// <summary>
    /// Reconnects only when all four flags are true.
    /// </summary>
    public static bool ShouldReconnectAfterResume(
        bool reconnectWasRequired,
        bool maintainConnection,
        bool hasLastGoodPlan,
        bool physicalNetworkAvailable)
        => reconnectWasRequired && maintainConnection && hasLastGoodPlan && physicalNetworkAvailable;
}

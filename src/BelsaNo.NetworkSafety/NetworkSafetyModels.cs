namespace BelsaNo.NetworkSafety;

/// <summary>
/// The Internet Settings values a session may change, each with whether it existed, so a restore can
/// tell an absent value from an empty one. Empty: nothing was captured.
/// </summary>
public sealed record ProxySnapshot(
    bool ProxyEnableExists,
    int? ProxyEnable,
    bool ProxyServerExists,
    string? ProxyServer,
    bool ProxyOverrideExists,
    string? ProxyOverride,
    bool AutoConfigUrlExists,
    string? AutoConfigUrl)
{
    public static ProxySnapshot Empty { get; } = new(false, null, false, null, false, null, false, null);
}

/// <summary>Owned: the proxy was this session's to touch; Changed: the registry was written.</summary>
public sealed record ProxyRestoreResult(bool Owned, bool Changed, string Message);

/// <summary>What the watchdog does on this tick, with the trigger and reason of a rollback.</summary>
public sealed record NetworkSafetyDecision(NetworkSafetyDecisionKind Kind, NetworkSafetyTrigger Trigger, string Reason)
{
    public static NetworkSafetyDecision Complete() => new(NetworkSafetyDecisionKind.Complete, NetworkSafetyTrigger.None, "cleanup_completed");

    public static NetworkSafetyDecision Rollback(NetworkSafetyTrigger trigger, string reason) => new(NetworkSafetyDecisionKind.Rollback, trigger, reason);

    public static NetworkSafetyDecision Wait(string reason) => new(NetworkSafetyDecisionKind.Wait, NetworkSafetyTrigger.None, reason);
}

/// <summary>The outcome of a session's rollback, written beside its manifest.</summary>
public sealed record NetworkSafetyResult(bool Ok, NetworkSafetyTrigger Trigger, string Reason);

using System.Net.NetworkInformation;

namespace QuadeRix;

/// <summary>Started: the elevated process was launched; Cancelled: the user declined the prompt.</summary>
public sealed record ElevationResult(bool Started, bool Cancelled, string Message);

/// <summary>Enabled is whether the autostart entry is in place after the call.</summary>
public sealed record StartupRegistrationResult(bool Succeeded, bool Enabled, string Message);

/// <summary>Changed: the proxy settings were touched; Restored: the saved previous state was put back.</summary>
public sealed record ProxyRecoveryResult(bool Changed, bool Restored, string Message);

public sealed record NetworkEnvironmentSnapshot(string Fingerprint, bool HasUsableNetwork, int InterfaceCount);

public sealed record PhysicalInterfaceSnapshot(
    string Id,
    NetworkInterfaceType Type,
    OperationalStatus Status,
    IReadOnlyList<string> Addresses,
    IReadOnlyList<string> Gateways,
    IReadOnlyList<string> DnsServers);

public enum NetworkLifecycleAction
{
    Ignore,
    MarkNoInternet,
    Reconnect
}

/// <summary>RetryAt is set only when the attempt is refused: the moment the window frees a slot.</summary>
public sealed record ReconnectDecision(bool Allowed, TimeSpan Delay, DateTimeOffset? RetryAt, int AttemptsInWindow);

public sealed record ReconnectReservation(bool Allowed, IReadOnlyList<TimeSpan> Delays, DateTimeOffset? RetryAt, int AttemptsInWindow);

/*
 * Holds one network safety session's state as a plain data object; the required members must be
 * set in any object initializer, and the rest fall back to the defaults shown.
 */
using BelsaNo.Core.Models;
using System;
using System.Collections.Generic;

namespace BelsaNo.NetworkSafety;

public sealed class NetworkSafetySession
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Starts at CurrentSchemaVersion, but the setter accepts any value and nothing here compares
    /// the two.
    /// </summary>
    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public required string SessionId { get; set; }
    public required NetworkSafetyMode Mode { get; set; }
    public required int OwnerProcessId { get; set; }
    public required string OwnerExecutablePath { get; set; }
    public required DateTimeOffset OwnerStartedAtUtc { get; set; }
    public required DateTimeOffset CreatedAtUtc { get; set; }
    public DateTimeOffset? HardDeadlineUtc { get; set; }
    /// <summary>
    /// Defaults to 12; no range is enforced, so zero or negative values are stored as given.
    /// </summary>
    public int HeartbeatTimeoutSeconds { get; set; } = 12;
    public bool TunMutationPlanned { get; set; }
    public bool ProxyMutationPlanned { get; set; }
    public string TunInterfaceName { get; set; } = "BelsaNo TUN";
    public int[] LocalProxyPorts { get; set; } = [10808, 10809];
    public ProxySnapshot ProxyBefore { get; set; } = ProxySnapshot.Empty;
    public string? ProxyExpectedServer { get; set; }
    public string? CoreExecutablePath { get; set; }
    public int? CoreProcessId { get; set; }
    public DateTimeOffset? CoreStartedAtUtc { get; set; }
    public List<OwnedProcessSnapshot> CoreProcesses { get; set; } = [];
}

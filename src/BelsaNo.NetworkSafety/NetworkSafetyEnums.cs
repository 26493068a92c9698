/*
 * Enumerations for the safety session's mode, the trigger that forces a rollback, and the policy's
 * wait, complete or rollback decision, each serialized to JSON as a string.
 */
using System.Text.Json.Serialization;

namespace BelsaNo.NetworkSafety;

[JsonConverter(typeof(JsonStringEnumConverter<NetworkSafetyMode>))]
public enum NetworkSafetyMode
{
    Proxy,
    Tun
}

[JsonConverter(typeof(JsonStringEnumConverter<NetworkSafetyTrigger>))]
public enum NetworkSafetyTrigger
{
    None,
    OwnerExited,
    HeartbeatExpired,
    CoreExited,
    HardDeadlineReached,
    RollbackRequested,
    MaintenanceRequested,
    StartupRecovery
}

[JsonConverter(typeof(JsonStringEnumConverter<NetworkSafetyDecisionKind>))]
public enum NetworkSafetyDecisionKind
{
    Wait,
    Complete,
    Rollback
}

namespace BelsaNo.Core.Models;

/// <summary>
/// A process a session started; id, path and start time together tell it from a later process that
/// reuses the id.
/// </summary>
public sealed record OwnedProcessSnapshot(int ProcessId, string ExecutablePath, DateTimeOffset StartedAtUtc);

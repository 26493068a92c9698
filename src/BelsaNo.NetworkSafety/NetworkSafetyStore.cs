/*
 * Persists one safety session as a directory of small files: a JSON manifest, a heartbeat holding
 * Unix milliseconds, a JSON result, and marker files whose existence alone signals cleanup started
 * or complete, a rollback request, a maintenance request or a maintenance claim. Create validates
 * the id, makes the directory and seeds the manifest and first heartbeat; Enumerate rediscovers
 * sessions by their manifest. Every write goes through AtomicWrite, which replaces whole files
 * rather than editing them in place. The Is... properties and ReadHeartbeat supply the flags and
 * timestamp that NetworkSafetyPolicy.Evaluate consumes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelsaNo.NetworkSafety;

public sealed class NetworkSafetyStore
{
    /// <summary>
    /// Manifests and results use snake_case property names, indented output and a snake_case string
    /// enum converter.
    /// </summary>
    public static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.SnakeCaseLower) }
    };

    private const string ManifestFileName = "manifest.json";
    private const string HeartbeatFileName = "heartbeat";
    private const string CompleteFileName = "cleanup.complete";
    private const string CleanupStartedFileName = "cleanup.started";
    private const string RollbackFileName = "rollback.request";
    private const string MaintenanceFileName = "maintenance.request";
    private const string MaintenanceClaimFileName = "maintenance.claim";
    private const string ResultFileName = "result.json";
    public NetworkSafetyStore(string sessionDirectory) =>
        SessionDirectory = Path.GetFullPath(sessionDirectory);
    public string SessionDirectory { get; }
    public string ManifestPath => Path.Combine(SessionDirectory, ManifestFileName);
    public string ResultPath => Path.Combine(SessionDirectory, ResultFileName);

    public static string DefaultRoot() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BelsaNo",
            "safety-sessions");

    public static NetworkSafetyStore Create(string rootDirectory, NetworkSafetySession session)
    {
        // The id becomes a directory name, so only the 32-hex-digit "N" GUID form is accepted,
        // which cannot contain path separators or "..".
        if (!Guid.TryParseExact(session.SessionId, "N", out _))
            throw new ArgumentException("Safety session id must be a compact GUID.", nameof(session));
        var directory = Path.Combine(Path.GetFullPath(rootDirectory), session.SessionId);
        Directory.CreateDirectory(directory);
        var store = new NetworkSafetyStore(directory);
        store.WriteManifest(session);
        // Seeding the heartbeat with the creation time gives the policy a base before the owner
        // writes its first beat.
        store.WriteHeartbeat(session.CreatedAtUtc);
        return store;
    }

    /// <summary>
    /// A missing root yields an empty list, and subdirectories without manifest.json are skipped;
    /// each path is made absolute by the constructor.
    /// </summary>
    public static IReadOnlyList<NetworkSafetyStore> Enumerate(string rootDirectory) =>
        !Directory.Exists(rootDirectory)
            ? []
            : Directory.EnumerateDirectories(rootDirectory)
                .Where(path => File.Exists(Path.Combine(path, ManifestFileName)))
                .Select(path => new NetworkSafetyStore(path))
                .ToList();

    public NetworkSafetySession ReadManifest()
    {
        var session = JsonSerializer.Deserialize<NetworkSafetySession>(
                          File.ReadAllText(ManifestPath),
                          JsonOptions)
                      ?? throw new InvalidDataException("Safety manifest is empty.");
        // Only the current schema is accepted. Any other version throws rather than being read
        // with the wrong meaning.
        if (session.SchemaVersion != NetworkSafetySession.CurrentSchemaVersion)
            throw new InvalidDataException($"Unsupported safety schema {session.SchemaVersion}.");
        return session;
    }

    public void WriteManifest(NetworkSafetySession session) =>
        AtomicWrite(ManifestPath, JsonSerializer.Serialize(session, JsonOptions));

    /// <summary>
    /// Read-modify-write: the delegate mutates the freshly read session, which then passes
    /// ReadManifest's schema check, is rewritten whole and is returned.
    /// </summary>
    public NetworkSafetySession UpdateManifest(Action<NetworkSafetySession> update)
    {
        var session = ReadManifest();
        update(session);
        WriteManifest(session);
        return session;
    }

    public void WriteHeartbeat(DateTimeOffset timestampUtc) =>
        AtomicWrite(
            Path.Combine(SessionDirectory, HeartbeatFileName),
            timestampUtc.ToUnixTimeMilliseconds().ToString());

    /// <summary>
    /// A missing or unreadable file (IOException) or non-numeric content yields null, which makes
    /// Evaluate fall back to the session's creation time.
    /// </summary>
    public DateTimeOffset? ReadHeartbeat()
    {
        try
        {
            return long.TryParse(
                File.ReadAllText(Path.Combine(SessionDirectory, HeartbeatFileName)),
                out var milliseconds)
                ? DateTimeOffset.FromUnixTimeMilliseconds(milliseconds)
                : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Markers hold a UTC timestamp in round-trip format, but every check below tests existence
    /// alone, and no method here deletes them.
    /// </summary>
    public void MarkCleanupComplete() => Touch(CompleteFileName);
    public void MarkCleanupStarted() => Touch(CleanupStartedFileName);
    public bool IsCleanupStarted => File.Exists(Path.Combine(SessionDirectory, CleanupStartedFileName));
    public bool IsCleanupComplete => File.Exists(Path.Combine(SessionDirectory, CompleteFileName));
    public void RequestRollback() => Touch(RollbackFileName);
    public bool IsRollbackRequested => File.Exists(Path.Combine(SessionDirectory, RollbackFileName));
    public void RequestMaintenance() => Touch(MaintenanceFileName);
    public bool IsMaintenanceRequested => File.Exists(Path.Combine(SessionDirectory, MaintenanceFileName));
    public void ClaimMaintenance() => Touch(MaintenanceClaimFileName);
    public bool IsMaintenanceClaimed => File.Exists(Path.Combine(SessionDirectory, MaintenanceClaimFileName));

    public void WriteResult(NetworkSafetyResult result) =>
        AtomicWrite(ResultPath, JsonSerializer.Serialize(result, JsonOptions));

    /// <summary>
    /// Returns null when no result has been written yet or the file cannot be read.
    /// </summary>
    public NetworkSafetyResult? ReadResult()
    {
        try
        {
            return File.Exists(ResultPath)
                ? JsonSerializer.Deserialize<NetworkSafetyResult>(
                    File.ReadAllText(ResultPath),
                    JsonOptions)
                : null;
        }
        catch (IOException) { return null; }
    }

    /// <summary>
    /// Each call overwrites the marker, so touching it twice has the same effect as once.
    /// </summary>
    private void Touch(string fileName) =>
        AtomicWrite(
            Path.Combine(SessionDirectory, fileName),
            DateTimeOffset.UtcNow.ToString("O"));

    /// <summary>
    /// Content is fully written to a uniquely named temp file beside the target, then moved over it
    /// with overwrite, so a failed write does not leave the target half-written; the parent
    /// directory is created first if needed.
    /// </summary>
    private static void AtomicWrite(string path, string content)
    {
        var parent = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(parent)) Directory.CreateDirectory(parent);
        var temp = $"{path}.{Guid.NewGuid():N}.tmp";
        File.WriteAllText(temp, content);
        File.Move(temp, path, true);
    }
}

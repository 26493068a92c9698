/*
 * Hands a verified, staged installer to a separate updater helper process and defines the JSON
 * shape of the result that a helper run reports. Start confines the installer to the per-user
 * staging root and copies the helper executable next to it under a random name. It confirms by
 * SHA-256 that the copy matches the source, clears any previous result file, and launches the copy
 * with the install parameters as arguments. The copy survives only if the launch succeeds, and
 * every other exit path deletes it in the finally block.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace QuadeRix;

/// <summary>
/// JSON shape of the result file whose path Start returns, with snake_case keys.
/// </summary>
public sealed class UpdateHandoffResult
{
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("version")]
    public string Version { get; set; } = "";

    [JsonPropertyName("error_class")]
    public string? ErrorClass { get; set; }

    [JsonPropertyName("installer_exit_code")]
    public int? InstallerExitCode { get; set; }

    [JsonPropertyName("restart_required")]
    public bool RestartRequired { get; set; }
}

public static class WindowsUpdateHandoff
{
    public static string DefaultStageRoot()
    {
        // Staging lives in a fixed subfolder under the current user's local application data
        // folder.
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelsaNo", "updates");
    }

    public static UpdateHandoffStartResult Start(
        WindowsUpdateInfo update,
        string installerPath,
        bool reconnect)
    {
        string? helperCopyPath = null;
        try
        {
            // Throws ArgumentException for paths outside the staging root, which the catch below
            // turns into updater_handoff_failed.
            installerPath = RequireStagedPath(installerPath);
            var stageDirectory = Path.GetDirectoryName(installerPath) ?? throw new InvalidOperationException("Update staging directory is unavailable.");

            var helperSourcePath = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "BelsaNo.Updater.exe"));
            if (!File.Exists(helperSourcePath))
            {
                return new UpdateHandoffStartResult(false, "Update helper is missing.", "updater_missing");
            }

            // A fresh GUID name ("N" format, 32 hex digits) keeps File.Copy from colliding with an
            // earlier copy, since copying with overwrite set to false would throw.
            var helperPath = Path.Combine(stageDirectory, $"BelsaNo.Updater.{Guid.NewGuid():N}.exe");
            helperCopyPath = helperPath;
            File.Copy(helperSourcePath, helperPath, false);
            // The copy stays open with FileShare.Read from before hashing until the try block
            // ends, so no one else can write or delete it between verification and launch.
            using var helperHandle = new FileStream(helperPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using (var sourceStream = File.OpenRead(helperSourcePath))
            {
                var sourceHash = SHA256.HashData(sourceStream);
                var copyHash = SHA256.HashData(helperHandle);
                // Compares the digests in constant time. A mismatch returns early, and the finally
                // block deletes the copy.
                if (!CryptographicOperations.FixedTimeEquals(sourceHash, copyHash))
                {
                    return new UpdateHandoffStartResult(false, "Update helper verification failed.", "updater_integrity_failed");
                }

                // Rewinds the handle after hashing. It remains open until the try block ends.
                helperHandle.Position = 0;
            }

            var resultPath = Path.Combine(stageDirectory, "update-result.json");
            // Removes any stale result so a later read cannot pick up an earlier run's outcome.
            // File.Delete does not fail when the file is missing.
            File.Delete(resultPath);
            var currentExecutable = ElevationManager.ResolveExecutablePath();
            if (string.IsNullOrWhiteSpace(currentExecutable) || !File.Exists(currentExecutable))
            {
                return new UpdateHandoffStartResult(false, "Исполняемый файл Kori VPN недоступен.", "current_app_missing");
            }

            var fallbackExecutable = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "BelsaNo",
                "BelsaNo.exe"));
            var startInfo = new ProcessStartInfo
            {
                FileName = helperPath,
                WorkingDirectory = stageDirectory,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // ArgumentList passes each value as its own argument, so paths with spaces need no
            // manual quoting.
            AddPair(startInfo, "--installer", installerPath);
            AddPair(startInfo, "--sha256", update.InstallerSha256);
            AddPair(startInfo, "--size", update.InstallerSize.ToString());
            AddPair(startInfo, "--version", update.Version);
            AddPair(startInfo, "--parent-pid", Environment.ProcessId.ToString());
            AddPair(startInfo, "--success-app", fallbackExecutable);
            AddPair(startInfo, "--fallback-app", currentExecutable);
            AddPair(startInfo, "--result", resultPath);
            AddPair(startInfo, "--reconnect", reconnect ? "1" : "0");
            AddPair(startInfo, "--verify-only", "0");

            using var process = Process.Start(startInfo);
            if (process is null)
            {
                return new UpdateHandoffStartResult(false, "Update helper did not start.", "updater_start_failed");
            }

            // Clearing the path stops the finally block from deleting the copy the running helper
            // uses.
            helperCopyPath = null;
            return new UpdateHandoffStartResult(true, "Update helper started.", null, resultPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            return new UpdateHandoffStartResult(false, "Update helper could not be started.", "updater_handoff_failed");
        }
        finally
        {
            // Runs after the try block's using declarations are disposed, so the handle on the
            // copy is already closed when the delete is attempted.
            if (!string.IsNullOrWhiteSpace(helperCopyPath))
            {
                try { File.Delete(helperCopyPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    private static string RequireStagedPath(string path)
    {
        var root = Path.GetFullPath(DefaultStageRoot());
        var full = Path.GetFullPath(path);
        if (!full.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Update path is outside the staging root.");
        }

        return full;
    }

    private static void AddPair(ProcessStartInfo startInfo, string name, string value)
    {
        startInfo.ArgumentList.Add(name);
        startInfo.ArgumentList.Add(value);
    }
}

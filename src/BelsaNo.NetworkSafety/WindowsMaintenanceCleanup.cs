/*
 * Cleans up this application's leftover network state on Windows, either for an upgrade or, when
 * the mode is Uninstall, for removal. RunAsync reads each unfinished session under the sessions
 * root and leaves alone any session whose recorded executables are not at the expected install
 * paths. For every other session it first asks a still-running owner to do its own maintenance,
 * and falls back to a direct rollback if the owner does not. It then kills processes at the exact
 * installed paths, disables the TUN interface and hands the proxy to
 * RecoverLegacyProxyAndDisableFallback. It removes the Run-key autostart entry only on Uninstall,
 * and only when that entry matches the installed executable. Each step adds short detail codes,
 * and the overall flag is true only if every step reports safe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace BelsaNo.NetworkSafety;

public static partial class WindowsMaintenanceCleanup
{
    /// <summary>
    /// A session that plans a proxy change must record this whole string (case-insensitive) to be
    /// trusted, so even reordering the entries makes it untrusted.
    /// </summary>
    public const string ExpectedProxyServer =
        "http=127.0.0.1:10809;https=127.0.0.1:10809;socks=127.0.0.1:10808";
    public const string TunInterfaceName = "BelsaNo TUN";
    /// <summary>
    /// Name of the Run-key value that RemoveOwnedAutostart reads and deletes.
    /// </summary>
    public const string StartupValueName = "BelsaNo.WindowsClient";
    private const string RunRegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Invalid input throws before any session is touched: a filesystem-root install path throws
    /// ArgumentException, and so does a malformed SID. A blank SID or "-" means the current user's
    /// registry hive.
    /// </summary>
    public static async Task<WindowsMaintenanceCleanupResult> RunAsync(
        string sessionsRoot,
        string installRoot,
        string userSid,
        WindowsMaintenanceMode mode)
    {
        sessionsRoot = Path.GetFullPath(sessionsRoot);
        // This runs outside the per-session catch, so a root path like C:\ aborts the whole call
        // instead of counting as a failure.
        installRoot = NormalizeInstallRoot(installRoot);
        userSid = NormalizeOptionalSid(userSid);
        var details = new List<string>();
        int recovered = 0;
        int failed = 0;
        var rollback = new WindowsRollbackExecutor();
        var expectedPaths = ExpectedInstalledProcessPaths(installRoot);

        foreach (var store in NetworkSafetyStore.Enumerate(sessionsRoot))
        {
            try
            {
                // Completed sessions count as neither recovered nor failed.
                if (store.IsCleanupComplete) continue;
                var session = store.ReadManifest();
                // An untrusted session is neither rolled back nor counted as failed, so it leaves
                // the overall flag unchanged; only a detail code records it.
                if (!IsTrustedInstalledSession(session, installRoot))
                {
                    details.Add("session_outside_install_root_preserved");
                    continue;
                }

                // This request must come before the wait, because
                // WaitForSupervisedMaintenanceAsync polls for the owner's claim of it.
                store.RequestMaintenance();
                var supervised = await WaitForSupervisedMaintenanceAsync(store, session);
                // A null result means the owner was dead, never claimed the request or timed out.
                // Both null and a non-Ok result fall through to the direct rollback.
                if (supervised?.Ok == true)
                {
                    recovered++;
                    continue;
                }

                var result = await rollback.RollbackAsync(session,
                    NetworkSafetyTrigger.WindowsMaintenance,
                    userSid);
                // The rollback outcome is written to the store whether it succeeded or not.
                store.WriteResult(result);
                if (result.Ok) recovered++;
                else failed++;
            }
            catch (Exception ex) when (ex is IOException
                or UnauthorizedAccessException
                or InvalidDataException
                or JsonException
                or ArgumentException)
            {
                // Only the listed exception types are caught per session; any other exception
                // escapes and ends RunAsync.
                failed++;
                details.Add("session_cleanup_failed:" + ex.GetType().Name);
            }
        }

        // Processes are stopped only after all session rollbacks. The count leaves out processes
        // that did not exit within the timeout.
        int exactStopped = await StopExactProcessesAsync(expectedPaths);
        var tun = await WindowsRollbackExecutor.EnsureTunDisabledForMaintenanceAsync(TunInterfaceName);
        if (!tun.Success) details.Add("tun_cleanup_failed");

        var proxy = RecoverLegacyProxyAndDisableFallback(sessionsRoot, userSid);
        details.AddRange(proxy.Details);

        var autostart = mode == WindowsMaintenanceMode.Uninstall
            ? RemoveOwnedAutostart(userSid, Path.Combine(installRoot, "BelsaNo.exe"))
            : new AutostartCleanupResult(true, false, "autostart_preserved_for_upgrade");
        details.Add(autostart.Detail);

        // This check runs again after the kills, so a process that survived or restarted still
        // makes the overall result false.
        bool processesAbsent = ExactProcessesAbsent(expectedPaths);
        if (!processesAbsent) details.Add("owned_processes_remain");

        // The recovered count does not affect this flag: for example, 3 recovered and 1 failed
        // still gives false.
        bool overall = failed == 0
            && processesAbsent
            && tun.Success
            && proxy.Safe
            && autostart.Safe;
        return new WindowsMaintenanceCleanupResult(
            overall,
            mode,
            recovered,
            failed,
            exactStopped,
            tun.Success,
            proxy.Safe,
            autostart.Safe,
            autostart.Removed,
            details.ToArray());
    }

    /// <summary>
    /// There are two polling phases, and the total wait is up to about 27 seconds per session.
    /// Phase one checks every 100 ms for 2 seconds for a claim or an early result. Phase two checks
    /// every 200 ms for 25 seconds for the result. Results with any trigger other than
    /// WindowsMaintenance are ignored.
    /// </summary>
    private static async Task<NetworkSafetyResult?> WaitForSupervisedMaintenanceAsync(
        NetworkSafetyStore store,
        NetworkSafetySession session)
    {
        // A dead owner cannot do the work, so the method returns at once and the caller rolls back
        // directly.
        if (!NetworkSafetyWatcher.IsOwnedProcessAlive(
            session.OwnerProcessId,
            session.OwnerExecutablePath,
            session.OwnerStartedAtUtc))
        {
            return null;
        }

        var claimDeadline = DateTimeOffset.UtcNow.AddSeconds(2);
        while (DateTimeOffset.UtcNow < claimDeadline)
        {
            var early = store.ReadResult();
            if (early?.Trigger == NetworkSafetyTrigger.WindowsMaintenance) return early;
            if (store.IsMaintenanceClaimed) break;
            await Task.Delay(100);
        }
        // If the claim loop timed out without a claim, the owner is taken as unresponsive.
        if (!store.IsMaintenanceClaimed) return null;

        var deadline = DateTimeOffset.UtcNow.AddSeconds(25);
        while (DateTimeOffset.UtcNow < deadline)
        {
            var result = store.ReadResult();
            if (result?.Trigger == NetworkSafetyTrigger.WindowsMaintenance) return result;
            await Task.Delay(200);
        }
        return null;
    }

    /// <summary>
    /// The match is exact after trimming and ignores case: the quoted full path followed by "
    /// --autostart", for example "C:\App\BelsaNo.exe" --autostart. An unquoted path or an extra
    /// argument gives false.
    /// </summary>
    public static bool IsOwnedAutostartCommand(string? command, string expectedExecutablePath)
    {
        if (string.IsNullOrWhiteSpace(command)) return false;
        string expected = "\"" + Path.GetFullPath(expectedExecutablePath) + "\" --autostart";
        return command.Trim().Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true only for LocalSystem, LocalService and NetworkService. A malformed SID returns
    /// false instead of throwing.
    /// </summary>
    public static bool IsServiceAccountSid(string? userSid)
    {
        if (string.IsNullOrWhiteSpace(userSid)) return false;
        try
        {
            var sid = new SecurityIdentifier(userSid);
            return sid.IsWellKnown(WellKnownSidType.LocalSystemSid)
                || sid.IsWellKnown(WellKnownSidType.LocalServiceSid)
                || sid.IsWellKnown(WellKnownSidType.NetworkServiceSid);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The owner executable must be BelsaNo.exe under the install root. The TUN name and the proxy
    /// server are checked only when the session plans to change them. Every recorded core path must
    /// be one of the two bundled core executables.
    /// </summary>
    public static bool IsTrustedInstalledSession(NetworkSafetySession session, string installRoot)
    {
        installRoot = NormalizeInstallRoot(installRoot);
        string expectedExecutable = Path.GetFullPath(Path.Combine(installRoot, "BelsaNo.exe"));
        if (!Path.GetFullPath(session.OwnerExecutablePath)
            .Equals(expectedExecutable, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (session.TunMutationPlanned
            && !session.TunInterfaceName.Equals(
                TunInterfaceName,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (session.ProxyMutationPlanned
            && !string.Equals(
                session.ProxyExpectedServer,
                ExpectedProxyServer,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var expectedCorePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Path.GetFullPath(Path.Combine(
                installRoot, "tools", "xray-test", "xray.exe")),
            Path.GetFullPath(Path.Combine(
                installRoot, "tools", "sing-box", "sing-box.exe"))
        };
        // CoreProcesses takes priority over CoreExecutablePath. If both are empty, the candidate
        // list is empty and All returns true, so such a session passes this check.
        var candidatePaths = session.CoreProcesses.Count > 0
            ? session.CoreProcesses.Select(process => process.ExecutablePath)
            : string.IsNullOrWhiteSpace(session.CoreExecutablePath)
                ? Array.Empty<string>()
                : new[] { session.CoreExecutablePath };
        // Path.GetFullPath throws ArgumentException on an invalid stored path, and RunAsync's
        // per-session catch counts that as a failure.
        return candidatePaths.All(path => expectedCorePaths.Contains(Path.GetFullPath(path)));
    }

    /// <summary>
    /// Returns the full path with no trailing separator, so "C:\Apps\BelsaNo\" becomes
    /// "C:\Apps\BelsaNo". A path that resolves to its own drive root throws instead.
    /// </summary>
    private static string NormalizeInstallRoot(string installRoot)
    {
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(installRoot));
        string root = Path.TrimEndingDirectorySeparator(Path.GetPathRoot(full) ?? "");
        if (string.IsNullOrWhiteSpace(full)
            || full.Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Install root must not be a filesystem root.",
                nameof(installRoot));
        }
        return full;
    }

    /// <summary>
    /// The SID is returned in the canonical form produced by SecurityIdentifier. A malformed SID
    /// throws ArgumentException.
    /// </summary>
    private static string? NormalizeOptionalSid(string? userSid)
    {
        if (string.IsNullOrWhiteSpace(userSid) || userSid == "-") return null;
        return new SecurityIdentifier(userSid).Value;
    }

    /// <summary>
    /// The list includes BelsaNo.NetworkSafety.exe, which can be the running process, so the stop
    /// and absence checks skip the current process ID.
    /// </summary>
    private static IReadOnlyList<string> ExpectedInstalledProcessPaths(string installRoot)
    {
        return new[]
        {
            Path.Combine(installRoot, "BelsaNo.exe"),
            Path.Combine(installRoot, "BelsaNo.NetworkSafety.exe"),
            Path.Combine(installRoot, "tools", "xray-test", "xray.exe"),
            Path.Combine(installRoot, "tools", "sing-box", "sing-box.exe")
        };
    }

    /// <summary>
    /// GetProcessesByName takes names without the extension, so name lookup only narrows the
    /// search. The full module path then decides the match, and a process with the same name
    /// elsewhere is never killed. Killing the whole tree also ends the child processes of a matched
    /// process.
    /// </summary>
    private static async Task<int> StopExactProcessesAsync(
        IReadOnlyCollection<string> expectedPaths)
    {
        int currentProcessId = Environment.ProcessId;
        var normalizedPaths = expectedPaths.Select(Path.GetFullPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var processNames = normalizedPaths.Select(Path.GetFileNameWithoutExtension)
            .Distinct(StringComparer.OrdinalIgnoreCase);
        int stopped = 0;
        foreach (string processName in processNames)
        {
            foreach (var process in Process.GetProcessesByName(processName))
            {
                using (process)
                {
                    if (process.Id == currentProcessId
                        || !MatchesExactPath(process, normalizedPaths))
                    {
                        continue;
                    }
                    try
                    {
                        process.Kill(entireProcessTree: true);
                        // A process still running after 8 seconds throws
                        // OperationCanceledException and is not counted as stopped.
                        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                        await process.WaitForExitAsync(timeout.Token);
                        stopped++;
                    }
                    catch (Exception ex) when (ex is InvalidOperationException
                        or System.ComponentModel.Win32Exception
                        or OperationCanceledException)
                    {
                        // The final absence check reports a real remaining owned process.
                    }
                }
            }
        }
        return stopped;
    }

    /// <summary>
    /// Uses the same matching as StopExactProcessesAsync. A process whose module path cannot be
    /// read counts as absent, because MatchesExactPath returns false for it.
    /// </summary>
    private static bool ExactProcessesAbsent(IReadOnlyCollection<string> expectedPaths)
    {
        int currentProcessId = Environment.ProcessId;
        var normalizedPaths = expectedPaths.Select(Path.GetFullPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        return normalizedPaths.Select(Path.GetFileNameWithoutExtension)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .All(processName => Process.GetProcessesByName(processName)
                .All(process =>
                {
                    using (process)
                    {
                        return process.Id == currentProcessId
                            || !MatchesExactPath(process, normalizedPaths);
                    }
                }));
    }

    /// <summary>
    /// MainModule throws for processes that have exited or cannot be inspected, and such a process
    /// is treated as a non-match.
    /// </summary>
    private static bool MatchesExactPath(Process process, IReadOnlySet<string> expectedPaths)
    {
        try
        {
            string? path = process.MainModule?.FileName;
            return !string.IsNullOrWhiteSpace(path)
                && expectedPaths.Contains(Path.GetFullPath(path));
        }
        catch (Exception ex) when (ex is InvalidOperationException
            or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }

    private sealed record LegacyProxySnapshot(
        int? ProxyEnable,
        string? ProxyServer,
        string? ProxyOverride);

    /// <summary>
    /// Safe feeds the overall flag in RunAsync, and Details are added to the result as they are.
    /// </summary>
    private sealed record ProxyCleanupResult(bool Safe, string[] Details);

    /// <summary>
    /// Errors from File.Delete are ignored, and a missing file does not throw.
    /// </summary>
    private static void TryDeleteNetworkState(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Safe feeds the overall flag, and Removed is true only when the value was actually deleted.
    /// </summary>
    private sealed record AutostartCleanupResult(bool Safe, bool Removed, string Detail);

    private static AutostartCleanupResult RemoveOwnedAutostart(
        string? userSid,
        string expectedExecutablePath)
    {
        try
        {
            using var run = OpenUserSubKey(userSid, RunRegistryPath, writable: true);
            if (run is null)
            {
                // A service account without the key counts as safe. For any other user a missing
                // Run key makes the step unsafe.
                return IsServiceAccountSid(userSid)
                    ? new AutostartCleanupResult(true, false, "service_account_autostart_not_applicable")
                    : new AutostartCleanupResult(false, false, "autostart_registry_unavailable");
            }
            string? value = run.GetValue(StartupValueName)?.ToString();
            if (string.IsNullOrWhiteSpace(value))
                return new AutostartCleanupResult(true, false, "autostart_absent");
            // An entry that points elsewhere or uses other arguments is left in place and counts
            // as safe.
            if (!IsOwnedAutostartCommand(value, expectedExecutablePath))
                return new AutostartCleanupResult(true, false, "foreign_autostart_preserved");
            // With throwOnMissingValue set to false, a value deleted by someone else in the
            // meantime does not raise an exception.
            run.DeleteValue(StartupValueName, false);
            return new AutostartCleanupResult(true, true, "owned_autostart_removed");
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException
            or System.Security.SecurityException
            or IOException
            or ArgumentException)
        {
            return new AutostartCleanupResult(
                false,
                false,
                "autostart_cleanup_failed:" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// A null SID opens the current user's hive. Otherwise the key is opened under HKEY_USERS,
    /// which returns null if that user's hive is not loaded. The caller owns and disposes the
    /// returned key, while the HKEY_USERS base key is disposed here.
    /// </summary>
    private static RegistryKey? OpenUserSubKey(string? userSid, string subKey, bool writable)
    {
        if (userSid is null) return Registry.CurrentUser.OpenSubKey(subKey, writable);
        using var users = RegistryKey.OpenBaseKey(RegistryHive.Users, RegistryView.Default);
        return users.OpenSubKey(userSid + "\\" + subKey, writable);
    }
}

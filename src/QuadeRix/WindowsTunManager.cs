/*
 * Manages the Windows TUN interface around starting and stopping a core process, using netsh and
 * the list of running processes. Before a start, PrepareForTunStartAsync kills leftover processes
 * launched from the given core executables, then polls until the named interface disappears. After
 * a stop, CleanupAfterTunStopAsync runs the same poll and returns a warning text instead of
 * failing. Presence is decided by parsing the IPv4 interface table that netsh prints and comparing
 * names without regard to case, so every poll starts a new netsh process.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace QuadeRix;

public sealed class WindowsTunManager
{
    /// <summary>
    /// Matches data rows of the netsh table: three numeric columns (index, metric, MTU), one state
    /// token, then the rest as the name. For example, "  12  25  1500  connected  Local Area
    /// Connection" yields "Local Area Connection", while header and dash rows fail the
    /// leading-digit test.
    /// </summary>
    private static readonly Regex InterfaceLineRegex = new(@"^\s*\d+\s+\d+\s+\d+\s+\S+\s+(?<name>.+?)\s*$", RegexOptions.Compiled);

    public WindowsTunManager(string interfaceName)
    {
        InterfaceName = interfaceName;
    }

    public string InterfaceName { get; }

    public static bool IsRunningAsAdministrator()
    {
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var principal = new System.Security.Principal.WindowsPrincipal(identity);
        return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }

    public Task<(bool Ok, string Message)> PrepareForTunStartAsync(string corePath, CancellationToken cancellationToken)
    {
        return PrepareForTunStartAsync([corePath], cancellationToken);
    }

    public async Task<(bool Ok, string Message)> PrepareForTunStartAsync(IReadOnlyCollection<string> corePaths, CancellationToken cancellationToken)
    {
        var (ok, stopped, message) = await StopSiblingCoreProcessesAsync(corePaths, cancellationToken);
        if (!ok)
        {
            return (false, message);
        }

        // Six seconds at the 500 ms poll interval allows roughly a dozen netsh checks.
        var gone = await WaitForInterfaceAsync(present: false, TimeSpan.FromSeconds(6), cancellationToken);
        if (!gone)
        {
            return (false, $"Старый TUN-интерфейс \"{InterfaceName}\" не исчез после cleanup.");
        }

        // A success without kills returns an empty message, so callers have nothing to show.
        return stopped > 0
            ? (true, $"Остановлены старые процессы Kori VPN: {stopped} шт.")
            : (true, "");
    }

    public async Task<string?> CleanupAfterTunStopAsync(CancellationToken cancellationToken)
    {
        // Returns null when the interface is gone within six seconds. Otherwise it returns a
        // message asking for a manual route/DNS check, so the caller can report it without
        // treating the stop as failed.
        var gone = await WaitForInterfaceAsync(present: false, TimeSpan.FromSeconds(6), cancellationToken);
        return gone ? null : $"TUN-интерфейс \"{InterfaceName}\" остался в системе после остановки core. Нужна ручная проверка route/DNS cleanup.";
    }

    public async Task<bool> WaitForInterfaceAsync(bool present, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The state is checked before each 500 ms delay, so a state that already matches returns
        // true at once, and a zero or negative timeout skips the loop and returns false.
        // Cancellation surfaces as an exception from ThrowIfCancellationRequested or Task.Delay
        // rather than as false.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var exists = await InterfaceExistsAsync(cancellationToken);
            if (exists == present)
            {
                return true;
            }

            await Task.Delay(500, cancellationToken);
        }

        return false;
    }

    public async Task<bool> InterfaceExistsAsync(CancellationToken cancellationToken)
    {
        var result = await ProcessRunner.RunAsync(
            "netsh.exe",
            "interface ipv4 show interfaces",
            timeoutMs: 10000,
            cancellationToken: cancellationToken
        );
        // A failed netsh run is reported as absent, so a wait for removal can succeed while netsh
        // itself is failing.
        if (result.ExitCode != 0)
        {
            return false;
        }

        return ParseInterfaceNames(result.Output).Any(name =>
            name.Equals(InterfaceName, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<string> ParseInterfaceNames(string netshOutput)
    {
        var names = new List<string>();

        // Splitting on both CRLF and LF handles either line ending. Lines that do not match the
        // row pattern are skipped, and blank captured names are dropped.
        var lines = netshOutput.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
        foreach (var line in lines)
        {
            var trimmedEnd = line.TrimEnd();

            var match = InterfaceLineRegex.Match(trimmedEnd);
            if (!match.Success)
            {
                continue;
            }

            var name = match.Groups["name"].Value.Trim();
            if (!string.IsNullOrWhiteSpace(name))
            {
                names.Add(name);
            }
        }

        return names;
    }

    private static async Task<(bool Ok, int Stopped, string Message)> StopSiblingCoreProcessesAsync(IReadOnlyCollection<string> corePaths, CancellationToken cancellationToken)
    {
        var stoppedCount = 0;
        // Paths are normalized with GetFullPath and compared without regard to case, matching
        // Windows path rules. Blank entries are ignored, so an empty input stops nothing.
        var expectedPaths = corePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // GetProcessesByName needs the bare executable name, so "C:\bin\core.exe" becomes "core".
        var processNames = expectedPaths
            .Select(Path.GetFileNameWithoutExtension)
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        foreach (var processName in processNames)
        {
            var processes = Process.GetProcessesByName(processName!);
            foreach (var process in processes)
            {
                using (process)
                {
                    var path = SafeProcessPath(process);
                    // A same-named process from another folder, or one whose path cannot be read,
                    // is left running.
                    if (string.IsNullOrWhiteSpace(path) || !expectedPaths.Contains(Path.GetFullPath(path)))
                    {
                        continue;
                    }

                    try
                    {
                        // Killing the whole tree also ends children of the core. The count only
                        // rises after the exit has been awaited.
                        process.Kill(entireProcessTree: true);
                        await process.WaitForExitAsync(cancellationToken);
                        stoppedCount++;
                    }
                    catch (Exception ex) when (ex is InvalidOperationException or TaskCanceledException)
                    {
                        // Process may have exited between enumeration and kill.
                    }
                }
            }
        }

        return (Ok: true, Stopped: stoppedCount, Message: "");
    }

    /// <summary>
    /// MainModule can throw for processes the caller cannot inspect, such as exited or elevated
    /// ones, and any such error becomes null.
    /// </summary>
    private static string? SafeProcessPath(Process process)
    {
        try
        {
            return process.MainModule?.FileName;
        }
        catch
        {
            return null;
        }
    }

}

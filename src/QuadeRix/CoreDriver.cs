/*
 * Runs an external sing-box executable as a system TUN tunnel and tracks its lifecycle through
 * State. Callers must first call PrepareAsync, which checks that both files exist and runs the
 * binary's config check; StartProcess throws unless that left State at Prepared.
 * WaitUntilReadyAsync then asks the shared WindowsTunManager to wait for the interface while
 * making sure the process has not exited, and CheckHealthAsync repeats those two checks later.
 * StopAsync kills and disposes the process, and DisposeAsync delegates to it.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;

namespace QuadeRix;

public sealed class SingBoxTunCore : ITunnelCore, IAsyncDisposable
{
    public string ExecutablePath { get; }
    private readonly string _configPath;
    private readonly string _workingDirectory;
    private readonly WindowsTunManager _tunManager;

    public string Id => "singbox-tun";
    public string DisplayName => "sing-box TUN";
    public TunnelCoreCapabilities Capabilities =>
        TunnelCoreCapabilities.SystemTun
        | TunnelCoreCapabilities.DnsRouting
        | TunnelCoreCapabilities.DomainRouting
        | TunnelCoreCapabilities.CidrRouting
        | TunnelCoreCapabilities.ProcessRouting;
    public TunnelCoreState State { get; private set; }
    public Process? Process { get; private set; }

    public SingBoxTunCore(string executablePath, string configPath, WindowsTunManager tunManager)
    {
        ExecutablePath = Path.GetFullPath(executablePath);
        _configPath = Path.GetFullPath(configPath);
        // The app's base directory is used only when the full executable path has no directory
        // part; the resulting folder is the working directory for both the check run and the real
        // run.
        _workingDirectory = Path.GetDirectoryName(ExecutablePath) ?? AppContext.BaseDirectory;
        _tunManager = tunManager;
    }

    public async Task<TunnelCoreResult> PrepareAsync(CancellationToken cancellationToken)
    {
        State = TunnelCoreState.Preparing;
        if (!File.Exists(ExecutablePath))
        {
            State = TunnelCoreState.Failed;
            return TunnelCoreResult.Fail("sing-box runtime не найден.", "runtime", "sing_box_missing");
        }

        if (!File.Exists(_configPath))
        {
            State = TunnelCoreState.Failed;
            return TunnelCoreResult.Fail("sing-box config не найден.", "config_test", "sing_box_config_missing");
        }

        // The config path is wrapped in quotes because this call takes one argument string, unlike
        // StartProcess, which uses ArgumentList; a nonzero first tuple item counts as a failed
        // check, and the second item goes into the message.
        var result = await ProcessRunner.RunAsync(
            ExecutablePath,
            $"check -c \"{_configPath}\"",
            15000,
            cancellationToken,
            _workingDirectory);
        if (result.Item1 != 0)
        {
            State = TunnelCoreState.Failed;
            return TunnelCoreResult.Fail(
                $"sing-box TUN config invalid: {Shorten(result.Item2)}",
                "config_test",
                "sing_box_tun_config_invalid");
        }

        State = TunnelCoreState.Prepared;
        return TunnelCoreResult.Success("sing-box config validated.");
    }

    public Process StartProcess()
    {
        // Enforces call order: a fresh instance, a failed prepare or a second start all throw
        // here, because only a successful PrepareAsync leaves State at Prepared.
        if (State != TunnelCoreState.Prepared)
        {
            throw new InvalidOperationException("sing-box core must be prepared before start.");
        }

        State = TunnelCoreState.Starting;
        var startInfo = new ProcessStartInfo
        {
            FileName = ExecutablePath,
            WorkingDirectory = _workingDirectory,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // ArgumentList passes each token separately, so a config path with spaces needs no manual
        // quoting.
        startInfo.ArgumentList.Add("run");
        startInfo.ArgumentList.Add("-c");
        startInfo.ArgumentList.Add(_configPath);
        Process = Process.Start(startInfo) ?? throw new InvalidOperationException("Не удалось запустить sing-box.");
        return Process;
    }

    public async Task<TunnelCoreResult> WaitUntilReadyAsync(CancellationToken cancellationToken)
    {
        var process = Process ?? throw new InvalidOperationException("sing-box process is not started.");
        // The one-second grace delay lets a process that rejects its config at startup exit before
        // the interface wait begins; cancellation here throws rather than returning a failed
        // result.
        await Task.Delay(TimeSpan.FromSeconds(1), cancellationToken);
        if (process.HasExited)
        {
            State = TunnelCoreState.Failed;
            return TunnelCoreResult.Fail("sing-box завершился сразу после запуска TUN.", "tun_start", "sing_box_exited_early");
        }

        // Waits up to 12 seconds for the interface.
        var ready = await _tunManager.WaitForInterfaceAsync(true, TimeSpan.FromSeconds(12), cancellationToken);
        if (!ready)
        {
            State = TunnelCoreState.Failed;
            return TunnelCoreResult.Fail("sing-box не создал TUN-интерфейс.", "tun_start", "sing_box_tun_not_ready");
        }

        // Checked again because the process can die during the wait even though the interface
        // appeared.
        if (process.HasExited)
        {
            State = TunnelCoreState.Failed;
            return TunnelCoreResult.Fail("sing-box остановился во время проверки TUN.", "tun_start", "sing_box_exited_after_start");
        }

        State = TunnelCoreState.Running;
        return TunnelCoreResult.Success("sing-box TUN ready.");
    }

    public async Task<TunnelCoreHealth> CheckHealthAsync(CancellationToken cancellationToken)
    {
        // Health checks never change State; the last argument is true on both unhealthy paths and
        // false only when healthy.
        if (Process is null || Process.HasExited)
        {
            return new TunnelCoreHealth(false, "sing-box TUN process не запущен.", true);
        }

        if (!await _tunManager.InterfaceExistsAsync(cancellationToken))
        {
            return new TunnelCoreHealth(false, "BelsaNo TUN исчез при работающем sing-box.", true);
        }

        return new TunnelCoreHealth(true, "sing-box process и BelsaNo TUN активны.", false);
    }

    public async Task<string?> StopAsync(CancellationToken cancellationToken)
    {
        State = TunnelCoreState.Stopping;
        // Process is cleared before any kill attempt, so later health checks see no process and a
        // repeated StopAsync just ends in Stopped.
        var process = Process;
        Process = null;
        if (process is null)
        {
            State = TunnelCoreState.Stopped;
            return null;
        }

        try
        {
            if (!process.HasExited)
            {
                process.Kill(entireProcessTree: true);
                // The linked source ends the wait after 8 seconds or when the caller cancels,
                // whichever comes first; either case raises OperationCanceledException, which the
                // catch below turns into Failed and a message.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeout.CancelAfter(TimeSpan.FromSeconds(8));
                await process.WaitForExitAsync(timeout.Token);
            }

            State = TunnelCoreState.Stopped;
            return null;
        }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or OperationCanceledException)
        {
            State = TunnelCoreState.Failed;
            return $"Не удалось остановить sing-box TUN: {ex.GetType().Name}.";
        }
        finally
        {
            process.Dispose();
        }
    }

    public async ValueTask DisposeAsync()
    {
        // The returned error text is discarded, so disposal does not report a failed stop.
        _ = await StopAsync(CancellationToken.None);
    }

    private static string Shorten(string value)
    {
        value = AppDiagnosticLogger.Sanitize(value.ReplaceLineEndings(" ").Trim());
        // Example: 300 characters of output become the first 240 plus three dots, 243 in all; line
        // breaks are turned into spaces before the cut.
        return value.Length <= 240 ? value : value[..240] + "...";
    }
}

/*
 * Restarts the application with administrator rights through the Windows shell "runas" verb and
 * reports the outcome as an ElevationResult. The first flag is set only on a successful start and
 * the second only when the prompt is cancelled. The executable is resolved first, and a null path
 * returns a failure without starting anything.
 */
using System.Diagnostics;
using System.IO;

namespace QuadeRix;

public static class ElevationManager
{
    public static ElevationResult RestartElevated(string arguments)
    {
        var executable = ResolveExecutablePath();
        if (executable is null)
        {
            return new ElevationResult(
                false,
                false,
                "Не удалось найти QuadeRix.exe для elevated запуска.");
        }

        try
        {
            // UseShellExecute must be true for the runas verb to raise the elevation prompt; the
            // current process keeps running, so the caller decides whether to exit.
            Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                Arguments = arguments,
                WorkingDirectory = AppContext.BaseDirectory,
                UseShellExecute = true,
                Verb = "runas"
            });

            return new ElevationResult(
                true,
                false,
                "Запущена версия Evlanor VPN с правами администратора.");
        }
        catch (System.ComponentModel.Win32Exception exception) when (exception.NativeErrorCode == 1223)
        {
            // Native error code 1223 is reported as a cancel, separate from other failures.
            return new ElevationResult(false, true, "Запрос прав администратора отменён.");
        }
        catch (Exception exception)
        {
            return new ElevationResult(
                false,
                false,
                $"Не удалось запросить права администратора: {exception.Message}");
        }
    }

    public static string? ResolveExecutablePath()
    {
        var current = Environment.ProcessPath;
        // When hosted by dotnet.exe, ProcessPath is the host rather than the app, so relaunching
        // it would not start this program; the launcher next to the base directory is tried
        // instead.
        if (!string.IsNullOrWhiteSpace(current)
            && Path.GetExtension(current).Equals(".exe", StringComparison.OrdinalIgnoreCase)
            && !Path.GetFileName(current).Equals("dotnet.exe", StringComparison.OrdinalIgnoreCase))
        {
            return current;
        }

        var launcher = Path.Combine(AppContext.BaseDirectory, "BelsaNo.exe");
        return File.Exists(launcher) ? launcher : null;
    }
}

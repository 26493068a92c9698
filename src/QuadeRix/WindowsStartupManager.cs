/*
 * Manages a per-user Windows autostart value under the HKCU Run key. Apply writes the quoted full
 * executable path plus "--autostart", and IsEnabled checks that the stored data equals that
 * command. Disabling deletes only entries IsOwnedCommand accepts, so a same-named value of another
 * program is left alone.
 */
using System;
using System.IO;
using System.Linq;
using System.Security;
using Microsoft.Win32;

namespace QuadeRix;

public sealed class WindowsStartupManager
{
    private const string RegistryPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly string _valueName;

    /// <summary>
    /// Accepts only letters, digits, '-', '.' and '_', at most 120 characters; anything else throws
    /// ArgumentException.
    /// </summary>
    public WindowsStartupManager(string valueName = "BelsaNo.WindowsClient")
    {
        if (string.IsNullOrWhiteSpace(valueName)
            || valueName.Length > 120
            || valueName.Any(static character => !char.IsLetterOrDigit(character) && character is not '-' and not '.' and not '_'))
        {
            throw new ArgumentException("Invalid Windows startup value name.", nameof(valueName));
        }
        _valueName = valueName;
    }

    /// <summary>
    /// The second result flag is true where an entry is written or left in place; on a caught
    /// exception it echoes the requested state.
    /// </summary>
    public StartupRegistrationResult Apply(bool enabled, string? executablePath = null)
    {
        executablePath ??= ElevationManager.ResolveExecutablePath();
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return new StartupRegistrationResult(false, false, "Не удалось определить путь к Evlanor VPN.");
        }

        var command = BuildCommand(executablePath);
        try
        {
            // CreateSubKey opens the key, or creates it if missing, even when disabling.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true);
            if (enabled)
            {
                key.SetValue(_valueName, command, RegistryValueKind.String);
                return new StartupRegistrationResult(true, true, "Запуск с Windows включён.");
            }

            var existing = key.GetValue(_valueName)?.ToString();
            if (string.IsNullOrWhiteSpace(existing))
            {
                return new StartupRegistrationResult(true, false, "Запуск с Windows выключен.");
            }
            if (!IsOwnedCommand(existing))
            {
                return new StartupRegistrationResult(false, true, "Запись автозапуска с таким именем принадлежит другой программе и не изменена.");
            }

            key.DeleteValue(_valueName, throwOnMissingValue: false);
            return new StartupRegistrationResult(true, false, "Запуск с Windows выключен.");
        }
        catch (Exception exception) when (
            exception is UnauthorizedAccessException
            or SecurityException
            or IOException)
        {
            // Only these three exception types become a failed result; any other propagates.
            return new StartupRegistrationResult(false, enabled, "Не удалось изменить автозапуск: " + exception.GetType().Name + ".");
        }
    }

    public bool IsEnabled(string? executablePath = null)
    {
        executablePath ??= ElevationManager.ResolveExecutablePath();
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return false;
        }

        using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: false);
        // Compares the whole command case-insensitively, so an owned entry for another path reads
        // as disabled even though Apply(false) would delete it.
        return string.Equals(key?.GetValue(_valueName)?.ToString(), BuildCommand(executablePath), StringComparison.OrdinalIgnoreCase);
    }

    public static string BuildCommand(string executablePath)
    {
        // GetFullPath resolves a relative path against the current directory before it is quoted.
        return "\"" + Path.GetFullPath(executablePath) + "\" --autostart";
    }

    /// <summary>
    /// Ownership is judged loosely, by the trailing "--autostart" and "BelsaNo.exe" appearing
    /// anywhere in the command, so entries written from an older install path still count as owned.
    /// </summary>
    public static bool IsOwnedCommand(string command)
    {
        var value = command.Trim();
        return value.EndsWith(" --autostart", StringComparison.OrdinalIgnoreCase)
            && value.Contains("BelsaNo.exe", StringComparison.OrdinalIgnoreCase);
    }
}

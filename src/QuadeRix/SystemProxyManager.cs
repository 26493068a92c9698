/*
 * Points the current user's WinINet proxy settings in the registry at local HTTP and SOCKS ports
 * and later puts them back. Enable captures the previous ProxyEnable, ProxyServer and
 * ProxyOverride values once, saves them to a JSON recovery file and then writes the local proxy.
 * Restore writes the captured values back from memory or, after a restart, from that file, and
 * then deletes the file. The recover and disable methods act only when the current ProxyServer
 * names one of the given ports on 127.0.0.1. Each registry change is followed by a WinINet
 * notification so that running programs pick it up.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;

namespace QuadeRix;

public sealed class SystemProxyManager
{
    public const string RecoveryPathEnvironmentVariable = "BELSANO_PROXY_RECOVERY_PATH";
    private const string InternetSettingsPath = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    /// <summary>
    /// WinINet option codes for InternetSetOption: settings changed and refresh.
    /// </summary>
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;
    private readonly string _recoveryPath;
    /// <summary>
    /// Non-null from the first Enable until Restore, so repeated Enable calls keep the original
    /// values instead of capturing the local proxy.
    /// </summary>
    private ProxySnapshot? _snapshot;

    public SystemProxyManager(string? recoveryPath = null)
    {
        _recoveryPath = recoveryPath ?? ResolveRecoveryPath();
    }

    public ProxyRecoveryResult RecoverIfBelsaNoProxy(int httpPort, int socksPort)
    {
        using var key = Registry.CurrentUser.OpenSubKey(InternetSettingsPath, writable: true);
        if (key is null)
        {
            return new ProxyRecoveryResult(false, false, "Не удалось открыть настройки proxy Windows.");
        }

        var currentServer = key.GetValue("ProxyServer")?.ToString();
        // When the proxy is not ours, any recovery file is stale and is removed without touching
        // the registry.
        if (!IsBelsaNoProxyServer(currentServer, httpPort, socksPort))
        {
            DeleteRecoveryState();
            return new ProxyRecoveryResult(false, false, "Прокси Evlanor VPN не активен; настройки не изменялись.");
        }

        var snapshot = ReadRecoveryState();
        if (snapshot is not null)
        {
            // With a saved snapshot all three values come back; without one the proxy is only
            // switched off, and ProxyServer is left as it is.
            RestoreSnapshot(key, snapshot);
            DeleteRecoveryState();
            NotifyWindows();
            return new ProxyRecoveryResult(true, true, "Предыдущие настройки proxy восстановлены после аварийного завершения.");
        }

        key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        NotifyWindows();
        return new ProxyRecoveryResult(true, false, "Прокси Evlanor VPN отключён; сохранённое предыдущее состояние не найдено.");
    }

    public bool DisableIfBelsaNoProxy(int httpPort, int socksPort)
    {
        using var key = Registry.CurrentUser.OpenSubKey(InternetSettingsPath, writable: true);
        if (key is null)
        {
            return false;
        }

        var currentServer = key.GetValue("ProxyServer")?.ToString();
        if (!IsBelsaNoProxyServer(currentServer, httpPort, socksPort))
        {
            return false;
        }

        key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        NotifyWindows();
        return true;
    }

    public static bool IsBelsaNoProxyServer(string? value, int httpPort, int socksPort)
    {
        // Each entry ("host:port" or "scheme=host:port") is compared whole, so a port that only
        // starts with this app's port digits is not taken for ours.
        return !string.IsNullOrWhiteSpace(value)
            && value.Split(';').Select(entry => entry[(entry.IndexOf('=') + 1)..].Trim()).Any(server =>
                server.Equals($"127.0.0.1:{httpPort}", StringComparison.OrdinalIgnoreCase)
                || server.Equals($"127.0.0.1:{socksPort}", StringComparison.OrdinalIgnoreCase));
    }

    private static string ResolveRecoveryPath()
    {
        var overridePath = Environment.GetEnvironmentVariable(RecoveryPathEnvironmentVariable);
        // The environment variable overrides the default per-user local app data path, and a
        // relative value is resolved against the current directory.
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return Path.GetFullPath(overridePath);
        }

        var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return Path.Combine(root, "BelsaNo", "network-state.json");
    }

    public static string BuildProxyServer(int httpPort, int socksPort)
    {
        return $"http=127.0.0.1:{httpPort};https=127.0.0.1:{httpPort};socks=127.0.0.1:{socksPort}";
    }

    public void Enable(int httpPort, int socksPort)
    {
        // The snapshot reaches disk before the registry is changed, so a crash after the change
        // still leaves a file to recover from.
        if (_snapshot is null)
        {
            _snapshot = ReadSnapshot();
            WriteRecoveryState(_snapshot);
        }
        using var key = Registry.CurrentUser.OpenSubKey(InternetSettingsPath, writable: true)
            ?? throw new InvalidOperationException("Не удалось открыть настройки proxy Windows.");
        key.SetValue("ProxyServer", BuildProxyServer(httpPort, socksPort), RegistryValueKind.String);
        // In WinINet, <local> bypasses the proxy for host names without a dot.
        key.SetValue("ProxyOverride", "<local>", RegistryValueKind.String);
        key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        NotifyWindows();
    }

    public void Restore()
    {
        // After a restart the in-memory snapshot is gone, so the recovery file is the fallback;
        // with neither, Restore does nothing.
        _snapshot ??= ReadRecoveryState();
        if (_snapshot is null)
        {
            return;
        }

        using var key = Registry.CurrentUser.OpenSubKey(InternetSettingsPath, writable: true)
            ?? throw new InvalidOperationException("Не удалось открыть настройки proxy Windows.");
        RestoreSnapshot(key, _snapshot);
        _snapshot = null;
        DeleteRecoveryState();
        NotifyWindows();
    }

    private static ProxySnapshot ReadSnapshot()
    {
        // A missing key or value reads as null, which RestoreValue later turns into deleting that
        // value rather than writing one.
        using var key = Registry.CurrentUser.OpenSubKey(InternetSettingsPath, writable: false);
        return new ProxySnapshot(
            ToNullableInt(key?.GetValue("ProxyEnable")),
            key?.GetValue("ProxyServer")?.ToString(),
            key?.GetValue("ProxyOverride")?.ToString());
    }

    private void WriteRecoveryState(ProxySnapshot snapshot)
    {
        var directory = Path.GetDirectoryName(_recoveryPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }
        // Writing to a .tmp file and then moving it over the target keeps a crash mid-write from
        // leaving a half-written recovery file in its place.
        var temporaryPath = _recoveryPath + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(snapshot));
        File.Move(temporaryPath, _recoveryPath, overwrite: true);
    }

    private ProxySnapshot? ReadRecoveryState()
    {
        try
        {
            // Any read or parse error counts as no saved state.
            return File.Exists(_recoveryPath)
                ? JsonSerializer.Deserialize<ProxySnapshot>(File.ReadAllText(_recoveryPath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private void DeleteRecoveryState()
    {
        try
        {
            // File.Delete ignores a missing file; the .tmp copy is also removed in case a write
            // stopped before its move.
            File.Delete(_recoveryPath);
            File.Delete(_recoveryPath + ".tmp");
        }
        catch (DirectoryNotFoundException)
        {
            // On a first start the data folder does not exist yet, so there is nothing to delete.
        }
    }

    private static void RestoreSnapshot(RegistryKey key, ProxySnapshot snapshot)
    {
        RestoreValue(key, "ProxyEnable", snapshot.ProxyEnable);
        RestoreValue(key, "ProxyServer", snapshot.ProxyServer);
        RestoreValue(key, "ProxyOverride", snapshot.ProxyOverride);
    }

    private static int? ToNullableInt(object? value)
    {
        // Registry DWORDs come back as int, and Convert.ToInt32 also accepts other numeric values.
        return value is null ? null : Convert.ToInt32(value);
    }

    private static void RestoreValue(RegistryKey key, string name, object? value)
    {
        if (value is null)
        {
            key.DeleteValue(name, throwOnMissingValue: false);
            return;
        }

        // SetValue without a kind infers it from the type: an int is written as a DWORD and a
        // string as a plain string value.
        key.SetValue(name, value);
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(nint hInternet, int dwOption, nint lpBuffer, int dwBufferLength);

    private static void NotifyWindows()
    {
        // Both calls pass a zero handle and buffer; the settings-changed notice comes first, then
        // the refresh, and their results are ignored.
        InternetSetOption(0, InternetOptionSettingsChanged, 0, 0);
        InternetSetOption(0, InternetOptionRefresh, 0, 0);
    }

    private sealed record ProxySnapshot(int? ProxyEnable, string? ProxyServer, string? ProxyOverride);
}

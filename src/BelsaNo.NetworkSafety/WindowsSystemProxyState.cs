/*
 * Reads the per-user Windows Internet Settings proxy from the registry and, only while this
 * session still owns it, rolls it back, either for the current user or for a given SID under
 * HKEY_USERS. Both mutating methods open the key writable, capture its current values and check
 * ownership against the expected server before writing; on a mismatch they leave the user's
 * settings as they are. After any change, NotifyWindows tells WinINet that settings changed and
 * asks it to refresh.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace BelsaNo.NetworkSafety;

public sealed class WindowsSystemProxyState
{
    private const string InternetSettingsPath =
        @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;

    private readonly string? _userSid;

    /// <summary>
    /// A blank SID selects the current user's hive; otherwise the SID string is parsed and
    /// normalized, and an invalid one throws.
    /// </summary>
    public WindowsSystemProxyState(string? userSid = null)
    {
        if (!string.IsNullOrWhiteSpace(userSid))
            _userSid = new SecurityIdentifier(userSid).Value;
    }

    /// <summary>
    /// Returns ProxySnapshot.Empty when the settings key does not exist.
    /// </summary>
    public ProxySnapshot Capture()
    {
        using var key = OpenInternetSettings(false);
        return key is null ? ProxySnapshot.Empty : Capture(key);
    }

    public ProxyRestoreResult RestoreIfOwned(
        ProxySnapshot baseline,
        bool proxyMutationPlanned,
        string expectedServer)
    {
        // Three guards return without writing: no proxy change was planned, the key is missing, or
        // the current proxy no longer matches the expected server.
        if (!proxyMutationPlanned)
            return new ProxyRestoreResult(
                false,
                false,
                "System proxy was not owned by this session.");
        using var key = OpenInternetSettings(true);
        if (key is null)
            return new ProxyRestoreResult(
                false,
                false,
                "Windows proxy registry is unavailable.");
        var current = Capture(key);
        if (!ProxyOwnership.IsOwnedByBelsaNo(current, expectedServer))
            return new ProxyRestoreResult(
                false,
                false,
                "Current proxy differs from the Evlanor VPN ownership marker; it was preserved.");
        // Only ProxyEnable, ProxyServer and ProxyOverride go back to their baseline state, which
        // includes deleting values that did not exist before.
        RestoreValue(
            key,
            "ProxyEnable",
            baseline.ProxyEnableExists,
            baseline.ProxyEnable,
            RegistryValueKind.DWord);
        RestoreValue(
            key,
            "ProxyServer",
            baseline.ProxyServerExists,
            baseline.ProxyServer,
            RegistryValueKind.String);
        RestoreValue(
            key,
            "ProxyOverride",
            baseline.ProxyOverrideExists,
            baseline.ProxyOverride,
            RegistryValueKind.String);
        NotifyWindows();
        return new ProxyRestoreResult(
            true,
            true,
            "Previous Windows proxy settings restored.");
    }

    public ProxyRestoreResult DisableIfOwned(string expectedServer)
    {
        using var key = OpenInternetSettings(true);
        if (key is null)
            return new ProxyRestoreResult(
                false,
                false,
                "Windows proxy registry is unavailable.");
        var current = Capture(key);
        if (!ProxyOwnership.IsOwnedByBelsaNo(current, expectedServer))
            return new ProxyRestoreResult(
                false,
                false,
                "Current proxy is not owned by Evlanor VPN; it was preserved.");
        // Unlike RestoreIfOwned, this clears only ProxyEnable; the server and override strings
        // stay in place.
        key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        NotifyWindows();
        return new ProxyRestoreResult(
            true,
            true,
            "Evlanor VPN Windows proxy was disabled.");
    }

    private RegistryKey? OpenInternetSettings(bool writable)
    {
        if (_userSid is null)
            return Registry.CurrentUser.OpenSubKey(InternetSettingsPath, writable);
        using var users = RegistryKey.OpenBaseKey(
            RegistryHive.Users,
            RegistryView.Default);
        return users.OpenSubKey($@"{_userSid}\{InternetSettingsPath}", writable);
    }

    private static ProxySnapshot Capture(RegistryKey key)
    {
        // Existence flags come from a case-insensitive set of value names, which tells a value
        // that is absent apart from one that is present.
        var names = key.GetValueNames().ToHashSet(StringComparer.OrdinalIgnoreCase);
        return new ProxySnapshot(
            names.Contains("ProxyEnable"),
            ToNullableInt(key.GetValue("ProxyEnable")),
            names.Contains("ProxyServer"),
            key.GetValue("ProxyServer")?.ToString(),
            names.Contains("ProxyOverride"),
            key.GetValue("ProxyOverride")?.ToString(),
            names.Contains("AutoConfigURL"),
            key.GetValue("AutoConfigURL")?.ToString());
    }

    private static int? ToNullableInt(object? value) =>
        value is null ? null : Convert.ToInt32(value);

    private static void RestoreValue(
        RegistryKey key,
        string name,
        bool existed,
        object? value,
        RegistryValueKind kind)
    {
        // A missing baseline value or a null baseline value both delete the current one, and
        // passing false keeps an already absent value from throwing. For example, if ProxyServer
        // did not exist before, the server written since then is removed.
        if (!existed)
        {
            key.DeleteValue(name, false);
            return;
        }

        if (value is null)
        {
            key.DeleteValue(name, false);
            return;
        }

        key.SetValue(name, value, kind);
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(
        IntPtr hInternet,
        int option,
        IntPtr buffer,
        int bufferLength);

    /// <summary>
    /// Sends the settings-changed option and then the refresh option, with no handle and no buffer.
    /// </summary>
    private static void NotifyWindows()
    {
        InternetSetOption(
            IntPtr.Zero,
            InternetOptionSettingsChanged,
            IntPtr.Zero,
            0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }
}

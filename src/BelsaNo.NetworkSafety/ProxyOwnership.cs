/*
 * Treats the proxy as ours only when it is enabled (ProxyEnable is 1) and its server equals the
 * nonblank expected server, ignoring case.
 */
namespace BelsaNo.NetworkSafety;

public static class ProxyOwnership
{
    public static bool IsOwnedByBelsaNo(ProxySnapshot current, string expectedServer) =>
        current.ProxyEnable == 1 &&
        !string.IsNullOrWhiteSpace(expectedServer) &&
        string.Equals(current.ProxyServer, expectedServer, StringComparison.OrdinalIgnoreCase);
}

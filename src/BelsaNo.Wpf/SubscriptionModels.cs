using System.Globalization;
using System.Text.Json.Nodes;

namespace BelsaNo;

public enum ConnectionMode
{
    SystemProxy,
    Tun
}

/// <summary>A proxy outbound of the subscription's sing-box configuration, named by its tag.</summary>
public sealed record ProxyNode(string Name, JsonObject Outbound);

/// <summary>
/// The subscription server's traffic figures from its subscription-userinfo header
/// ("upload=…; download=…; total=…; expire=…"). A total of 0 is unlimited, an expiry of 0 is none.
/// </summary>
public sealed record SubscriptionUsage(long? UploadBytes, long? DownloadBytes, long? TotalBytes, long? ExpireUnixSeconds, DateTimeOffset FetchedAt)
{
    public long? UsedBytes => UploadBytes is null && DownloadBytes is null ? null : (UploadBytes ?? 0) + (DownloadBytes ?? 0);

    public long? RemainingBytes => TotalBytes > 0 && UsedBytes is { } used ? Math.Max(0, TotalBytes.Value - used) : null;

    public double? UsedPercentage => TotalBytes > 0 && UsedBytes is { } used ? Math.Min(100, used * 100.0 / TotalBytes.Value) : null;

    public DateTimeOffset? ExpiresAt => ExpireUnixSeconds > 0 ? DateTimeOffset.FromUnixTimeSeconds(ExpireUnixSeconds.Value) : null;

    /// <summary>Null when the header is missing or names none of the four figures.</summary>
    public static SubscriptionUsage? Parse(string? header, DateTimeOffset fetchedAt)
    {
        var values = (header ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(part => part.Split('=', 2, StringSplitOptions.TrimEntries))
            .Where(pair => pair.Length == 2 && long.TryParse(pair[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
            .GroupBy(pair => pair[0].ToLowerInvariant())
            .ToDictionary(group => group.Key, group => long.Parse(group.Last()[1], CultureInfo.InvariantCulture));
        long? Value(string key) => values.TryGetValue(key, out var value) ? value : null;
        return values.Keys.Any(key => key is "upload" or "download" or "total" or "expire")
            ? new SubscriptionUsage(Value("upload"), Value("download"), Value("total"), Value("expire"), fetchedAt)
            : null;
    }

    public static string FormatBytes(long bytes)
    {
        string[] units = ["B", "KB", "MB", "GB", "TB", "PB"];
        double value = bytes;
        var unit = 0;
        for (; value >= 1024 && unit < units.Length - 1; unit++) value /= 1024;
        return value.ToString(unit == 0 ? "0" : "0.##", CultureInfo.InvariantCulture) + " " + units[unit];
    }
}

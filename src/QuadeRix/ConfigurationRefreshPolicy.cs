/*
 * Refresh rules: refresh when control is configured or the input is an absolute http(s) URL; after
 * failures, wait 1, 5, then 15 minutes.
 */
namespace QuadeRix;

public static class ConfigurationRefreshPolicy
{
    public static TimeSpan NormalInterval { get; } = TimeSpan.FromMinutes(15);

    public static bool ShouldRefresh(string input, bool controlConfigured)
        => controlConfigured ||
           (Uri.TryCreate(input, UriKind.Absolute, out var uri) &&
            (uri.Scheme == "http" || uri.Scheme == "https"));

    /// <summary>
    /// Zero or negative counts also give one minute.
    /// </summary>
    public static TimeSpan DelayAfterFailure(int consecutiveFailures)
        => consecutiveFailures switch
        {
            <= 1 => TimeSpan.FromMinutes(1),
            2 => TimeSpan.FromMinutes(5),
            _ => TimeSpan.FromMinutes(15)
        };
}

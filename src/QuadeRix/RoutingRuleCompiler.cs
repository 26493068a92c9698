/*
 * Turns routing rule values, where each string may hold several entries separated by commas or
 * semicolons, into cleaned and deduplicated lists. Each public method splits its input through
 * SplitValues, then filters entries, and invalid entries are dropped silently rather than raising
 * errors. Ports go through ParsePorts and come out in two formats: exact ports and colon-joined
 * ranges as separate lists, or a single comma-joined expression with hyphenated ranges. No state
 * is shared between calls.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace QuadeRix;

public static partial class RoutingRuleCompiler
{
    public static IReadOnlyList<int> ExactPorts(IEnumerable<string> values) =>
        ParsePorts(values).Where(port => port.Start == port.End).Select(port => port.Start).Distinct().ToArray();

    public static IReadOnlyList<string> SingBoxPortRanges(IEnumerable<string> values) =>
        ParsePorts(values)
            .Where(port => port.Start != port.End)
            .Select(port => $"{port.Start}:{port.End}")
            .Distinct(StringComparer.Ordinal)
            .ToArray();

    public static string? XrayPortExpression(IEnumerable<string> values)
    {
        var items = ParsePorts(values)
            .Select(port => port.Start == port.End ? port.Start.ToString() : $"{port.Start}-{port.End}")
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        // Returns null instead of an empty string when no port survives parsing; for example, "80;
        // 443:445" gives "80,443-445".
        return items.Length == 0 ? null : string.Join(',', items);
    }

    public static IReadOnlyList<string> Networks(IEnumerable<string> values, bool allowIcmp)
    {
        // "icmp" passes only when the caller allows it, and any other token such as "sctp" is
        // dropped.
        var allowed = allowIcmp ? new[] { "tcp", "udp", "icmp" } : new[] { "tcp", "udp" };
        return CleanTokens(values).Where(value => allowed.Contains(value, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).ToArray();
    }

    public static IReadOnlyList<string> Protocols(IEnumerable<string> values) =>
        CleanTokens(values).Where(value => SafeProtocolToken().IsMatch(value)).Distinct(StringComparer.Ordinal).ToArray();

    public static IReadOnlyList<string> ProcessNames(IEnumerable<string> values, bool stripExeSuffix) =>
        values.SelectMany(SplitValues)
            .Select(value => Path.GetFileName(value.Trim()))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => stripExeSuffix && value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? value[..^4] : value)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    public static IReadOnlyList<string> ProcessPaths(IEnumerable<string> values, bool useForwardSlashes) =>
        values.SelectMany(SplitValues)
            .Select(NormalizePath)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => useForwardSlashes ? value!.Replace('\\', '/') : value!)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    private static IReadOnlyList<PortRange> ParsePorts(IEnumerable<string> values)
    {
        var ranges = new List<PortRange>();
        foreach (var value in values.SelectMany(SplitValues))
        {
            // The colon is rewritten to a hyphen so that "1000:2000" and "1000-2000" parse the
            // same way; because the split makes at most two parts, "1-2-3" leaves "2-3" as the
            // end, which fails to parse and is skipped.
            var normalized = value.Trim().Replace(':', '-');
            var parts = normalized.Split('-', 2, StringSplitOptions.TrimEntries);
            if (!int.TryParse(parts[0], out var start) || start is < 1 or > 65535)
            {
                continue;
            }
            var end = start;
            // A lone number keeps end equal to start, while a reversed range such as "90-80" or an
            // end above 65535 drops the entry.
            if (parts.Length == 2 && (!int.TryParse(parts[1], out end) || end < start || end > 65535))
            {
                continue;
            }
            ranges.Add(new PortRange(start, end));
        }
        return ranges;
    }

    private static IEnumerable<string> CleanTokens(IEnumerable<string> values) =>
        values.SelectMany(SplitValues).Select(value => value.Trim().ToLowerInvariant()).Where(value => value.Length > 0);

    /// <summary>
    /// A null string is treated as empty, and blank entries are removed.
    /// </summary>
    private static IEnumerable<string> SplitValues(string value) =>
        (value ?? "").Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private static string? NormalizePath(string value)
    {
        try
        {
            var normalized = value.Trim();
            return string.IsNullOrWhiteSpace(normalized) ? null : Path.GetFullPath(normalized);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    private sealed record PortRange(int Start, int End);

    /// <summary>
    /// Tokens arrive already lowercased from CleanTokens, and the pattern allows 1 to 32 characters
    /// starting with a letter or digit.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9_-]{0,31}$", RegexOptions.CultureInvariant)]
    private static partial Regex SafeProtocolToken();
}

/*
 * Turns a connection plan (profiles, per-profile attempt count and routing options) into a
 * lowercase hex SHA-256 digest, so equal plans give equal strings. An anonymous object picks the
 * fields that take part, string lists are sorted first, and the object is serialized to JSON and
 * hashed over its UTF-8 bytes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuadeRix;

public static class ConnectionPlanFingerprint
{
    public static string Compute(IReadOnlyList<VpnProfile> profiles, RoutingOptions routing, int attemptsPerProfile)
    {
        // Profile order and rule order are kept, so reordering them changes the digest; only the
        // string lists inside them are sorted. Fields not named here do not affect the result.
        var payload = new
        {
            attemptsPerProfile,
            profiles = profiles.Select(profile => new
            {
                profile.NodeId,
                profile.ProfileId,
                profile.ClientId,
                profile.Host,
                profile.Port,
                profile.Transport,
                profile.Security,
                profile.Fingerprint,
                profile.Sni,
                profile.PublicKey,
                profile.ShortId,
                profile.SpiderX,
                profile.XhttpMode,
                profile.XhttpPath
            }),
            routing = new
            {
                routing.RuDomainsDirect,
                routing.RuIpRangesDirect,
                routing.DefaultRoute,
                routing.SelectedRoute,
                routing.UnmatchedRoute,
                SelectedDomains = Sorted(routing.SelectedDomains),
                SelectedCidrs = Sorted(routing.SelectedCidrs),
                RuDirectCidrs = Sorted(routing.RuDirectCidrs),
                DirectDomains = Sorted(routing.DirectDomains),
                DirectCidrs = Sorted(routing.DirectCidrs),
                VpnDomains = Sorted(routing.VpnDomains),
                VpnCidrs = Sorted(routing.VpnCidrs),
                BlockedDomains = Sorted(routing.BlockedDomains),
                BlockedCidrs = Sorted(routing.BlockedCidrs),
                Rules = routing.Rules.Select(rule => new
                {
                    Outbound = RoutingTarget.Normalize(rule.Outbound),
                    Domains = Sorted(rule.Domains),
                    Cidrs = Sorted(rule.Cidrs),
                    Ports = Sorted(rule.Ports),
                    Networks = Sorted(rule.Networks),
                    Protocols = Sorted(rule.Protocols),
                    ProcessNames = Sorted(rule.ProcessNames),
                    ProcessPaths = Sorted(rule.ProcessPaths)
                })
            }
        };
        // The JSON property order follows the declaration order of these anonymous types, so
        // moving a property changes every digest.
        var json = JsonSerializer.Serialize(payload);
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
    }

    /// <summary>
    /// OrderBy is stable and ignores case: ["b","A"] becomes ["A","b"]. Entries keep their original
    /// text, so lists differing only in case still hash differently.
    /// </summary>
    private static IReadOnlyList<string> Sorted(IReadOnlyList<string> values)
        => values.OrderBy(value => value, StringComparer.OrdinalIgnoreCase).ToList();
}

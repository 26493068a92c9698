/*
 * Expands a list of VPN profiles into variants with different TLS fingerprints, and for xhttp
 * transports also different xhttp modes, when expansion is enabled. Each source profile is added
 * first and its variants follow it, so the original order is kept. A shared key built from the
 * connection fields drops duplicates, including a variant identical to its original. When
 * disabled, the input list is returned unchanged.
 */
using System.Collections.Generic;

namespace QuadeRix;

public static class DpiProfileExpander
{
    private static readonly string[] PreferredFingerprints =
    [
        "firefox",
        "safari",
        "randomizednoalpn",
        "random"
    ];

    private static readonly string[] PreferredXhttpModes =
    [
        "stream-one",
        "auto",
        "packet-up",
        "stream-up"
    ];

    /// <summary>
    /// For an xhttp profile, 4 modes times 4 fingerprints give up to 16 variants plus the original
    /// (17 entries); any other transport gives up to 5.
    /// </summary>
    public static IReadOnlyList<VpnProfile> Expand(IReadOnlyList<VpnProfile> source, bool enabled)
    {
        if (!enabled)
        {
            return source;
        }

        var result = new List<VpnProfile>();
        // Keys compare case-insensitively, so fields differing only in letter case count as the
        // same profile.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var profile in source)
        {
            Add(profile);

            if (profile.Transport.Equals("xhttp", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var mode in PreferredXhttpModes)
                {
                    foreach (var fingerprint in PreferredFingerprints)
                    {
                        Add(profile with
                        {
                            Fingerprint = fingerprint,
                            XhttpMode = mode,
                            Name = $"{profile.Name} / {mode} / {fingerprint}"
                        });
                    }
                }
            }
            else
            {
                foreach (var fingerprint in PreferredFingerprints)
                {
                    Add(profile with
                    {
                        Fingerprint = fingerprint,
                        Name = $"{profile.Name} / {fingerprint}"
                    });
                }
            }
        }

        return result;

        void Add(VpnProfile profile)
        {
            // Name is left out of the key, so a renamed variant whose other fields match an
            // earlier entry is dropped; a null Flow joins as empty.
            var key = string.Join(
                "|",
                profile.ClientId,
                profile.Host,
                profile.Port,
                profile.Transport,
                profile.Security,
                profile.Sni,
                profile.PublicKey,
                profile.ShortId,
                profile.XhttpMode,
                profile.XhttpPath,
                profile.Fingerprint,
                profile.Flow ?? "");

            if (seen.Add(key))
            {
                result.Add(profile);
            }
        }
    }
}

using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace QuadeRix;

public static class SingBoxConfigBuilder
{
    /// <summary>
    /// Private, loopback, link-local, shared-address, multicast and reserved IPv4 and IPv6 blocks
    /// that are kept out of the tunnel, so local and LAN traffic never enters the TUN.
    /// </summary>
    private static readonly string[] PrivateRouteExclusions =
    [
        "0.0.0.0/8",
        "10.0.0.0/8",
        "100.64.0.0/10",
        "127.0.0.0/8",
        "169.254.0.0/16",
        "172.16.0.0/12",
        "192.168.0.0/16",
        "224.0.0.0/4",
        "240.0.0.0/4",
        "::1/128",
        "fc00::/7",
        "fe80::/10",
        "ff00::/8"
    ];

    /// <summary>
    /// Returns indented JSON. upstreamSocksPort is the loopback port of the SOCKS5 proxy behind the
    /// "vpn" outbound. Options passed as null fall back to their Default instances.
    /// </summary>
    public static string Build(VpnProfile profile, RoutingOptions routing, int upstreamSocksPort, SingBoxTunOptions? tunOptions = null, SingBoxRuntimeLogOptions? logOptions = null)
    {
        tunOptions ??= SingBoxTunOptions.Default;
        logOptions ??= SingBoxRuntimeLogOptions.Default;
        // Works on a copy so that adding server and extra entries never changes the shared static
        // array.
        var exclusions = PrivateRouteExclusions.ToList();
        if (IPAddress.TryParse(profile.Host, out var serverAddress))
        {
            exclusions.Add(serverAddress.AddressFamily == AddressFamily.InterNetwork ? $"{serverAddress}/32" : $"{serverAddress}/128");
        }

        // Extra exclusions that fail IsCidr are dropped silently instead of reaching sing-box.
        exclusions.AddRange(tunOptions.AdditionalRouteExclusions.Where(IsCidr));

        // The exclusion list is de-duplicated case-insensitively, so a server address that already
        // appears in the extras is written once.
        var tunInbound = new Dictionary<string, object>
        {
            ["type"] = "tun",
            ["tag"] = "tun-in",
            ["interface_name"] = tunOptions.InterfaceName,
            ["address"] = new[] { tunOptions.GatewayCidr },
            ["mtu"] = tunOptions.Mtu,
            ["auto_route"] = true,
            ["strict_route"] = tunOptions.StrictRoute,
            ["route_exclude_address"] = exclusions.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            ["stack"] = tunOptions.Stack
        };

        var directOutbound = new Dictionary<string, object>
        {
            ["type"] = "direct",
            ["tag"] = "direct"
        };

        // This check and the one below are exact opposites. With "auto" in any case, the direct
        // outbound stays unbound and the route auto-detects the interface; any other value binds
        // direct traffic to that named interface.
        if (!tunOptions.OutboundInterface.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            directOutbound["bind_interface"] = tunOptions.OutboundInterface;
        }

        // "final" handles traffic that matches no rule; ToOutbound turns any value other than
        // direct or block into "vpn".
        var routeObject = new Dictionary<string, object>
        {
            ["rules"] = BuildRoutingRules(routing, tunOptions.XrayProcessNames),
            ["final"] = ToOutbound(routing.EffectiveDefaultRoute)
        };

        if (tunOptions.OutboundInterface.Equals("auto", StringComparison.OrdinalIgnoreCase))
        {
            routeObject["auto_detect_interface"] = true;
        }

        var config = new Dictionary<string, object>
        {
            ["log"] = BuildLog(logOptions),
            ["dns"] = new Dictionary<string, object>
            {
                // Encrypted resolution stays on the VPN path, avoiding both
                // plaintext DNS leaks and local filtering/poisoning.
                ["servers"] = new object[]
                {
                    new Dictionary<string, object>
                    {
                        // The resolver is reached through the "vpn" outbound. The "ipv4_only"
                        // strategy below means lookups return only IPv4 addresses.
                        ["type"] = "tls",
                        ["tag"] = "dns-vpn",
                        ["server"] = "1.1.1.1",
                        ["server_port"] = 853,
                        ["tls"] = new Dictionary<string, object>
                        {
                            ["enabled"] = true,
                            ["server_name"] = "cloudflare-dns.com"
                        },
                        ["detour"] = "vpn"
                    }
                },
                ["final"] = "dns-vpn",
                ["strategy"] = "ipv4_only"
            },
            ["inbounds"] = new object[]
            {
                tunInbound
            },
            ["outbounds"] = new object[]
            {
                new Dictionary<string, object>
                {
                    // Everything routed to "vpn" goes to the local SOCKS5 proxy on
                    // upstreamSocksPort.
                    ["type"] = "socks",
                    ["tag"] = "vpn",
                    ["server"] = "127.0.0.1",
                    ["server_port"] = upstreamSocksPort,
                    ["version"] = "5"
                },
                directOutbound,
                new Dictionary<string, object>
                {
                    ["type"] = "block",
                    ["tag"] = "block"
                }
            },
            ["route"] = routeObject
        };

        return JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// The "output" key is written only for a non-blank path; otherwise sing-box uses its default
    /// log destination.
    /// </summary>
    private static Dictionary<string, object> BuildLog(SingBoxRuntimeLogOptions options)
    {
        var log = new Dictionary<string, object>
        {
            ["level"] = options.Level,
            ["timestamp"] = true
        };

        if (!string.IsNullOrWhiteSpace(options.OutputPath))
        {
            log["output"] = options.OutputPath;
        }

        return log;
    }

    /// <summary>
    /// Order is precedence. Sniffing comes first so later domain rules can see sniffed hostnames.
    /// Then come DNS hijack and the direct route for the listed proxy processes, which keeps their
    /// traffic out of the tunnel. Block lists and user block rules come before every routing rule,
    /// so no direct or vpn rule can override a block.
    /// </summary>
    private static object[] BuildRoutingRules(RoutingOptions routing, IReadOnlyList<string> xrayProcessNames)
    {
        var rules = new List<Dictionary<string, object>>
        {
            new() { ["action"] = "sniff" },
            new() { ["protocol"] = "dns", ["action"] = "hijack-dns" }
        };

        if (xrayProcessNames.Count > 0)
        {
            rules.Add(new Dictionary<string, object>
            {
                ["process_name"] = xrayProcessNames.ToArray(),
                ["action"] = "route",
                ["outbound"] = "direct"
            });
        }

        AppendRule(rules, "block", routing.BlockedDomains, routing.BlockedCidrs);

        foreach (var rule in routing.Rules!.Where(rule => RoutingTarget.Normalize(rule.Outbound) == "block"))
        {
            AppendRule(rules, rule);
        }

        // The verification domains are forced to "vpn" ahead of user rules, so a user's direct
        // rule cannot catch them.
        if (VpnEgressVerifier.RequiresVpnEgress(routing))
        {
            AppendRule(rules, "vpn", ConnectivityTestTargets.VpnVerificationDomains, []);
        }

        foreach (var rule in routing.Rules!.Where(rule => RoutingTarget.Normalize(rule.Outbound) != "block"))
        {
            AppendRule(rules, rule);
        }

        // Unlike user rules, this outbound value is used as Normalize returns it, without
        // ToOutbound.
        AppendRule(rules, RoutingTarget.Normalize(routing.SelectedRoute), routing.SelectedDomains, routing.SelectedCidrs);
        AppendRule(rules, "vpn", routing.VpnDomains, routing.VpnCidrs);
        AppendRule(rules, "direct", routing.DirectDomains, routing.DirectCidrs);

        if (routing.RuDomainsDirect)
        {
            rules.Add(new Dictionary<string, object>
            {
                ["domain_suffix"] = new[] { ".ru", ".su", ".\u0440\u0444" },
                ["action"] = "route",
                ["outbound"] = "direct"
            });
        }

        if (routing.RuIpRangesDirect)
        {
            // The explicit direct CIDRs are added first, followed by a catch-all rule for private
            // addresses.
            AppendRule(rules, "direct", [], routing.RuDirectCidrs);
            rules.Add(new Dictionary<string, object>
            {
                ["ip_is_private"] = true,
                ["action"] = "route",
                ["outbound"] = "direct"
            });
        }

        // Cast to object so the serializer writes each dictionary's entries.
        return rules.Cast<object>().ToArray();
    }

    /// <summary>
    /// A rule is added only if at least one matcher survives filtering. Without that check, a rule
    /// carrying only action and outbound would match every connection.
    /// </summary>
    private static void AppendRule(ICollection<Dictionary<string, object>> rules, string outbound, IReadOnlyList<string> domains, IReadOnlyList<string> cidrs)
    {
        var rule = new Dictionary<string, object>();
        AddDomainMatchers(rule, domains);
        // Invalid CIDRs are dropped and duplicates removed case-insensitively, so an empty result
        // adds no "ip_cidr" key.
        var cidrItems = cidrs.Where(IsCidr).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (cidrItems.Length > 0)
        {
            rule["ip_cidr"] = cidrItems;
        }

        if (rule.Count == 0)
        {
            return;
        }

        rule["action"] = "route";
        rule["outbound"] = outbound;
        rules.Add(rule);
    }

    /// <summary>
    /// HasMatchers is checked first, but rule.Count is checked again below, because every matcher
    /// can still be filtered out, for example a rule with only "geosite:" domains or malformed
    /// CIDRs. That rule would otherwise become a catch-all.
    /// </summary>
    private static void AppendRule(ICollection<Dictionary<string, object>> rules, RoutingRule source)
    {
        if (!source.HasMatchers)
        {
            return;
        }

        var rule = new Dictionary<string, object>();
        AddDomainMatchers(rule, source.Domains);
        var cidrItems = source.Cidrs.Where(IsCidr).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (cidrItems.Length > 0)
        {
            rule["ip_cidr"] = cidrItems;
        }

        // One port list is split into exact ports and sing-box port ranges, and each is written
        // only when non-empty.
        var portItems = RoutingRuleCompiler.ExactPorts(source.Ports);
        if (portItems.Count > 0)
        {
            rule["port"] = portItems;
        }

        var portRangeItems = RoutingRuleCompiler.SingBoxPortRanges(source.Ports);
        if (portRangeItems.Count > 0)
        {
            rule["port_range"] = portRangeItems;
        }

        var networkItems = RoutingRuleCompiler.Networks(source.Networks, supportsUdp: true);
        if (networkItems.Count > 0)
        {
            rule["network"] = networkItems;
        }

        var protocolItems = RoutingRuleCompiler.Protocols(source.Protocols);
        if (protocolItems.Count > 0)
        {
            rule["protocol"] = protocolItems;
        }

        // Wildcards are turned off for process names and paths, and whatever the compiler returns
        // is used as is.
        var processNames = RoutingRuleCompiler.ProcessNames(source.ProcessNames, supportsInclusionWildcards: false);
        if (processNames.Count > 0)
        {
            rule["process_name"] = processNames;
        }

        var processPaths = RoutingRuleCompiler.ProcessPaths(source.ProcessPaths, supportsInclusionWildcards: false);
        if (processPaths.Count > 0)
        {
            rule["process_path"] = processPaths;
        }

        if (rule.Count == 0)
        {
            return;
        }

        rule["action"] = "route";
        rule["outbound"] = ToOutbound(source.Outbound);
        rules.Add(rule);
    }

    /// <summary>
    /// Each domain is classified by prefix, and prefixes other than "*." are matched
    /// case-insensitively. For example, "regexp:^a" goes to domain_regex as "^a", "keyword:foo" to
    /// domain_keyword, and "full:x.com" or a bare "x.com" to exact domain. "*.example.com" becomes
    /// suffix ".example.com". Blank and "geosite:" entries are skipped.
    /// </summary>
    private static void AddDomainMatchers(IDictionary<string, object> rule, IReadOnlyList<string> domains)
    {
        var plainDomains = new List<string>();
        var suffixes = new List<string>();
        var keywords = new List<string>();
        var regexes = new List<string>();

        foreach (var raw in domains)
        {
            var item = raw.Trim();
            if (string.IsNullOrWhiteSpace(item) || item.StartsWith("geosite:", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (item.StartsWith("regexp:", StringComparison.OrdinalIgnoreCase))
            {
                // The slice offsets equal the prefix lengths: 7 for "regexp:", 8 for "keyword:"
                // and 5 for "full:".
                regexes.Add(item[7..]);
            }
            else if (item.StartsWith("keyword:", StringComparison.OrdinalIgnoreCase))
            {
                keywords.Add(item[8..]);
            }
            else if (item.StartsWith("full:", StringComparison.OrdinalIgnoreCase))
            {
                plainDomains.Add(item[5..]);
            }
            else if (item.StartsWith("domain:", StringComparison.OrdinalIgnoreCase))
            {
                // "domain:" covers the domain and its subdomains, so it stays without a leading dot;
                // "*." covers subdomains only, so "*.example.com" becomes ".example.com".
                suffixes.Add(item[7..].TrimStart('.'));
            }
            else if (item.StartsWith("*.", StringComparison.Ordinal))
            {
                suffixes.Add(NormalizeSuffix(item[2..]));
            }
            else
            {
                plainDomains.Add(item);
            }
        }

        if (plainDomains.Count > 0)
        {
            rule["domain"] = plainDomains.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        if (suffixes.Count > 0)
        {
            rule["domain_suffix"] = suffixes.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        if (keywords.Count > 0)
        {
            rule["domain_keyword"] = keywords.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        }

        if (regexes.Count > 0)
        {
            // Regexes are de-duplicated ordinally, because two patterns that differ only in case
            // can match different names.
            rule["domain_regex"] = regexes.Distinct(StringComparer.Ordinal).ToArray();
        }
    }

    /// <summary>
    /// Adds a leading dot when it is missing: "example.com" becomes ".example.com", and
    /// ".example.com" stays unchanged.
    /// </summary>
    private static string NormalizeSuffix(string value)
    {
        return value.StartsWith('.') ? value : "." + value;
    }

    /// <summary>
    /// Only "direct" and "block", in any case, keep their names; every other value, including
    /// empty, maps to "vpn".
    /// </summary>
    private static string ToOutbound(string value)
    {
        return value.Equals("direct", StringComparison.OrdinalIgnoreCase)
            ? "direct"
            : value.Equals("block", StringComparison.OrdinalIgnoreCase) ? "block" : "vpn";
    }

    private static bool IsCidr(string value)
    {
        var parts = value.Split('/', 2, StringSplitOptions.TrimEntries);
        return parts.Length == 2 &&
               IPAddress.TryParse(parts[0], out var address) &&
               int.TryParse(parts[1], out var prefix) &&
               prefix >= 0 &&
               prefix <= (address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128);
    }
}

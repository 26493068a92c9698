/*
 * Decides whether tunneled egress counts as confirmed, first checking whether the routing options
 * send any traffic to the vpn target, then comparing direct and tunneled IPs.
 */
using System;
using System.Linq;

namespace QuadeRix;

public static class VpnEgressVerifier
{
    public static bool RequiresVpnEgress(RoutingOptions routing)
    {
        // && binds tighter than ||, so the selected route counts only when it normalizes to vpn
        // and has selected domains or CIDRs.
        return routing.EffectiveDefaultRoute == "vpn"
               || routing.VpnDomains.Count > 0
               || routing.VpnCidrs.Count > 0
               || RoutingTarget.Normalize(routing.SelectedRoute) == "vpn"
               && (routing.SelectedDomains.Count > 0 || routing.SelectedCidrs.Count > 0)
               || routing.Rules.Any(rule => RoutingTarget.Normalize(rule.Outbound) == "vpn" && rule.HasMatchers);
    }

    public static bool IsConfirmed(
        string? directIp,
        string? tunneledIp,
        RoutingOptions routing,
        bool localVpnRouteObserved = false)
    {
        if (!RequiresVpnEgress(routing))
        {
            return !string.IsNullOrWhiteSpace(tunneledIp);
        }

        return !string.IsNullOrWhiteSpace(tunneledIp)
               && (localVpnRouteObserved
                   || !string.IsNullOrWhiteSpace(directIp)
                   && !string.Equals(directIp.Trim(), tunneledIp.Trim(), StringComparison.OrdinalIgnoreCase));
    }
}

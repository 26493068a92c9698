/*
 * Fingerprints the machine's up, physical-looking network adapters so that network changes can be
 * detected. Capture keeps up adapters of wired or Wi-Fi types whose name and description contain
 * no virtual marker. It records their sorted addresses, gateways and DNS servers and passes the
 * result to FromSnapshots. That method orders everything ordinally, serializes it to JSON and
 * hashes it with SHA-256, so the same adapter set always gives the same lowercase hex fingerprint
 * whatever order it was enumerated in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace QuadeRix;

public static class NetworkEnvironmentMonitor
{
    private static readonly HashSet<NetworkInterfaceType> PhysicalTypes = new HashSet<NetworkInterfaceType>
    {
        NetworkInterfaceType.Ethernet, NetworkInterfaceType.GigabitEthernet,
        NetworkInterfaceType.FastEthernetFx, NetworkInterfaceType.FastEthernetT,
        NetworkInterfaceType.Wireless80211,
    };

    /// <summary>
    /// Each entry is a substring matched ignoring case against the name and description joined by a
    /// space, so a hit in either one rejects the adapter.
    /// </summary>
    private static readonly string[] VirtualMarkers = new[]
    {
        "wintun", "wireguard", "tap-windows", "tailscale", "zerotier", "hyper-v",
        "vmware", "virtualbox", "vbox", "vpn", "virtual", "wan miniport", "wi-fi direct",
        "kernel debug", "wfp ", "npcap", "qos packet scheduler", "filter driver", "extension filter",
    };

    public static NetworkEnvironmentSnapshot Capture()
    {
        return FromSnapshots(NetworkInterface.GetAllNetworkInterfaces()
            .Where(IsPhysical)
            .Select(networkInterface =>
            {
                var properties = networkInterface.GetIPProperties();
                return new PhysicalInterfaceSnapshot(
                    networkInterface.Id,
                    networkInterface.NetworkInterfaceType,
                    networkInterface.OperationalStatus,
                    properties.UnicastAddresses.Select(address => address.Address.ToString()).OrderBy(value => value, StringComparer.Ordinal).ToList(),
                    properties.GatewayAddresses.Select(address => address.Address.ToString()).OrderBy(value => value, StringComparer.Ordinal).ToList(),
                    properties.DnsAddresses.Select(address => address.ToString()).OrderBy(value => value, StringComparer.Ordinal).ToList());
            })
            .ToList());
    }

    public static NetworkEnvironmentSnapshot FromSnapshots(IReadOnlyList<PhysicalInterfaceSnapshot> interfaces)
    {
        // Sorting again here means lists passed in directly, and not only from Capture, hash the
        // same whatever their order; Type and Status are hashed by their enum names.
        var normalized = interfaces
            .OrderBy(item => item.Id, StringComparer.Ordinal)
            .Select(item => new
            {
                item.Id,
                Type = item.Type.ToString(),
                Status = item.Status.ToString(),
                Addresses = item.Addresses.OrderBy(value => value, StringComparer.Ordinal),
                Gateways = item.Gateways.OrderBy(value => value, StringComparer.Ordinal),
                Dns = item.DnsServers.OrderBy(value => value, StringComparer.Ordinal),
            });
        var raw = JsonSerializer.Serialize(normalized);
        var hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        var fingerprint = Convert.ToHexString(hashBytes).ToLowerInvariant();
        // The network counts as usable only if at least one interface is up with an address and a
        // gateway; an empty list still yields a fingerprint, but usable is false and the count is
        // 0.
        var usable = interfaces.Any(item => item.Status == OperationalStatus.Up && item.Addresses.Count > 0 && item.Gateways.Count > 0);
        return new NetworkEnvironmentSnapshot(fingerprint, usable, interfaces.Count);
    }

    private static bool IsPhysical(NetworkInterface networkInterface)
    {
        if (networkInterface.OperationalStatus != OperationalStatus.Up ||
            !PhysicalTypes.Contains(networkInterface.NetworkInterfaceType)) return false;
        // Checking the name as well as the description catches markers that appear in only one of
        // the two.
        var description = networkInterface.Name + " " + networkInterface.Description;
        return !VirtualMarkers.Any(marker => description.Contains(marker, System.StringComparison.OrdinalIgnoreCase));
    }
}

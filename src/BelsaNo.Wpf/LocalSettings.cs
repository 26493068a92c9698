/*
 * Settings record where every member has a default, with Mode starting as SystemProxy.
 */
using System.Text.Json;

namespace BelsaNo;

internal sealed record LocalSettings(
    string? Url = null,
    string? Profile = null,
    string? SelectedNode = null,
    ConnectionMode Mode = ConnectionMode.SystemProxy,
    SubscriptionUsage? Usage = null);

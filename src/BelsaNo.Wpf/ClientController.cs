/*
 * Runs the desktop client's connection. The saved settings and the raw subscription text live in
 * one file under the local application data folder, and the node list is always rebuilt from that
 * text. ConnectAsync writes a one-node sing-box configuration, starts the core and waits for its
 * SOCKS port to accept before recording the process and, in system proxy mode, switching the
 * Windows proxy on. DisconnectAsync and the core's Exited handler both clear _core before
 * restoring the proxy, and DisconnectAsync detaches the handler first, so a stop it causes is not
 * reported as a lost connection. Until RestoreAsync has run, the properties show empty defaults.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Nodes;
using QuadeRix;

namespace BelsaNo;

/// <summary>
/// The desktop client's work behind the window: the subscription (a sing-box configuration whose proxy
/// outbounds are the nodes), the saved selection, and the sing-box core with the Windows proxy it sets.
/// </summary>
internal sealed class ClientController
{
    /// <summary>
    /// Ports of the two loopback inbounds that BuildConfig writes. The same pair goes to
    /// SystemProxyManager, to Accepts and to TestExitAsync, so both ends change together when these
    /// do.
    /// </summary>
    private const int HttpPort = 10809;
    private const int SocksPort = 10808;
    private static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelsaNo");
    private static readonly string SettingsPath = Path.Combine(DataDirectory, "subscription.dat");
    /// <summary>
    /// ParseNodes skips outbounds of these types. An outbound with no type counts as "direct" and
    /// is skipped too.
    /// </summary>
    private static readonly string[] NonProxyTypes = ["direct", "block", "dns", "selector", "urltest"];
    /// <summary>
    /// One shared client for all subscription requests; a request taking over 30 s fails with a
    /// timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private LocalSettings _settings = new();
    private List<ProxyNode> _nodes = [];
    /// <summary>
    /// The running core; IsConnected is true exactly while this is non-null.
    /// </summary>
    private Process? _core;
    /// <summary>
    /// Set only in system proxy mode, and only after the core has started.
    /// </summary>
    private SystemProxyManager? _proxy;
    /// <summary>
    /// Never reset on disconnect, so TestExitAsync keeps using the last connected mode.
    /// </summary>
    private ConnectionMode _connectedMode;

    /// <summary>Raised with the reason when the core ends without being asked to.</summary>
    public event Action<string>? ConnectionLost;

    public IReadOnlyList<ProxyNode> Nodes => _nodes;
    public bool HasSubscription => !string.IsNullOrWhiteSpace(_settings.Url);
    public SubscriptionUsage? Usage => _settings.Usage;
    public string? SelectedNode => _settings.SelectedNode;
    public ConnectionMode Mode => _settings.Mode;
    public bool IsConnected => _core is not null;
    public bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>Reads the saved settings and rebuilds the nodes from the saved subscription text; a proxy
    /// this client left on (a crash) is put back first.</summary>
    public Task RestoreAsync() => Task.Run(() =>
    {
        // Proxy recovery runs before the settings are read, and all of this work runs on a
        // thread-pool thread, so the awaiting caller is not held by it.
        new SystemProxyManager().RecoverIfBelsaNoProxy(HttpPort, SocksPort);
        // A null result gives default settings: no URL, so HasSubscription is false.
        _settings = LocalData.Read<LocalSettings>(SettingsPath) ?? new LocalSettings();
        // Nodes come from the saved text without a download; an empty or invalid profile gives an
        // empty list.
        _nodes = ParseNodes(_settings.Profile);
    });

    /// <summary>Downloads the subscription (null: the saved address) and keeps it only when it has nodes.</summary>
    public async Task UpdateSubscriptionAsync(string? url)
    {
        // A null argument falls back to the saved address; with none saved it throws before any
        // request is made.
        url ??= _settings.Url ?? throw new InvalidOperationException("没有已保存的订阅地址。");
        using var response = await Http.GetAsync(url);
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync();
        // The text is parsed before anything is saved, so a response without nodes throws and
        // leaves the saved address, profile and node list unchanged.
        var nodes = ParseNodes(text);
        if (nodes.Count == 0) throw new InvalidDataException("订阅中没有可用节点。");
        // Usage is replaced even when the header is absent, which sets it to null.
        Save(_settings with { Url = url, Profile = text, Usage = ReadUsage(response) });
        _nodes = nodes;
    }

    public async Task RefreshSubscriptionUsageAsync()
    {
        var url = _settings.Url ?? throw new InvalidOperationException("没有已保存的订阅地址。");
        // Returns once the headers arrive and never reads the body, since only the usage header is
        // needed.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        // A missing or unusable header throws before Save, so the previous usage stays.
        Save(_settings with { Usage = ReadUsage(response) ?? throw new InvalidDataException("订阅服务器未提供流量信息。") });
    }

    public void SaveSelection(string nodeName, ConnectionMode mode) => Save(_settings with { SelectedNode = nodeName, Mode = mode });

    /// <summary>Starts this program again as administrator; throws native error 1223 when the user declines.</summary>
    public void RestartElevated()
    {
        var result = ElevationManager.RestartElevated("--elevated");
        if (result.Cancelled) throw new Win32Exception(1223);
        // A launch that failed without the user declining surfaces the result's message.
        if (!result.Started) throw new InvalidOperationException(result.Message);
    }

    public async Task ConnectAsync(string nodeName, ConnectionMode mode)
    {
        // Throws when the name is not in the current list, for example after an update dropped
        // that node.
        var node = _nodes.First(item => item.Name == nodeName);
        // The selection is saved before the core starts, so it persists even when startup fails.
        SaveSelection(nodeName, mode);
        Directory.CreateDirectory(DataDirectory);
        var configPath = Path.Combine(DataDirectory, "sing-box.json");
        await File.WriteAllTextAsync(configPath, BuildConfig(node, mode).ToJsonString());
        var core = Process.Start(new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "tools", "sing-box", "sing-box.exe"), $"run -c \"{configPath}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardError = true
        }) ?? throw new InvalidOperationException("无法启动 sing-box。");
        // Standard error is read from the start so the pipe keeps draining. Its text is awaited
        // only on failure, when the killed or ended process has closed the stream.
        var errors = core.StandardError.ReadToEndAsync();
        // Connected once the local SOCKS inbound answers; a core that ends first failed to start.
        for (var attempt = 0; !await Accepts(SocksPort); attempt++)
        {
            // Each failed probe is followed by a 200 ms wait. Attempt 0 through 49 each wait once,
            // so the probe at attempt 50 fails after about 10 s of waiting, and the core is
            // killed.
            if (core.HasExited || attempt == 50)
            {
                if (!core.HasExited) core.Kill();
                throw new InvalidOperationException("sing-box 启动失败：" + (await errors).Trim());
            }
            await Task.Delay(200);
        }
        // The process is recorded and watched only after the port answers, so a core that fails to
        // start never raises ConnectionLost.
        _core = core;
        _connectedMode = mode;
        core.EnableRaisingEvents = true;
        core.Exited += Core_Exited;
        // TUN mode leaves the Windows proxy alone; traffic reaches the core through the tun
        // inbound.
        if (mode == ConnectionMode.SystemProxy)
        {
            _proxy = new SystemProxyManager();
            _proxy.Enable(HttpPort, SocksPort);
        }
    }

    public async Task DisconnectAsync()
    {
        // Calling this when not connected does nothing.
        var core = _core;
        if (core is null) return;
        // The handler is detached and _core cleared before the kill, so Core_Exited does not
        // report a stop that was asked for.
        core.Exited -= Core_Exited;
        _core = null;
        if (!core.HasExited) core.Kill();
        // The proxy is put back only after the core has fully exited.
        await core.WaitForExitAsync();
        core.Dispose();
        RestoreProxy();
    }

    /// <summary>The public address the connection leaves from: through the local proxy, or directly in TUN mode.</summary>
    public async Task<string> TestExitAsync()
    {
        using var handler = new HttpClientHandler();
        // Only system proxy mode sends the request explicitly through the local HTTP inbound.
        // Otherwise the handler's defaults apply, so the request follows the machine's routes.
        if (_connectedMode == ConnectionMode.SystemProxy)
        {
            handler.Proxy = new WebProxy($"http://127.0.0.1:{HttpPort}");
            handler.UseProxy = true;
        }
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        return (await client.GetStringAsync("https://api.ipify.org")).Trim();
    }

    /// <summary>
    /// Process raises Exited on a thread-pool thread, so ConnectionLost subscribers must marshal to
    /// the UI thread themselves.
    /// </summary>
    private void Core_Exited(object? sender, EventArgs e)
    {
        var core = _core;
        if (core is null) return;
        _core = null;
        RestoreProxy();
        ConnectionLost?.Invoke($"sing-box 已退出（代码 {core.ExitCode}），连接已断开。");
    }

    private void RestoreProxy()
    {
        // Clearing the field after Restore makes a second call from the other exit path a no-op.
        _proxy?.Restore();
        _proxy = null;
    }

    private void Save(LocalSettings settings)
    {
        LocalData.Write(SettingsPath, settings);
        _settings = settings;
    }

    /// <summary>
    /// Only the first value of the header is used; an absent header passes null, and Parse turns
    /// that into null.
    /// </summary>
    private static SubscriptionUsage? ReadUsage(HttpResponseMessage response) =>
        SubscriptionUsage.Parse(response.Headers.TryGetValues("subscription-userinfo", out var values) ? values.FirstOrDefault() : null, DateTimeOffset.UtcNow);

    private static async Task<bool> Accepts(int port)
    {
        // Each probe uses a fresh client, disposed after the attempt.
        using var probe = new TcpClient();
        try
        {
            await probe.ConnectAsync(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            // Only a socket error counts as not yet listening; any other exception propagates to
            // ConnectAsync.
            return false;
        }
    }

    private static List<ProxyNode> ParseNodes(string? profile)
    {
        if (string.IsNullOrWhiteSpace(profile)) return [];
        try
        {
            // Example: outbounds
            // [{type:"vless",tag:"HK"},{type:"selector",tag:"auto"},{tag:"x"},{type:"trojan",tag:""}]
            // give the single node HK, because "x" counts as direct and "" has no usable tag.
            // Duplicate tags are kept, and ConnectAsync picks the first.
            return (JsonNode.Parse(profile)?["outbounds"] as JsonArray ?? [])
                .OfType<JsonObject>()
                .Where(outbound => outbound["tag"]?.GetValue<string>() is { Length: > 0 } &&
                                   !NonProxyTypes.Contains(outbound["type"]?.GetValue<string>() ?? "direct"))
                .Select(outbound => new ProxyNode(outbound["tag"]!.GetValue<string>(), outbound))
                .ToList();
        }
        catch (JsonException)
        {
            // Malformed JSON gives an empty list, so UpdateSubscriptionAsync reports "no nodes"
            // instead of a parse error.
            return [];
        }
    }

    /// <summary>
    /// Only the chosen outbound is carried over; the subscription's other outbounds and routing are
    /// dropped.
    /// </summary>
    private static JsonObject BuildConfig(ProxyNode node, ConnectionMode mode)
    {
        // Both inbounds listen on loopback only, at the ports that Accepts and the Windows proxy
        // use.
        var inbounds = new JsonArray
        {
            new JsonObject { ["type"] = "socks", ["tag"] = "socks-in", ["listen"] = "127.0.0.1", ["listen_port"] = SocksPort },
            new JsonObject { ["type"] = "http", ["tag"] = "http-in", ["listen"] = "127.0.0.1", ["listen_port"] = HttpPort }
        };
        if (mode == ConnectionMode.Tun)
        {
            inbounds.Add(new JsonObject
            {
                ["type"] = "tun", ["tag"] = "tun-in", ["interface_name"] = "BelsaNo TUN",
                ["address"] = new JsonArray("172.19.0.1/30"), ["auto_route"] = true, ["strict_route"] = true
            });
        }
        // The outbound is deep-cloned because a JsonNode can have only one parent and this one
        // still belongs to the parsed subscription. With "final" set to the node's tag, traffic no
        // rule claims goes through the node; "direct" stays available by its tag.
        return new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn" },
            ["inbounds"] = inbounds,
            ["outbounds"] = new JsonArray(node.Outbound.DeepClone(), new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
            ["route"] = new JsonObject { ["auto_detect_interface"] = true, ["final"] = node.Name }
        };
    }
}

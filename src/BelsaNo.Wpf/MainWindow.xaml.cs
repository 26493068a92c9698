/*
 * Drives a ClientController from a WPF window: it restores saved settings on load, imports or
 * updates a subscription, connects in system-proxy or TUN mode, checks the exit IP and shows
 * subscription usage. Every long action goes through RunAsync, which uses the _activity string as
 * a single busy lock and status text, so only one action runs at a time. UpdateControls rebuilds
 * every control's state from the client and that flag after each change. A tray icon keeps the app
 * alive: closing only hides the window, and real exit goes through the tray menu, which
 * disconnects first and sets _canClose.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Forms;
using NotifyIcon = System.Windows.Forms.NotifyIcon;
using MessageBox = System.Windows.MessageBox;
using Brush = System.Windows.Media.Brush;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;

namespace BelsaNo;

public partial class MainWindow : Window
{
    /// <summary>
    /// LoadSelection picks the entry whose Value equals the client's mode with First, so every mode
    /// the client can report must appear here or that call throws.
    /// </summary>
    private static readonly ModeOption[] ModeOptions =
    [
        new(ConnectionMode.SystemProxy, "系统代理"),
        new(ConnectionMode.Tun, "VPN（TUN）")
    ];

    private readonly ClientController _client = new();
    private readonly NotifyIcon _trayIcon;
    /// <summary>
    /// Guards Window_Loaded against running twice and keeps the selection and text handlers idle
    /// until the saved state has been restored.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True while LoadSelection assigns the pickers, so Selection_Changed does not save that
    /// programmatic selection back to the client.
    /// </summary>
    private bool _syncingSelection;
    /// <summary>
    /// Once true, Window_Closing lets the close go ahead, and the tray and connection-lost handlers
    /// stop acting.
    /// </summary>
    private bool _canClose;
    /// <summary>
    /// Records whether the last usage refresh threw, so the usage panel can say its data is stale.
    /// </summary>
    private bool _usageRefreshFailed;
    /// <summary>
    /// Non-null while RunAsync runs an action; the text becomes the status title and also blocks
    /// any second action.
    /// </summary>
    private string? _activity;
    /// <summary>
    /// Name of the node used for the live connection, shown in the status line in preference to
    /// whatever the picker now holds.
    /// </summary>
    private string? _connectedNode;

    private ProxyNode? ChosenNode => NodePicker.SelectedItem as ProxyNode;
    /// <summary>
    /// Falls back to system proxy when nothing is selected in the mode picker.
    /// </summary>
    private ConnectionMode ChosenMode => (ModePicker.SelectedItem as ModeOption)?.Value ?? ConnectionMode.SystemProxy;

    public MainWindow()
    {
        InitializeComponent();
        ModePicker.ItemsSource = ModeOptions;
        _client.ConnectionLost += Client_ConnectionLost;

        var trayMenu = new ContextMenuStrip();
        // Tray callbacks only queue work on the window's Dispatcher, so window changes run there
        // after the tray event returns.
        trayMenu.Items.Add("打开飞檐走壁", null, delegate { Dispatcher.InvokeAsync(ShowFromTray); });
        trayMenu.Items.Add("退出", null, delegate { Dispatcher.InvokeAsync(ExitFromTrayAsync); });

        var resource = System.Windows.Application.GetResourceStream(
            new Uri("/BelsaNo;component/Assets/AppIcon.ico", UriKind.Relative));
        using (var stream = resource.Stream)
        {
            _trayIcon = new NotifyIcon
            {
                Icon = new Icon(stream, SystemInformation.SmallIconSize),
                Text = Title,
                ContextMenuStrip = trayMenu,
                Visible = true
            };
        }
        _trayIcon.MouseClick += delegate(object? _, MouseEventArgs args)
        {
            // Only a left click opens the window; the right-click menu comes from
            // ContextMenuStrip.
            if (args.Button == MouseButtons.Left) Dispatcher.InvokeAsync(ShowFromTray);
        };
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        // Restoring runs inside RunAsync, so a failure becomes feedback and restored is false.
        // When the restore yields no nodes but a subscription is saved, the subscription is
        // downloaded again; null means the saved address is reused.
        var restored = await RunAsync("正在读取配置…", async () =>
        {
            await _client.RestoreAsync();
            if (_client.Nodes.Count == 0 && _client.HasSubscription)
            {
                // Sets _activity directly to change the status text in the middle of the same
                // RunAsync call.
                _activity = "正在下载订阅…";
                UpdateControls();
                await _client.UpdateSubscriptionAsync(null);
            }
        });
        // Runs even when restore failed, so the pickers show whatever the client holds.
        LoadSelection();
        // Usage is refreshed only when none is cached or it is more than a minute old; for
        // example, data fetched five minutes ago is older than now minus one minute, so it is
        // refreshed.
        if (restored && _client.HasSubscription &&
            (_client.Usage is null || _client.Usage.FetchedAt < DateTimeOffset.UtcNow.AddMinutes(-1)))
        {
            await RefreshUsageAsync();
        }
    }

    private async void UpdateButton_Click(object sender, RoutedEventArgs e) => await UpdateSubscriptionAsync();

    private async void SubscriptionUrl_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter acts only while the button is enabled, so the keyboard path follows the same rules
        // as the button.
        if (e.Key != Key.Enter || !UpdateButton.IsEnabled) return;
        e.Handled = true;
        await UpdateSubscriptionAsync();
    }

    private async Task UpdateSubscriptionAsync()
    {
        var address = SubscriptionUrl.Text.Trim();
        // An empty box means update the saved subscription. Otherwise the text must be an absolute
        // URI with the https scheme, so an http address or a bare host name is rejected before any
        // download.
        if (address.Length > 0 && (!Uri.TryCreate(address, UriKind.Absolute, out var uri) ||
                                   uri.Scheme != Uri.UriSchemeHttps))
        {
            ShowFeedback("请输入完整的 HTTPS 订阅地址。", isError: true);
            SubscriptionUrl.Focus();
            return;
        }

        await RunAsync("正在下载订阅…", async () =>
        {
            await _client.UpdateSubscriptionAsync(address.Length > 0 ? address : null);
            // A successful import clears the earlier usage failure. Clearing the box switches the
            // button back to its update label.
            _usageRefreshFailed = false;
            SubscriptionUrl.Clear();
            LoadSelection();
            ShowFeedback($"订阅已保存，已载入 {_client.Nodes.Count} 个节点。");
        });
    }

    private async void RefreshUsageButton_Click(object sender, RoutedEventArgs e) => await RefreshUsageAsync();

    private async Task RefreshUsageAsync()
    {
        await RunAsync("正在刷新订阅用量…", async () =>
        {
            try
            {
                await _client.RefreshSubscriptionUsageAsync();
                _usageRefreshFailed = false;
            }
            catch
            {
                _usageRefreshFailed = true;
                throw;
            }
        });
    }

    private async void ConnectButton_Click(object sender, RoutedEventArgs e)
    {
        if (_client.IsConnected)
        {
            await RunAsync("正在断开…", DisconnectAsync);
            return;
        }

        if (ChosenNode is not ProxyNode node) return;
        var mode = ChosenMode;
        // TUN needs elevation: the choice is saved so the elevated instance can restore it, then
        // this instance relaunches and closes. _canClose is set first so Window_Closing does not
        // just hide the window. This path runs outside RunAsync, so errors such as a declined
        // prompt are shown here.
        if (mode == ConnectionMode.Tun && !_client.IsElevated)
        {
            try
            {
                _client.SaveSelection(node.Name, mode);
                _client.RestartElevated();
                _canClose = true;
                Close();
            }
            catch (Exception error)
            {
                ShowError(error);
            }
            return;
        }

        await RunAsync("正在连接…", async () =>
        {
            // The old exit IP is cleared first. _connectedNode is set only after ConnectAsync
            // succeeds.
            ExitIp.Text = "—";
            await _client.ConnectAsync(node.Name, mode);
            _connectedNode = node.Name;
        });
    }

    private async void TestButton_Click(object sender, RoutedEventArgs e)
    {
        await RunAsync("正在检测出口 IP…", async () =>
        {
            ExitIp.Text = "—";
            var address = await _client.TestExitAsync();
            // The result is shown only if the connection is still up after the await, because it
            // may have dropped meanwhile.
            if (_client.IsConnected) ExitIp.Text = address;
        });
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_canClose) return;
        // Cancels the close and hides the window on a later dispatcher turn, checking _canClose
        // again in case exit began in between.
        e.Cancel = true;
        Dispatcher.InvokeAsync(() =>
        {
            if (!_canClose) Hide();
        });
    }

    private void ShowFromTray()
    {
        // Once exit has started, the tray can no longer reopen the window.
        if (_canClose) return;
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        UpdateControls();
        Activate();
    }

    private async Task ExitFromTrayAsync()
    {
        if (_canClose) return;
        // Exit is refused during another operation. RunAsync would only return false here, so the
        // window is reopened to explain why.
        if (_activity is not null)
        {
            ShowFromTray();
            ShowFeedback("请等待当前操作完成后再退出。");
            return;
        }
        // If disconnecting fails, the window comes back with the error and the app keeps running.
        var disconnected = await RunAsync("正在退出…", DisconnectAsync);
        if (!disconnected)
        {
            ShowFromTray();
            return;
        }
        _canClose = true;
        Close();
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // The menu and icon are captured before the NotifyIcon is disposed, then disposed after
        // it.
        _client.ConnectionLost -= Client_ConnectionLost;
        var menu = _trayIcon.ContextMenuStrip;
        var icon = _trayIcon.Icon;
        _trayIcon.Dispose();
        icon?.Dispose();
        menu?.Dispose();
    }

    private async Task DisconnectAsync()
    {
        await _client.DisconnectAsync();
        _connectedNode = null;
        ExitIp.Text = "—";
    }

    private void Client_ConnectionLost(string reason)
    {
        // The event may come from another thread, so handling is queued on the Dispatcher and
        // skipped once the window is closing.
        Dispatcher.InvokeAsync(() =>
        {
            if (_canClose) return;
            _connectedNode = null;
            ExitIp.Text = "—";
            ShowFeedback(reason, isError: true);
            UpdateControls();
        });
    }

    private void LoadSelection()
    {
        _syncingSelection = true;
        try
        {
            NodePicker.ItemsSource = _client.Nodes;
            // Prefers the saved node name, then the first node, and ends up null when the list is
            // empty.
            NodePicker.SelectedItem = _client.Nodes.FirstOrDefault(node => node.Name == _client.SelectedNode)
                ?? _client.Nodes.FirstOrDefault();
            ModePicker.SelectedItem = ModeOptions.First(option => option.Value == _client.Mode);
        }
        finally
        {
            _syncingSelection = false;
        }
        UpdateControls();
    }

    private void Selection_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes before load and during LoadSelection. Each user change is saved at once,
        // and a save error is only shown.
        if (!_loaded || _syncingSelection) return;
        UpdateControls();
        if (ChosenNode is not null)
        {
            try
            {
                _client.SaveSelection(ChosenNode.Name, ChosenMode);
            }
            catch (Exception error)
            {
                ShowError(error);
            }
        }
    }

    private void SubscriptionUrl_Changed(object sender, RoutedEventArgs e)
    {
        if (_loaded) UpdateControls();
    }

    private async Task<bool> RunAsync(string activity, Func<Task> action)
    {
        // Returns false at once if another action is running. The banner is hidden so old feedback
        // goes away, though the action may show new feedback. The finally block clears the lock
        // and refreshes the controls even after an error.
        if (_activity is not null) return false;
        _activity = activity;
        FeedbackBanner.Visibility = Visibility.Collapsed;
        UpdateControls();
        try
        {
            await action();
            return true;
        }
        catch (Exception error)
        {
            ShowError(error);
            return false;
        }
        finally
        {
            _activity = null;
            UpdateControls();
        }
    }

    private void UpdateControls()
    {
        var connected = _client.IsConnected;
        var idle = _activity is null;
        // The node, mode and subscription can change only while idle and disconnected.
        var canChangeSelection = idle && !connected;
        var isTun = ChosenMode == ConnectionMode.Tun;
        var needsElevation = isTun && !_client.IsElevated;

        StatusTitle.Text = _activity ?? (connected ? "已连接" : "未连接");
        StatusDot.Fill = (Brush)FindResource(connected ? "Accent" : "Muted");
        StatusDetail.Text = connected
            ? $"{(isTun ? "VPN（TUN）" : "系统代理")} · {_connectedNode ?? ChosenNode?.Name}"
            : ChosenNode is null ? "导入订阅后即可选择节点。" : "已选节点，可以连接。";
        // Three labels: disconnect when connected, elevation when TUN needs admin rights,
        // otherwise connect.
        ConnectButton.Content = connected ? "断开连接" : needsElevation ? "以管理员身份打开" : "连接";
        ConnectButton.IsEnabled = idle && (connected || ChosenNode is not null);
        TestButton.IsEnabled = idle && connected;

        NodePicker.IsEnabled = canChangeSelection && _client.Nodes.Count > 0;
        ModePicker.IsEnabled = NodePicker.IsEnabled;
        NodePlaceholder.Visibility = ChosenNode is null ? Visibility.Visible : Visibility.Collapsed;
        NodePlaceholder.Text = _client.HasSubscription ? "暂无可用节点" : "请先导入订阅";
        ModeHint.Text = isTun
            ? needsElevation ? "通过虚拟网卡接管 Windows 流量，需要管理员权限。" : "通过虚拟网卡接管 Windows 流量。"
            : "适用于遵循 Windows 系统代理设置的应用。";

        var hasAddress = SubscriptionUrl.Text.Length > 0;
        // hasAddress counts raw length, so whitespace hides the placeholder. hasNewAddress ignores
        // whitespace, so "  " with a saved subscription still reads as an update, and
        // UpdateSubscriptionAsync trims it to null.
        var hasNewAddress = !string.IsNullOrWhiteSpace(SubscriptionUrl.Text);
        SubscriptionUrl.IsEnabled = idle;
        SubscriptionPlaceholder.Visibility = hasAddress ? Visibility.Collapsed : Visibility.Visible;
        SubscriptionPlaceholder.Text = _client.HasSubscription ? "粘贴新链接可替换" : "粘贴订阅链接";
        UpdateButton.Content = _client.HasSubscription && !hasNewAddress ? "更新订阅" : "导入订阅";
        UpdateButton.IsEnabled = canChangeSelection && (hasNewAddress || _client.HasSubscription);
        RefreshUsageButton.IsEnabled = idle && _client.HasSubscription;

        var savedStatus = _client.HasSubscription
            ? $"已保存订阅 · {_client.Nodes.Count} 个节点"
            : "订阅地址保存在本机。";
        SubscriptionStatus.Text = connected
            ? hasNewAddress ? "已输入链接，断开连接后可导入。" : $"{savedStatus}\n断开连接后可更新订阅。"
            : hasNewAddress ? "已输入链接，点击「导入订阅」保存。" : savedStatus;
        UpdateUsageDisplay();
    }

    private void UpdateUsageDisplay()
    {
        var usage = _client.Usage;
        // Every usage field is reset first, so each render starts from the same defaults whatever
        // was shown before.
        UsageProgress.Visibility = Visibility.Collapsed;
        UsageBreakdown.Visibility = Visibility.Collapsed;
        UsageExpiry.Foreground = (Brush)FindResource("Text");
        UsageExpiryDetail.Text = "";
        UsageAmount.Text = "—";
        UsageExpiry.Text = "—";

        if (usage is null)
        {
            UsageLimit.Text = _client.HasSubscription ? "尚未获取流量信息" : "导入订阅后获取";
            UsageExpiryDetail.Text = _client.HasSubscription ? "尚未获取有效期" : "";
            UsageUpdated.Text = _usageRefreshFailed
                ? "刷新失败，可稍后重试。"
                : "导入或刷新订阅后获取流量和有效期。";
            return;
        }

        UsageLimit.Text = "总流量未提供";
        if (usage.UsedBytes is { } used) UsageAmount.Text = SubscriptionUsage.FormatBytes(used);
        // A total of 0 is shown as unlimited, and null keeps the not-provided text; the remaining
        // amount is appended to either.
        if (usage.TotalBytes == 0) UsageLimit.Text = "总流量不限量";
        else if (usage.TotalBytes is { } total) UsageLimit.Text = $"总额 {SubscriptionUsage.FormatBytes(total)}";
        if (usage.RemainingBytes is { } remaining)
            UsageLimit.Text += $" · 剩余 {SubscriptionUsage.FormatBytes(remaining)}";
        if (usage.UsedPercentage is { } percentage)
        {
            UsageProgress.Value = percentage;
            UsageProgress.Visibility = Visibility.Visible;
            UsageProgress.ToolTip = $"已用 {percentage:0.#}%";
        }
        if (usage.UploadBytes is not null || usage.DownloadBytes is not null)
        {
            var upload = usage.UploadBytes is { } up ? SubscriptionUsage.FormatBytes(up) : "未提供";
            var download = usage.DownloadBytes is { } down ? SubscriptionUsage.FormatBytes(down) : "未提供";
            UsageBreakdown.Text = $"上传 {upload} · 下载 {download}";
            UsageBreakdown.Visibility = Visibility.Visible;
        }
        else
        {
            UsageAmount.Text = "未提供";
        }

        UsageExpiry.Text = "未提供";
        // An expiry of 0 seconds means no expiry. Otherwise days left are rounded up, so 2.3 days
        // shows as 3, and anything under one day gets its own text.
        if (usage.ExpireUnixSeconds == 0) UsageExpiry.Text = "长期有效";
        else if (usage.ExpiresAt is { } expiresAt)
        {
            UsageExpiry.Text = expiresAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            var timeLeft = expiresAt - DateTimeOffset.UtcNow;
            if (timeLeft <= TimeSpan.Zero)
            {
                UsageExpiryDetail.Text = "已到期";
                UsageExpiry.Foreground = (Brush)FindResource("Error");
            }
            else
            {
                UsageExpiryDetail.Text = timeLeft.TotalDays < 1
                    ? "剩余不足 1 天"
                    : $"剩余 {(int)Math.Ceiling(timeLeft.TotalDays)} 天";
            }
        }

        var updated = $"更新于 {usage.FetchedAt.ToLocalTime():MM-dd HH:mm} · 订阅服务器统计";
        // After a failed refresh, the last fetched data stays on screen with a note before its
        // timestamp.
        UsageUpdated.Text = _usageRefreshFailed ? $"刷新失败，保留上次数据。{updated}" : updated;
    }

    private void ShowError(Exception error)
    {
        // Win32 error 1223 is reported with the cancelled-elevation message instead of the raw
        // system text.
        if (error is Win32Exception { NativeErrorCode: 1223 })
        {
            ShowFeedback("已取消管理员权限确认。", isError: true);
            return;
        }
        ShowFeedback(error.Message, isError: true);
    }

    private void ShowFeedback(string message, bool isError = false)
    {
        // Any http or https address, matched case-insensitively up to the next whitespace, is
        // masked before display, so subscription links inside error messages are not shown.
        var safe = System.Text.RegularExpressions.Regex.Replace(
            message,
            @"https?://[^\s]+",
            "[地址已隐藏]",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        FeedbackText.Text = safe;
        FeedbackText.Foreground = (Brush)FindResource(isError ? "Error" : "Text");
        FeedbackBanner.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Pairs a connection mode with the label the mode picker shows.
    /// </summary>
    private sealed record ModeOption(ConnectionMode Value, string Label);
}

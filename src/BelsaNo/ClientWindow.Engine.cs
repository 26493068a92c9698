/*
 * Builds the exclusions, history and speed-test tabs, turns the form fields into a settings
 * dictionary, encrypts and saves it, and restores it on load. It also starts a backend process
 * with redirected standard streams and talks to it in JSON lines. Send writes one object per line,
 * each with a new id. OnLine parses each stdout line on the reader thread and hands the work to
 * the UI thread through SafeUI, where snapshots go to Render and replies that match checkID or
 * speedID clear those pending ids. Config checks the endpoint and token, so SaveSettings,
 * StartSpeed, TryCommand and StartDiagnosis stop with an error message when those fields are
 * invalid, and the preview flag makes the engine-facing methods do nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BelsaNo
{
    sealed partial class ClientWindow : Form
    {
        /// <summary>
        /// Stacks the exclusion controls top to bottom in one auto-sized column and stores the
        /// editable ones in fields that SettingsValues, LoadSettings and Render read later.
        /// </summary>
        void BuildExceptions(TabPage page)
        {
	var content = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1 };
	content.Controls.Add(Caption("Только для TUN. Исключения выходят в интернет напрямую, через исходную сеть."));
	// The reconnect hint and its button start hidden; nothing in this method shows them.
	exclusionsReconnectHint = Caption("Для применения надо переподключиться");
	exclusionsReconnectHint.Visible = false;
	content.Controls.Add(exclusionsReconnectHint);
	exclusionsReconnect = ActionButton("Переподключиться", true);
	exclusionsReconnect.Width = 260;
	exclusionsReconnect.Visible = false;
	exclusionsReconnect.Click += delegate { ReconnectForExclusions(); };
	content.Controls.Add(exclusionsReconnect);
	bypassApps = RuleField(content, "Приложения: полный путь к .exe или имя .exe — по одному на строку", 72);
	var appPick = ActionButton("Добавить .exe…", false);
	appPick.Click += delegate { using (var picker = new OpenFileDialog { Filter = "Приложения (*.exe)|*.exe" }) if (picker.ShowDialog(this) == DialogResult.OK) AddExcludedApplication(picker.FileName); };
	content.Controls.Add(appPick);
	appsSaveHint = Caption("Приложения сохраняются автоматически. Изменения применятся при следующем подключении.");
	// Clicking the hint saves the application exclusions straight away instead of waiting for the
	// next connection.
	appsSaveHint.Click += delegate { SaveApplicationExclusions(); };
	content.Controls.Add(appsSaveHint);
	content.Controls.Add(Caption("Сайты и локальная сеть"));
	content.Controls.Add(Caption("Сайты: домен (включая поддомены), IP или CIDR — по одному на строку"));
	bypassSites = new SiteRulesTextBox { Dock = DockStyle.Top, Width = 690, Height = 72, DetectUrls = false, WordWrap = false, AcceptsTab = false };
	content.Controls.Add(bypassSites);
	networkSaveHint = Caption("Сайты и локальная сеть сохраняются автоматически.");
	networkSaveHint.MaximumSize = new System.Drawing.Size(690, 0);
	// Saves first and then asks for site validation, so the check runs against the text that was
	// just stored.
	networkSaveHint.Click += delegate { SaveNetworkExclusions(); RequestSiteValidation(); };
	content.Controls.Add(networkSaveHint);
	content.Controls.Add(Caption("Пример: example.com, без https:// и путей. Домен проверяется по имени в HTTPS/HTTP.\nДля UDP и других протоколов используйте приложение, IP или подсеть."));
	tunDNS = Field(content, "DNS внутри туннеля — публичный IP", "1.1.1.1", false);
	allowLAN = new FieldCheckBox { Text = "Локальная сеть напрямую (TCP, UDP и ping)", Checked = true, AutoSize = true, Margin = new Padding(0, 10, 0, 8) };
	content.Controls.Add(allowLAN);
	page.Controls.Add(content);
}

        void BuildHistory(TabPage page)
        {
            history = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, GridLines = false, HeaderStyle = ColumnHeaderStyle.Nonclickable };
            history.Columns.Add("Время", 160); history.Columns.Add("Уровень", 95); history.Columns.Add("Событие", 490);
            page.Controls.Add(history);
            FlowLayoutPanel bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 60 };
            Button save = ActionButton("Сохранить отчёт…", false); save.Click += delegate { Export(); }; bar.Controls.Add(save);
            // The TUN check sends a null config, so it skips Config validation and works even when
            // the connection fields are incomplete.
            Button check = ActionButton("Проверить TUN", false); check.Enabled = !preview; check.Click += delegate { Send("network-check", null); }; bar.Controls.Add(check);
            page.Controls.Add(bar);
        }


        void BuildSpeed(TabPage page)
        {
// Rows 0 to 4 have fixed pixel heights for the title, buttons, status, chart and summary; the last
// row takes 100 percent of what is left, so only the results list grows with the window.
TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 6 };
	layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 57f));
	layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 64f));
	layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 62f));
	layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 153f));
	layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 85f));
	layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
	layout.Controls.Add(new Label { Text = "Тест скорости до сервера VPN", Dock = DockStyle.Fill, ForeColor = accent, Font = new Font("Consolas", 17f) }, 0, 0);
	FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
	speedDirect = ActionButton("Напрямую", true);
	speedTunnel = ActionButton("Через TUN", true);
	speedStop = ActionButton("Остановить тест", false);
	// All three speed buttons start disabled, and nothing in this method enables them.
	speedDirect.Enabled = speedTunnel.Enabled = speedStop.Enabled = false;
	speedDirect.Click += delegate { StartSpeed("speed-direct"); };
	speedTunnel.Click += delegate { StartSpeed("speed-tunnel"); };
	speedStop.Click += delegate { Send("speed-cancel", null); };
	buttons.Controls.AddRange(new Control[] { speedDirect, speedTunnel, speedStop });
	layout.Controls.Add(buttons, 0, 1);
	speedStatus = new Label { Text = "Выберите режим замера. Переключение TUN выполняется вручную.", Dock = DockStyle.Fill, ForeColor = accent };
	layout.Controls.Add(speedStatus, 0, 2);
	speedChart = new FieldSpeedChart { Dock = DockStyle.Fill };
	layout.Controls.Add(speedChart, 0, 3);
	speedSummary = new Label { Text = "Напрямую: —\r\nЧерез TUN: —", Dock = DockStyle.Fill, Font = new Font("Consolas", 11f) };
	layout.Controls.Add(speedSummary, 0, 4);
	speedResults = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.Nonclickable };
	speedResults.Columns.Add("Время", 125);
	speedResults.Columns.Add("Режим", 95);
	speedResults.Columns.Add("↓ Мбит/с", 95);
	speedResults.Columns.Add("↑ Мбит/с", 95);
	speedResults.Columns.Add("Запрос, мс", 105);
	speedResults.Columns.Add("Сервер", 280);
	layout.Controls.Add(speedResults, 0, 5);

	page.Controls.Add(layout);
}
void StartSpeed(string command)
{
	// A nonzero speedID means a test reply is still pending; OnLine sets it back to 0 when the
	// matching reply arrives.
	if (preview || speedID != 0) return;
	try
	{
		// SaveSettings calls Config, which throws on a bad endpoint or token, so the catch below
		// shows the message before any button is disabled or any command is sent.
		SaveSettings();
		lastSpeedError = "";
		speedStatus.Text = "Подготовка замера…";
		speedDirect.Enabled = speedTunnel.Enabled = false;
		// Send returns 0 in preview or when the pipe write fails, and in that case speedID stays
		// idle.
		speedID = Send(command, Config());
	}
	catch (Exception error) { ShowError(error.Message); }
}
        Dictionary<string,object> Config()
        {
            Uri u;
            // The address must parse as an absolute URI after trimming; otherwise the user is sent
            // to the connection tab by message.
            if (!Uri.IsWellFormedUriString(endpoint.Text.Trim(), UriKind.Absolute)) throw new Exception("Введите адрес HTTPS-сервера на вкладке «Подключение».");
            u = new Uri(endpoint.Text.Trim());
            if (u.Scheme != "https" || u.AbsolutePath == "/" || u.UserInfo != "" || u.Query != "" || u.Fragment != "") throw new Exception("Нужен HTTPS-адрес с путём подключения.");
            // A token shorter than 32 characters after trimming counts as missing.
            if (token.Text.Trim().Length < 32) throw new Exception("Введите ключ доступа на вкладке «Подключение».");
            return SettingsValues();
        }

        /// <summary>
        /// Reads the fields without any validation; callers that need valid connection fields go
        /// through Config first.
        /// </summary>
        Dictionary<string,object> SettingsValues()
        {
            // Transport index 2 gives 2000-byte UDP datagrams and any other index gives 1400. The
            // connection count maps indexes 0 to 3 to 1, 2, 4 and 8. pacingMbps is set only in
            // connection mode (index 1) and downloadBudgetMbps only in budget mode (index 0), and
            // are null otherwise. The saved and connection copies always keep both numbers, so
            // switching pacing modes does not lose them. The draft keys keep the raw text so the
            // editor can be restored exactly.
            return new Dictionary<string,object> {
                { "transport", LabTransportValue() },
                { "udpDatagramBytes", transportMode.SelectedIndex == 2 ? 2000 : 1400 },
                { "endpoint", endpoint.Text.Trim() }, { "token", token.Text.Trim() }, { "bootstrapIP", bootstrap.Text.Trim() }, { "listen", listen.Text.Trim() }, { "caFile", ca.Text.Trim() },
                { "mode", mode.SelectedIndex == 1 ? "tun" : "socks" },
                { "bypassApps", Lines(bypassApps.Text) }, { "bypassSites", Lines(bypassSites.Text) }, { "bypassSitesDraft", bypassSites.Text }, { "tunDNS", EffectiveTunDNS() }, { "tunDNSDraft", tunDNS.Text }, { "blockLAN", !allowLAN.Checked },
                { "transportConnections", new int[]{1,2,4,8}[transportConnections.SelectedIndex] }, { "tcpRecovery", tcpRecovery.SelectedIndex == 1 ? "rack" : "classic-sack" }, { "pacingMode", pacingMode.SelectedIndex == 0 ? "budget" : "connection" }, { "pacingMbps", pacingMode.SelectedIndex == 1 ? (object)decimal.ToInt32(pacingMbps.Value) : null }, { "connectionPacingMbps", decimal.ToInt32(pacingMbps.Value) }, { "downloadBudgetMbps", pacingMode.SelectedIndex == 0 ? (object)decimal.ToInt32(downloadBudgetMbps.Value) : null }, { "savedDownloadBudgetMbps", decimal.ToInt32(downloadBudgetMbps.Value) }, { "refreshColdTransports", refreshColdTransports.Checked }, { "startWithWindows", startWithWindows.Checked }, { "autoConnectOnLaunch", autoConnectOnLaunch.Checked }
            };
        }

        void SaveSettings()
        {
            var values = Config();
            Directory.CreateDirectory(dataDir);
            // DataProtectionScope.CurrentUser ties the ciphertext to the current Windows user, so
            // another account cannot decrypt the saved token; no extra entropy is used.
            byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(values)), null, DataProtectionScope.CurrentUser);
            PersistStartupSettings(cipher);
            // savedConfig and lastValidTunDNS are updated only after persisting succeeds, so if
            // that throws, the last saved state stays as it was.
            savedConfig = values; lastValidTunDNS = S(values, "tunDNS"); AcceptChanges();
        }

        void LoadSettings()
        {
            try {
                // With no settings.dat the form keeps its built-in defaults.
                string path = Path.Combine(dataDir, "settings.dat"); if (!File.Exists(path)) return;
                var v = PersistedSettings();
                string savedEndpoint = S(v, "endpoint");
                // When the stored endpoint is migrated, the new value is written back at once. If
                // that write fails, the migrated value is still used for this session and the
                // message says the move will be repeated on the next launch.
                string migratedEndpoint = MigrateSavedEndpoint(savedEndpoint);
                if (migratedEndpoint != savedEndpoint)
                {
                    v["endpoint"] = migratedEndpoint;
                    try { PersistSection(v); }
                    catch (Exception) { ShowError("Не удалось сохранить новый домен. NOx повторит перенос при следующем запуске."); }
                }
	endpoint.Text = S(v, "endpoint"); token.Text = S(v, "token"); bootstrap.Text = S(v, "bootstrapIP"); listen.Text = S(v, "listen"); ca.Text = S(v, "caFile");
	// The stored lab transport is kept only as a flag here; the transport combo below handles only
	// udp-v14.
	restoreLabTransport = S(v, "transport") == "http2-test";
	// "udp-v14" with 2000-byte datagrams selects index 2, "udp-v14" with any other size selects 1,
	// and any other transport selects 0, which mirrors the mapping in SettingsValues.
	transportMode.SelectedIndex = S(v, "transport") == "udp-v14" ? (S(v, "udpDatagramBytes") == "2000" ? 2 : 1) : 0;
	mode.SelectedIndex = S(v,"mode")=="tun"?1:0;
	// A missing key defaults to enabled, which keeps older settings files working.
	refreshColdTransports.Checked = !v.ContainsKey("refreshColdTransports") || Convert.ToBoolean(v["refreshColdTransports"]);
	tcpRecovery.SelectedIndex = S(v,"tcpRecovery")=="rack"?1:0;
	// Both keys are read in order, so a valid connectionPacingMbps overrides pacingMbps. Values
	// outside 0 to 1000 or not parseable are ignored and the control keeps its current value.
	int pace; if (int.TryParse(S(v,"pacingMbps"), out pace) && pace >= 0 && pace <= 1000) pacingMbps.Value=pace;
	if (int.TryParse(S(v,"connectionPacingMbps"), out pace) && pace >= 0 && pace <= 1000) pacingMbps.Value=pace;
	// The always-written savedDownloadBudgetMbps wins, and downloadBudgetMbps is the fallback for
	// files without it. The same 0 to 1000 range applies.
	int download; string savedDownload=S(v,"savedDownloadBudgetMbps"); if (savedDownload=="") savedDownload=S(v,"downloadBudgetMbps"); if (int.TryParse(savedDownload, out download) && download >= 0 && download <= 1000) downloadBudgetMbps.Value=download;
	// Applies the pacing mode after both numbers are set, then lets UpdatePacingControls adjust
	// the controls for that mode.
	pacingMode.SelectedIndex=S(v,"pacingMode")=="connection"?1:0; UpdatePacingControls();
	// A stored count of 8 selects index 3, an unknown count such as 3 falls back to index 0, and a
	// missing or unparseable value leaves the selection unchanged.
	int streams; if (int.TryParse(S(v,"transportConnections"), out streams)) { int index=Array.IndexOf(new[]{1,2,4,8},streams); transportConnections.SelectedIndex=index>=0?index:0; }
	bypassApps.Text = SavedLines(v, "bypassApps");
	// The raw draft is preferred over the parsed line list, so text the user typed but had not
	// finished is restored as it was.
	bypassSites.Text = v.ContainsKey("bypassSitesDraft") ? S(v, "bypassSitesDraft") : SavedLines(v, "bypassSites");
	// lastValidTunDNS takes the saved DNS only when ValidDNS accepts it, while the visible field
	// shows the draft first, then the saved value, and otherwise keeps its default.
	if (ValidDNS(S(v, "tunDNS"))) lastValidTunDNS = S(v, "tunDNS");
	if (v.ContainsKey("tunDNSDraft")) tunDNS.Text = S(v, "tunDNSDraft");
	else if (S(v, "tunDNS") != "") tunDNS.Text = S(v, "tunDNS");
	// blockLAN is stored inverted, and when the key is missing, LAN traffic stays direct.
	allowLAN.Checked = !v.ContainsKey("blockLAN") || !Convert.ToBoolean(v["blockLAN"]);
	startWithWindows.Checked = v.ContainsKey("startWithWindows") && Convert.ToBoolean(v["startWithWindows"]);
	autoConnectOnLaunch.Checked = v.ContainsKey("autoConnectOnLaunch") && Convert.ToBoolean(v["autoConnectOnLaunch"]);
} catch { ShowError("Сохранённые настройки недоступны. Введите их заново."); }
        }



        void LaunchEngine()
        {
            try
            {
                // Only one engine runs at a time; calling again while it is alive does nothing.
                if (engine != null && !engine.HasExited) return;
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "belsano-windows-amd64.exe");
                if (!File.Exists(path)) throw new Exception("Рядом с BelsaNo.exe должен находиться belsano-windows-amd64.exe из того же архива.");
                Directory.CreateDirectory(dataDir);
                // Starts the backend in its ui-backend mode, passing the quoted path of
                // history.json in the data directory.
                var info = new ProcessStartInfo(path, "ui-backend -history-file \"" + Path.Combine(dataDir, "history.json") + "\"") {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                    StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8 };
                engine = new Process { StartInfo = info, EnableRaisingEvents = true };
                engine.OutputDataReceived += (sender, e) => { if (e.Data != null) OnLine(e.Data); };
                // Standard error is read asynchronously and dropped, so the child never stalls
                // writing to a full, unread error pipe.
                engine.ErrorDataReceived += (sender, e) => { };
                // Exited fires off the UI thread, so the update goes through SafeUI. The closing
                // flag keeps the "core stopped" state from showing during a normal shutdown.
                engine.Exited += delegate { SafeUI(delegate { if (!closing) { detail.Text = "Ядро клиента остановилось. Перезапустите приложение."; badge.Text = "Отключено"; badge.ForeColor = TerminalTheme.Error; connect.Enabled = false; disconnect.Enabled = false; UpdateTray("error"); } }); };
                // UTF8Encoding(false) writes no byte-order mark, so the first JSON line the
                // backend receives starts directly with its opening brace.
                engine.Start(); engineInput = new StreamWriter(engine.StandardInput.BaseStream, new UTF8Encoding(false));
                engine.BeginOutputReadLine(); engine.BeginErrorReadLine();
            }
            catch (Exception error) { ShowError(error.Message); }
        }

        /// <summary>
        /// Returns the id assigned to the command, or 0 when nothing was sent. Ids start at 1, so 0
        /// can mean "no request pending" in checkID and speedID.
        /// </summary>
        int Send(string command, Dictionary<string,object> config)
        {
            if (preview) return 0;
            // The lock makes incrementing the id and writing the line one step, so two callers
            // cannot reuse an id or interleave their lines on the pipe.
            try { lock (pipeLock) { int id = ++nextID; engineInput.WriteLine(json.Serialize(new { id = id, command = command, config = config })); engineInput.Flush(); return id; } }
            catch { ShowError("Нет связи с ядром клиента. Перезапустите приложение."); return 0; }
        }

        /// <summary>
        /// Saves before running any command, so the engine always gets the values that were just
        /// persisted. "connect" goes through BeginConnection and every other command is sent as is.
        /// </summary>
        void TryCommand(string command)
        {
            if (preview) return;
            try { SaveSettings(); var config = Config();
                if (command == "connect") BeginConnection(config);
                else Send(command, config); }
            catch (Exception error) { tabs.SelectedIndex = 1; ShowError(error.Message);
                // On failure the connection tab is selected. A hidden window is brought up so the
                // error can be seen, except during an automatic connection at startup.
                if (!Visible && !automaticStartupConnection) ShowMainWindow(); }
        }

        void StartDiagnosis()
        {
            // Ignores new requests while a diagnosis reply is pending. The button is disabled
            // until OnLine matches the reply id.
            if (preview || checkID != 0) return;
            try { diagnostic.Text = "Проверка соединения с сервером…"; diagnostic.Visible = true; check.Enabled = false; checkID = Send("diagnose", Config()); }
            catch (Exception error) { tabs.SelectedIndex = 1; ShowError(error.Message); }
        }

        /// <summary>
        /// BeginInvoke queues the action on the UI thread and returns. An
        /// InvalidOperationException, such as one from a window handle that is gone, is swallowed,
        /// so late engine output cannot crash the form.
        /// </summary>
        void SafeUI(Action action) { if (closing || IsDisposed) return; try { BeginInvoke(action); } catch (InvalidOperationException) { } }

        /// <summary>
        /// Runs on the output reader thread. Parsing happens there and only the handling is queued
        /// to the UI. A line that does not parse as a JSON object only changes the detail text.
        /// </summary>
        void OnLine(string line)
        {
            try {
                var value = new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(line);
                SafeUI(delegate {
		// Snapshots are checked first. A copy is re-serialized into snapshotJSON before rendering,
		// and a snapshot never reaches the id matching below.
		if (S(value, "kind") == "snapshot") { var state=(Dictionary<string,object>)value["snapshot"]; snapshotJSON = new JavaScriptSerializer().Serialize(state); Render(state); return; }
		// Specialised handlers get each reply in turn, and the first one that returns true stops
		// the chain; what is left goes to the id matching.
		if (HandleDisconnectReply(value)) return;
		if (HandleConnectionReply(value)) return;
		if (HandleJobReply(value)) return;
		int id = (int)N(value, "id"); string error = S(value, "error");
		// checkID and speedID are checked against 0 first, because a reply with id 0 would
		// otherwise match an idle check or speed test.
		if (checkID != 0 && id == checkID) { checkID = 0; check.Enabled = true; diagnostic.Text = error != "" ? error : "Сервер ответил · ключ доступа принят"; if (error == "" && !accountAdmin) RefreshIdentity(false); }
		else if (speedID != 0 && id == speedID) { speedID = 0; if (error != "") { lastSpeedError=error; speedStatus.Text = error; ShowError(error); } }
		else if (error != "") ShowError(error);
	});
            } catch { SafeUI(delegate { detail.Text = "Не удалось прочитать состояние ядра"; }); }
        }

        /// <summary>
        /// Redraws the dashboard from one snapshot. Connecting, connected, degraded and stopping
        /// count as active, and the speed state from RenderSpeed also decides which controls are
        /// locked.
        /// </summary>
        void Render(Dictionary<string,object> s)
        {
            if (!preview) Text = "NOx > · " + Program.ApplicationVersion;
            string state = S(s,"state");
            bool active = state=="connecting" || state=="connected" || state=="degraded" || state=="stopping";
	bool probing = RenderSpeed(s, active);
	// A terminal state clears any pending disconnect request.
	if (state=="disconnected" || state=="error") disconnectRequest=0;
	// Disconnect stays disabled while stopping so the request is not sent twice.
	disconnect.Enabled = active && state!="stopping";
	// Connection fields are locked while a session is active or a speed probe runs, so saved
	// settings cannot change under a running engine.
	foreach (Control control in new Control[] { endpoint, token, bootstrap, listen, ca, mode, tcpRecovery })
		control.Enabled = !active && !probing;
	UpdatePacingControls();
	// Hours are computed apart from the TimeSpan so sessions of a day or more keep counting. For
	// example, 90061 seconds gives "25" plus ":01:01", which shows "25:01:01".
	upload.Text = Bytes(N(s,"uploaded")); download.Text = Bytes(N(s,"downloaded")); duration.Text = "Сеанс: " + ((long)N(s,"uptimeSeconds") / 3600).ToString("00") + TimeSpan.FromSeconds(N(s,"uptimeSeconds")).ToString("\\:mm\\:ss") + "    ·    Всего потоков: " + N(s,"opened");
	sessions.Text = "Активных потоков: TCP " + N(s,"activeTCP") + " · UDP " + N(s,"activeUDP") + "    ·    Ошибок открытия: " + N(s,"failed");
                directStats.Text = "Напрямую: ↑ " + Bytes(N(s,"directUploaded")) + " · ↓ " + Bytes(N(s,"directDownloaded")) + " · потоков " + N(s,"directFlows");
	// The check button is shown only for error or degraded states, or while a check is pending.
	// Its earlier result is hidden when a new connection starts.
	check.Visible = state=="error" || state=="degraded" || checkID != 0; if (state=="connecting") diagnostic.Visible=false;
	// Exclusion fields stay editable in every state, since their changes apply at the next
	// connection.
	foreach (Control context in new Control[] { bypassApps, bypassSites, tunDNS, allowLAN })
	context.Enabled = true;
        // While a diagnosis is pending the button stays disabled as set by StartDiagnosis.
        if (checkID == 0) check.Enabled = !preview && !probing;
	SampleLab(s);
	RenderOverview(s, active, probing);
        // The history list is rebuilt only when the serialized history differs from the last one
        // shown, so identical snapshots do not clear and refill the list.
        if (s.ContainsKey("history")) {
            string rawHistory = new JavaScriptSerializer().Serialize(s["history"]);
            if (rawHistory != lastHistory) {
                lastHistory = rawHistory;
                history.BeginUpdate(); history.Items.Clear();
                var events = new List<Dictionary<string,object>>();
                foreach (object item in (System.Collections.IEnumerable)s["history"]) events.Add((Dictionary<string,object>)item);
                // The entries are reversed so the last entry in the snapshot appears at the top of
                // the list.
                events.Reverse();
                foreach (Dictionary<string,object> e in events) {
                    string level=S(e,"level");
                    var row = new ListViewItem(LocalTime(S(e,"time")));
                    // "error" and "warning" get their own labels and every other level reads as a
                    // plain event; only errors are coloured.
                    row.SubItems.Add(level=="error"?"Ошибка":level=="warning"?"Внимание":"Событие"); row.SubItems.Add(S(e,"message"));
                    if (level=="error") row.ForeColor = TerminalTheme.Error;
                    history.Items.Add(row);
                }
                history.EndUpdate();
            }
        }
}

    /// <summary>
    /// If innerTCP is missing or is not a dictionary, the "as" cast gives null and a one-line
    /// placeholder is returned. Otherwise every counter is listed, and the text ends with a blank
    /// line so the next block is set apart.
    /// </summary>
    string InnerTCPText(Dictionary<string,object> state)
    {
        Dictionary<string,object> tcp = state.ContainsKey("innerTCP") ? state["innerTCP"] as Dictionary<string,object> : null;
        if (tcp == null) return "Внутренний TCP: счётчики gVisor пока недоступны." + Environment.NewLine;
        return "Внутренний TCP: gVisor ↔ приложения, с начала TUN-сеанса" + Environment.NewLine +
            "Режим восстановления: " + S(tcp, "recoveryMode") + Environment.NewLine +
            "Сегментов: отправлено " + N(tcp, "segmentsSent") +
            ", получено " + N(tcp, "segmentsReceived") + Environment.NewLine +
            "Повторных передач: " + N(tcp, "retransmits") +
            "; быстрых повторов: " + N(tcp, "fastRetransmits") +
            "; тайм-аутов: " + N(tcp, "timeouts") + Environment.NewLine +
            "Ошибок checksum: " + N(tcp, "checksumErrors") +
            "; неверных сегментов: " + N(tcp, "invalidSegments") + Environment.NewLine +
            "Ошибок отправки: " + N(tcp, "segmentSendErrors") +
            "; отброшено без буфера: " + N(tcp, "txNoBufferDrops") + Environment.NewLine +
            "Ложных восстановлений TCP: " + N(tcp, "spuriousRecovery") +
            "; DSACK-сегментов: " + N(tcp, "dsackSegments") + Environment.NewLine +
            "Ожиданий очереди: " + N(tcp, "linkQueueWaits") +
            "; ожиданий буфера Wintun: " + N(tcp, "wintunRingFullWaits") + Environment.NewLine +
            "Ошибок Wintun: чтение " + N(tcp, "wintunReadErrors") +
            ", запись " + N(tcp, "wintunWriteErrors") + Environment.NewLine +
            "Неверных IP-пакетов: " + N(tcp, "ipMalformed") +
            "; максимальный принятый пакет: " + N(tcp, "maxReadPacketSize") + " байт" + Environment.NewLine +
            "Сбросов TCP: отправлено " + N(tcp, "resetsSent") +
            ", получено " + N(tcp, "resetsReceived") + Environment.NewLine +
            "Это не счётчики внешнего TCP к VPS. Обновлено: " + LocalTime(S(tcp, "at")) +
            Environment.NewLine + Environment.NewLine;
    }

    /// <summary>
    /// Returns an empty string when transportPool is missing or not a dictionary, so the caller can
    /// append it without a check. Any refreshEnabled value other than the text "True" reads as
    /// disabled.
    /// </summary>
    string PoolText(Dictionary<string, object> state)
    {
        var pool = state.ContainsKey("transportPool") ? state["transportPool"] as Dictionary<string, object> : null;
        if (pool == null) return "";
        return "Обновление остывших транспортов: " + (S(pool, "refreshEnabled") == "True" ? "включено" : "отключено") + "; обновлено: " + N(pool, "refreshes") + "; отложено: " + N(pool, "refreshDeferred") + Environment.NewLine +
               "Транспортов для новых потоков: " + N(pool, "currentEntries") + "; сохраняют старые потоки: " + N(pool, "drainingEntries") + " / " + N(pool, "maxDraining") + Environment.NewLine +
               "Порог остывания: " + N(pool, "coldAfterSeconds") + " с; окно HTTP/2 клиента: " + Bytes(N(pool, "http2StreamWindowBytes")) + " на поток, " + Bytes(N(pool, "http2ConnectionWindowBytes")) + " на соединение" + Environment.NewLine;
    }
    }
}

/*
 * Drives the client window's connection overview, its unsaved-edit tracking, the update offer, and
 * the HTTP/2 lab page that only admin accounts see. Status dictionaries go through RenderOverview
 * and SampleLab. SampleLab compares failure counters with the previous sample, kept in fields, and
 * starts a capture when they rise. PollSockets queues lab-sample jobs and drops any reply that
 * arrives after telemetryGeneration has changed. GrantLabAccess derives labDir and has to run
 * before any lab action can write. ResetLabAccess reverses it and bumps labIdentity so that
 * comparison callbacks already in flight discard their results. Each lab run is stored in a run-*
 * folder with a summary.txt, which ReloadLabHistory lists newest first.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Security.Principal;
using System.Windows.Forms;

namespace BelsaNo
{
    internal sealed partial class ClientWindow : Form
    {
        /// <summary>
        /// A pending disconnect request overrides the reported state with "stopping". The button is
        /// redrawn only when its state actually changes. While reconnectConfig is set, the button
        /// always reads as disconnect and stays enabled (outside preview). Otherwise it is disabled
        /// while stopping, enabled while active, and when idle it is enabled only if no update,
        /// speed test, check (checkID zero) or queued connection request is pending.
        /// </summary>
        private void RenderPowerButton(string state, bool testing)
        {
            if (disconnectRequest != 0) state = "stopping";
            var active = state == "connected" || state == "connecting" ||
                state == "degraded" || state == "stopping";
            connect.Text = reconnectConfig != null ? "Отключиться"
                : state == "stopping" ? "Отключение…"
                : active ? "Отключиться" : "Подключиться";
            connect.AccessibleName = connect.Text + " VPN";
            // connect must have been created as a TerminalPowerButton, or this cast throws
            // InvalidCastException.
            var button = (TerminalPowerButton)connect;
            if (button.State != state)
            {
                button.State = state;
                button.Invalidate();
            }
            connect.BackColor = TerminalTheme.Panel;
            connect.ForeColor = accent;
            connect.Enabled = !preview && (reconnectConfig != null ||
                (state != "stopping" && (active || (!updateBusy && !testing &&
                checkID == 0 && connectionRequests.Count == 0))));
        }
/// <summary>
/// Refreshes the overview from one status dictionary. The order at the end matters: settingsLocked
/// has to be set before RefreshSaveState, which reads it to decide whether the save buttons are
/// enabled.
/// </summary>
private void RenderOverview(Dictionary<string, object> s, bool busy, bool testing)
        {
            var state = S(s, "state");
            RenderPowerButton(state, testing);
            // The rate is multiplied by 8 and divided by 1,000,000 to show megabits per second, so
            // 1,250,000 becomes "10.0 Мбит/с".
            uploadRate.Text = (N(s, "uploadRate") * 8 / 1000000.0).ToString("0.0") +
                " Мбит/с";
            downloadRate.Text = (N(s, "downloadRate") * 8 / 1000000.0).ToString("0.0") +
                " Мбит/с";
            // A local inline error wins over the status detail. The server detail is shown only in
            // the error or degraded state, and the label hides itself when the text is empty.
            detail.Text = inlineError != "" ? inlineError : state == "error" ||
                state == "degraded" ? S(s, "detail") : "";
            detail.Visible = detail.Text.Length > 0;
            var sp = s.ContainsKey("speed") ? Dict(s["speed"]) :
                new Dictionary<string, object>();
            // Priority order is live test progress, then a speed error, then the last stored
            // result. If none of these applies, overviewResult keeps its previous text.
            if (testing)
            {
                var p = sp.ContainsKey("progress") ? Dict(sp["progress"]) :
                    new Dictionary<string, object>();
                overviewResult.Text = (S(p, "phase") == "upload" ? "Отдача" : "Загрузка") +
                    " · " + N(p, "mbps").ToString("0.0") + " Мбит/с";
            }
            else if (S(sp, "error") != "")
            {
                overviewResult.Text = S(sp, "error");
            }
            else if (sp.ContainsKey("results"))
            {
                Dictionary<string, object> r = null;
                // Each pass overwrites r, so only the final entry of results is shown. An empty
                // list leaves r null and clears the text.
                foreach (object o in (IEnumerable)sp["results"]) r = Dict(o);
                overviewResult.Text = r == null ? "" : SpeedPair(r);
            }
            connectionTesting = testing;
            AdvanceReconnect(state);
            RenderTerminalOverview(s);
            settingsLocked = busy ? true : testing;
            RefreshSaveState();
            UpdateTray(state);
}

        /// <summary>
        /// Turns any edit control into a comparable string. Checkboxes give "True"/"False",
        /// numerics use the invariant culture so the snapshot does not depend on locale, and combos
        /// use the selected index rather than the display text.
        /// </summary>
        private string FieldValue(Control field)
        {
            var box = field as CheckBox;
            if (box != null) return box.Checked.ToString();
            var numeric = field as NumericUpDown;
            if (numeric != null)
                return numeric.Value.ToString(CultureInfo.InvariantCulture);
            var combo = field as ComboBox;
            if (combo != null) return combo.SelectedIndex.ToString();
            return field.Text;
        }

        /// <summary>
        /// Stores each field's current value as the saved baseline and wires its change event to
        /// RefreshSaveState, so edits are highlighted and the Save buttons respond as the user
        /// types.
        /// </summary>
        private void InitEditingFeedback()
        {
            var fields = new Control[] { endpoint, token, bootstrap, listen, ca,
                mode, transportMode, transportConnections, refreshColdTransports,
                tcpRecovery, pacingMode, downloadBudgetMbps, pacingMbps, bypassApps, bypassSites,
                tunDNS, allowLAN, startWithWindows, autoConnectOnLaunch };
for (var index = 0; index < fields.Length; index++)
            {
                // field is declared inside the loop body, so each handler closes over its own
                // control and not over the last one in the array.
                var field = fields[index];
                savedFields[field] = FieldValue(field);
                var box = field as CheckBox;
                var numeric = field as NumericUpDown;
                var combo = field as ComboBox;
                if (box != null)
                    box.CheckedChanged += delegate { RefreshSaveState(); };
                else if (numeric != null)
                    numeric.ValueChanged += delegate { RefreshSaveState(); };
                else if (combo != null)
                    combo.SelectedIndexChanged += delegate { RefreshSaveState(); };
                else
                    field.TextChanged += delegate {
                        // Text changes made while bypassSites reports Highlighting are ignored, so
                        // they do not trigger a save-state refresh.
                        if (field == bypassSites && bypassSites.Highlighting) return;
                        RefreshSaveState();
                    };
            }
            RefreshSaveState();
}

        /// <summary>
        /// Marks the current form contents as saved. It stops pending save timers, re-snapshots
        /// every tracked field, clears inline and footer errors, and then refreshes the dependent
        /// hints.
        /// </summary>
        private void AcceptChanges()
        {
            if (networkSaveTimer != null) networkSaveTimer.Stop();
            networkSaveFailed = false;
            if (appsSaveTimer != null) appsSaveTimer.Stop();
            // The keys are copied into a list first so the loop does not enumerate the dictionary
            // it is writing to.
            foreach (var field in new List<Control>(savedFields.Keys))
                savedFields[field] = FieldValue(field);
            SetAppsSavedHint();
inlineError = "";
            if (footer != null) footer.Text = "";
            RefreshSaveState();
            RequestSiteValidation();
            RefreshNetworkHint();
            
        }

        /// <summary>
        /// Compares every field with its saved snapshot and recolors it: checkboxes change their
        /// text color, other controls change their background.
        /// </summary>
        private void RefreshSaveState()
        {
            bool changed = false, networkChanged = false;
            foreach (var item in savedFields)
            {
                var different = item.Value != FieldValue(item.Key);
                // Network exclusion fields and bypassApps never count toward changed, so edits to
                // them alone do not enable the Save buttons.
                if (IsNetworkExclusionField(item.Key)) networkChanged |= different;
                else if (item.Key != bypassApps) changed |= different;
                if (item.Key is CheckBox)
                    item.Key.ForeColor = different ? accent : ink;
                else
                    item.Key.BackColor = different ? TerminalTheme.Selection : TerminalTheme.Panel;
            }
            foreach (var button in saveButtons)
            {
                button.Text = changed ? "Сохранить" : "Сохранено ✓";
                button.BackColor = TerminalTheme.Panel;
                button.ForeColor = changed ? accent : muted;
                // A locked state (busy or testing) still allows saving when
                // OnlyStartupFieldsChanged reports that only startup options differ.
                button.Enabled = changed && (!settingsLocked || OnlyStartupFieldsChanged());
            }
            RefreshReconnectState();
        }

        /// <summary>
        /// Every Save button is registered in saveButtons so RefreshSaveState updates all copies
        /// together. Save failures are shown through ShowError instead of escaping the click
        /// handler.
        /// </summary>
        private Button SaveButton()
        {
            var button = ActionButton("Сохранить", true);
            saveButtons.Add(button);
            button.Click += delegate {
                try { SaveSettings(); } catch (Exception ex) { ShowError(ex.Message); }
            };
            return button;
        }
/// <summary>
/// Does nothing until the overview panel exists. The install button needs an offered version, no
/// update in progress and no preview mode.
/// </summary>
private void RefreshOverviewUpdateOffer()
        {
            if (overviewUpdatePanel == null) return;
            overviewUpdatePanel.Visible = updateAvailable;
            overviewUpdateLabel.Text = updateBusy ?
                "Подготовка обновления…" : "Доступна версия " + offeredVersion;
            overviewUpdateButton.Text = updateBusy ? "Подготовка…" : "Скачать и установить";
            overviewUpdateButton.Enabled = updateAvailable && !updateBusy && !preview;
        }
/// <summary>
/// Clears updateBusy first so the check button is usable again whatever the outcome. On error it
/// withdraws the offer and leaves the release notes and download button as they were.
/// </summary>
private void ApplyUpdateCheckResult(Dictionary<string, object> data, string error)
        {
            updateBusy = false;
            updateCheck.Enabled = true;
            if (error != "")
            {
                updateAvailable = false;
                updateStatus.Text = error;
                RefreshOverviewUpdateOffer();
                return;
            }
            // A successful result must contain both "manifest" and "available". A missing key
            // throws KeyNotFoundException out of this method.
            var manifest = Dict(data["manifest"]);
            updateAvailable = Convert.ToBoolean(data["available"]);
            offeredVersion = S(manifest, "version");
            updateStatus.Text = "Установлена " + Program.ApplicationVersion +
                (updateAvailable ? " · Доступна " + offeredVersion : " · Актуальная версия");
            releaseNotes.Text = S(manifest, "notes");
            downloadUpdate.Enabled = updateAvailable;
            RefreshOverviewUpdateOffer();
        }

        /// <summary>
        /// Builds a single-column table: five auto-sized rows for the caption, checkbox, buttons,
        /// status and counters, then the history list and report box split 40/60. Controls fill the
        /// rows in the order they are added.
        /// </summary>
        private void BuildLab()
        {
            var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1,
                RowCount = 7 };
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
            table.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
            table.Controls.Add(Caption("Наблюдение за HTTP/2"));
            // Checked is set in the initializer, before the handler is attached, so the default
            // does not trigger a write.
            observeLab = new FieldCheckBox { Text = "Записывать сбои автоматически",
                AutoSize = true, Checked = true };
// Toggling observation discards the socket timeline, buffered samples and session. With labSession
// empty, the next SampleLab call treats the connection as a new session and resets its counters.
// The choice is persisted as "1" or "0", except while GrantLabAccess is loading it, so the value
// just read is not written back.
observeLab.CheckedChanged += delegate {
                ClearSocketTimeline();
                labSamples.Clear();
                labSession = "";
                if (!loadingLabPreferences && accountAdmin && labDir != "")
                {
                    try
                    {
                        Directory.CreateDirectory(labDir);
                        WriteSettingsAtomically(Path.Combine(labDir, "observe.txt"),
                            System.Text.Encoding.UTF8.GetBytes(observeLab.Checked ? "1" : "0"));
                    }
                    catch (Exception ex) { labStatus.Text = "Не удалось сохранить настройку · " + ex.Message; }
                }
            };
            table.Controls.Add(observeLab);
var lab = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            // The lab buttons start disabled. SampleLab enables them once an HTTP/2 connection is
            // active.
            captureLab = ActionButton("Снять срез", true);
            captureLab.Enabled = false;
            captureLab.Click += delegate { CaptureLab("Ручная проверка", false); };
            lab.Controls.Add(captureLab);
            compareCapacity = ActionButton("Сравнить 256 / 512 потоков", false);
            compareCapacity.Enabled = false;
            compareCapacity.Click += delegate { CompareLab(false); };
            lab.Controls.Add(compareCapacity);
            compareConnections = ActionButton("Сравнить 1 / 2 TCP", false);
            compareConnections.Enabled = false;
            compareConnections.Click += delegate { CompareLab(true); };
            lab.Controls.Add(compareConnections);
            var open = ActionButton("Открыть журналы", false);
            open.Click += delegate {
                if (!accountAdmin || labDir == "") return;
                // The folder is created first so Explorer opens an existing path, and it is quoted
                // so spaces in it survive as a single argument.
                try { Directory.CreateDirectory(labDir); Process.Start("explorer.exe", "\"" + labDir + "\""); }
                catch (Exception ex) { labStatus.Text = ex.Message; }
            };
            lab.Controls.Add(open);
            table.Controls.Add(lab);
            labStatus = Caption("Для проверки подключитесь по HTTP/2.");
            table.Controls.Add(labStatus);
            labFailureCounts = Caption("");
            labFailureCounts.Visible = false;
            table.Controls.Add(labFailureCounts);
            labHistory = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
            table.Controls.Add(labHistory);
            labSummary = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Vertical };
            labHistory.SelectedIndexChanged += delegate { ShowLabReport(); };
            table.Controls.Add(labSummary);
            labPage.Controls.Add(table);
        }

        /// <summary>
        /// Runs a server-side comparison for the current lab session. The guard allows only one
        /// comparison at a time and requires an active session.
        /// </summary>
        private void CompareLab(bool connections)
        {
            if (!accountAdmin || comparingCapacity || labSession == "") return;
            // labDir, labSession and labIdentity are captured now so the result is written for the
            // session that started the run. The identity check in the callback drops results if
            // access was reset meanwhile.
            var directory = labDir; var sessionForReport = labSession; var identity = labIdentity;
            comparingCapacity = true;
            compareCapacity.Enabled = false; compareConnections.Enabled = false;
            var button = connections ? compareConnections : compareCapacity;
            var title = button.Text; button.Text = "Идёт сравнение…";
            // finish restores the button title and clears the busy flag. It runs both in the
            // callback and when Job throws synchronously, so the flag cannot stay set. SampleLab
            // re-enables the buttons afterwards.
            Action finish = delegate { comparingCapacity = false; button.Text = title; };
            try
            {
                Job(connections ? "lab-connections" : "lab-capacity", new Dictionary<string, object> {
                    { "session", labSession }
                }, true, delegate(Dictionary<string, object> data, string error)
                {
                    finish();
                    if (!accountAdmin || identity != labIdentity) return;
                    try
                    {
// The first line of summary.txt becomes the entry title in ReloadLabHistory.
var lines = new List<string> { DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") +
                            " · HTTP/2 Test · " + (connections ? "1 / 2 TCP" : "256 / 512") };
                        lines.Add(connections
                            ? "Лимит 512 потоков, два потока загрузки по 32 МиБ, общий бюджет 250 Мбит/с."
                            : "248 удерживаемых потоков, 3 серии по 32 запроса, файл 32 МиБ, бюджет 250 Мбит/с.");
                        // If rows is missing or null, the report keeps only the header lines plus
                        // any error line.
                        if (data != null && data.ContainsKey("rows") && data["rows"] != null)
                            foreach (object o in (IEnumerable)data["rows"])
                            {
                                var row = Dict(o);
                                if (connections)
                                    lines.Add("Пара " + S(row, "Pair") + " · TCP-сокетов " + S(row, "ActualSockets") +
                                        " · " + N(row, "Seconds").ToString("0.00") +
                                        " с · " + N(row, "DownloadMbps").ToString("0.0") + " Мбит/с");
                                else
                                    lines.Add(S(row, "Limit") + " потоков · HTTP 503: " + S(row, "HTTP503") + "/" + S(row, "Attempts") +
                                        " · p95 успешных: " + (N(row, "Success") > 0 ? N(row, "P95MS").ToString("0.0") + " мс" : "—") +
                                        " · скачивание: " + N(row, "DownloadMbps").ToString("0.0") + " Мбит/с");
                            }
                        if (error != "") lines.Add("Сравнение не завершилось · " + error);
                        var prefix = connections ? "connections" : "capacity";
                        // The UTC timestamp down to milliseconds, with fixed-width fields, makes
                        // an ordinal sort of run-* names chronological. The suffix tells the two
                        // comparison kinds apart.
                        var directoryName = Path.Combine(directory, "run-" +
                            DateTime.UtcNow.ToString("yyyy-MM-dd_HH-mm-ss-fff") + "Z-" + prefix);
                        Directory.CreateDirectory(directoryName);
                        // The JSON report stores the raw job data, which may be null, together
                        // with the error text and the session it belongs to.
                        var report = new Dictionary<string, object> {
                            { "version", Program.ApplicationVersion }, { "session", sessionForReport },
                            { "error", error }, { "results", data } };
                        WriteSettingsAtomically(Path.Combine(directoryName, prefix + ".json"),
                            System.Text.Encoding.UTF8.GetBytes(json.Serialize(report)));
                        WriteSettingsAtomically(Path.Combine(directoryName, "summary.txt"),
                            System.Text.Encoding.UTF8.GetBytes(string.Join(Environment.NewLine, lines)));
                        ReloadLabHistory();
                    }
                    catch (Exception ex) { labStatus.Text = ex.Message; }
                });
            }
            catch (Exception ex) { finish(); labStatus.Text = ex.Message; }
        }

        /// <summary>
        /// Index 3 is the "HTTP/2 Test" item that GrantLabAccess appends. While restoreLabTransport
        /// is still pending and the combo sits on index 0, the value stays "http2-test" until
        /// access is granted and index 3 is selected. Indices 1 and 2 map to "udp-v14", and
        /// anything else maps to "http2".
        /// </summary>
        private string LabTransportValue()
        {
            if ((restoreLabTransport && transportMode.SelectedIndex == 0) ||
                (accountAdmin && transportMode.SelectedIndex == 3)) return "http2-test";
            return transportMode.SelectedIndex == 1 || transportMode.SelectedIndex == 2 ? "udp-v14" : "http2";
        }

        /// <summary>
        /// Revokes the lab for the current account. Bumping labIdentity makes pending comparison
        /// callbacks discard their results, and every session and sample buffer is emptied.
        /// </summary>
        private void ResetLabAccess()
        {
            ClearSocketTimeline();
            labIdentity++; labDir = ""; labSession = ""; labSamples.Clear(); labBusy = false; restoreLabTransport = false;
            pendingLabAutoConnect = false;
            if (labPage == null) return;
            if (tabs.TabPages.Contains(labPage)) tabs.TabPages.Remove(labPage);
            if (transportMode != null && transportMode.Items.Count > 3)
            {
                // Moving the selection to index 0 before removing the test item keeps the combo on
                // a real transport instead of leaving it with no selection.
                if (transportMode.SelectedIndex == 3) transportMode.SelectedIndex = 0;
                transportMode.Items.RemoveAt(3);
            }
            if (labHistory != null)
            {
                labHistory.Items.Clear(); labSummary.Clear();
                captureLab.Enabled = false;
                labFailureCounts.Visible = false;
            }
        }

        /// <summary>
        /// Sets up the lab only on the first call, while the tab is absent. A pending automatic
        /// connect is still honoured on later calls.
        /// </summary>
        private void GrantLabAccess()
        {
            if (!tabs.TabPages.Contains(labPage))
            {
                using (var sha = SHA256.Create())
                {
                    // The folder name is the first 12 bytes of the SHA-256 of the trimmed endpoint
                    // and token, written as 24 hex characters. Each endpoint/token pair gets its
                    // own folder without the token appearing in the path.
                    var identity = endpoint.Text.Trim() + "\n" + token.Text.Trim();
                    var hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(identity));
                    labDir = Path.Combine(dataDir, "NOx Lab", BitConverter.ToString(hash, 0, 12).Replace("-", ""));
                }
                loadingLabPreferences = true;
                try
                {
                    try
                    {
                        var observe = Path.Combine(labDir, "observe.txt");
                        // Observation stays on unless observe.txt exists and contains exactly "0".
                        // A read error leaves the checkbox as it was and shows the message.
                        observeLab.Checked = !File.Exists(observe) || File.ReadAllText(observe) != "0";
                    }
                    catch (Exception ex) { labStatus.Text = ex.Message; }
                }
                finally { loadingLabPreferences = false; }
                transportMode.Items.Add("HTTP/2 Test");
                if (restoreLabTransport)
                {
                    transportMode.SelectedIndex = 3; restoreLabTransport = false;
                    // The snapshot is refreshed after restoring index 3, so the restored transport
                    // does not show as an unsaved edit.
                    savedFields[transportMode] = FieldValue(transportMode);
                }
                tabs.TabPages.Add(labPage); ReloadLabHistory();
            }
            if (pendingLabAutoConnect)
            {
                pendingLabAutoConnect = false; StartupConnect();
            }
        }

        /// <summary>
        /// Lists up to 100 runs, newest first, by walking the ordinally sorted run-* folders
        /// backwards and skipping folders without a summary. An empty labDir fails the Exists check
        /// and leaves the list empty.
        /// </summary>
        private void ReloadLabHistory()
        {
            labHistory.Items.Clear(); labSummary.Clear();
            if (!Directory.Exists(labDir)) return;
            try
            {
            var directories = Directory.GetDirectories(labDir, "run-*");
            Array.Sort(directories, StringComparer.Ordinal);
            for (var index = directories.Length - 1; index >= 0 && labHistory.Items.Count < 100; index--)
            {
                var path = Path.Combine(directories[index], "summary.txt");
                if (!File.Exists(path)) continue;
                using (var reader = File.OpenText(path))
                    labHistory.Items.Add(new LabHistoryItem { Directory = directories[index],
                        Title = reader.ReadLine() ?? Path.GetFileName(directories[index]) });
            }
            // Selecting the first item raises SelectedIndexChanged, which loads that report
            // through ShowLabReport.
            if (labHistory.Items.Count > 0) labHistory.SelectedIndex = 0;
            }
            catch (IOException ex) { labStatus.Text = ex.Message; }
            catch (UnauthorizedAccessException ex) { labStatus.Text = ex.Message; }
        }

        /// <summary>
        /// Loads the selected run's summary into the report box. Read failures are shown in the box
        /// itself rather than raised.
        /// </summary>
        private void ShowLabReport()
        {
            if (!accountAdmin || labHistory.SelectedItem == null) return;
            try
            {
                labSummary.Text = File.ReadAllText(Path.Combine(((LabHistoryItem)labHistory.SelectedItem).Directory,
                    "summary.txt"), System.Text.Encoding.UTF8);
            }
            catch (IOException ex) { labSummary.Text = ex.Message; }
            catch (UnauthorizedAccessException ex) { labSummary.Text = ex.Message; }
        }

        /// <summary>
        /// Bumping telemetryGeneration invalidates any lab-sample reply still in flight. Clearing
        /// pollingSockets and nextSocketPoll lets the next PollSockets call start at once.
        /// </summary>
        private void ClearSocketTimeline()
        {
            telemetryGeneration++;
            socketSamples.Clear();
            pollingSockets = false;
            nextSocketPoll = 0;
            reportedWait = "";
        }

        /// <summary>
        /// Drops samples at least 60 s old from the front, which relies on the queue being in
        /// clockMS order. With now at 125000, a sample taken at 65000 is exactly 60000 old and is
        /// removed.
        /// </summary>
        private void TrimSocketTimeline(long now)
        {
            while (socketSamples.Count > 0 && now - N(socketSamples.Peek(), "clockMS") >= 60000)
                socketSamples.Dequeue();
        }

        /// <summary>
        /// Allows at most one lab-sample request in flight and starts them at least 2 s apart.
        /// </summary>
        private void PollSockets(long now)
        {
            if (preview || pollingSockets || now < nextSocketPoll) return;
            pollingSockets = true; nextSocketPoll = now + 2000;
            var generation = telemetryGeneration;
            try
            {
                Job("lab-sample", new Dictionary<string, object> { { "session", labSession } },
                    true, delegate(Dictionary<string, object> data, string error)
                {
                    // A stale reply returns without touching pollingSockets, because
                    // ClearSocketTimeline has already reset it for the new generation.
                    if (generation != telemetryGeneration) return;
                    pollingSockets = false;
                    var completed = labClock.ElapsedMilliseconds;
                    // clockMS records when the request started and rpcMS how long the round trip
                    // took. The timeline is trimmed against the completion time.
                    data["clockMS"] = now;
                    data["rpcMS"] = completed - now;
                    if (error != "") data["error"] = error;
                    TrimSocketTimeline(completed);
                    socketSamples.Enqueue(data);
                    if (!Flag(data, "supported"))
                    {
                        // When socket sampling is unsupported, polling backs off to 30 s after
                        // this reply.
                        nextSocketPoll = completed + 30000;
                        if (!labBusy) labStatus.Text = S(data, "error");
                        return;
                    }
                    if (!data.ContainsKey("wait")) return;
                    var wait = Dict(data["wait"]);
                    // Waits under 5 s clear the reported key, so a later long wait on the same
                    // flow and kind is reported again. A wait of 5 s or more is reported only once
                    // per flow/kind key, and only outside the automatic-capture cooldown.
                    if (N(wait, "ms") < 5000)
                    {
                        reportedWait = ""; return;
                    }
                    var key = S(wait, "flow") + "/" + S(wait, "kind");
                    if (!labBusy && completed >= nextAutomatic && reportedWait != key)
                    {
                        reportedWait = key;
                        CaptureLab(S(wait, "kind") == "open" ?
                            "VPS не ответил на открытие TCP-потока за 5 с" :
                            "Чтение TCP-потока ждёт данных более 5 с после отправки", false);
                    }
                });
            }
            catch (Exception ex) { pollingSockets = false; labStatus.Text = ex.Message; }
        }

        /// <summary>
        /// Called with each status update for admin accounts. It enables the lab buttons, detects
        /// incidents by comparing counters with the previous sample, and starts captures.
        /// </summary>
        private void SampleLab(Dictionary<string, object> s)
        {
            if (!accountAdmin) return;
            var state = S(s, "state");
            var pool = s.ContainsKey("transportPool") ?
                Dict(s["transportPool"]) : new Dictionary<string, object>();
            var transport = S(pool, "transport");
            // The lab counts as active only when connected or degraded over http2 or http2-test.
            // The comparison buttons additionally need the http2-test transport.
            var active = (state == "connected" || state == "degraded") &&
                (transport == "http2" || transport == "http2-test");
            captureLab.Enabled = active && !labBusy && !preview;
            compareCapacity.Enabled = active && transport == "http2-test" && !comparingCapacity && !preview;
            compareConnections.Enabled = compareCapacity.Enabled;
            if (!active)
            {
                if (labSession != "") ClearSocketTimeline();
                labSession = ""; labSamples.Clear(); labFailureCounts.Visible = false;
                if (!labBusy) labStatus.Text = "Для проверки подключитесь по HTTP/2 или HTTP/2 Test.";
                return;
            }
            var now = labClock.ElapsedMilliseconds;
            var startedAt = S(s, "startedAt");
            // A change in startedAt marks a new connection. Baselines and cooldowns are reset so
            // counters from an earlier session are not read as new failures.
            var newSession = labSession != startedAt;
            if (newSession)
            {
                ClearSocketTimeline();
                labSession = startedAt; labSamples.Clear();
                nextAutomatic = nextLocalIncident = sampleDue = nextNetworkCapture = 0;
                previousState = "";
                previousFlowFailures = null;
                previousDrops = previousSiteFailures = 0;
                pendingDrops = pendingSiteFailure = false;
            }
            // Sampling is throttled to about one pass every 950 ms of labClock.
            if (now < sampleDue) return;
            sampleDue = now + 950;
            var failed = N(s, "failed");
            var capacity = N(pool, "capacityFailures");
            var flowFailures = s.ContainsKey("flowFailures") ?
                Dict(s["flowFailures"]) : null;
            var drops = s.ContainsKey("labAdmission") ? N(Dict(s["labAdmission"]), "rejected") : 0;
            var siteFailures = N(s, "labSiteFailures");
            labFailureCounts.Visible = flowFailures != null;
            if (flowFailures != null)
                labFailureCounts.Text = "Ошибки открытия за сеанс · " +
                    FailureBreakdown(flowFailures, null);
            var detected = "";
            var localIncident = false;
            if (observeLab.Checked)
            {
                var sample = new Dictionary<string, object> { { "utc",
                    DateTime.UtcNow.ToString("o") }, { "clockMS", now } };
                // Rises in admission drops or site failures are latched until a network capture
                // consumes them, so an increase seen during a cooldown is not lost.
                pendingDrops |= drops > previousDrops;
                pendingSiteFailure |= siteFailures > previousSiteFailures;
                // Only these status keys are copied, and each sample is timestamped in both UTC
                // and labClock milliseconds. The buffer then keeps a 60 s window.
                foreach (var key in new[] { "state", "mode", "uptimeSeconds", "uploaded",
                    "downloaded", "uploadRate", "downloadRate", "opened", "failed",
                    "flowFailures", "labAdmission", "labSiteFailures", "unknownProcesses", "udpIPv6Unavailable",
                    "activeTCP", "activeUDP", "probeAt", "probeMS", "diagnostic",
                    "innerTCP", "transportPool", "downloadBudgetMbps", "pacingMbps" })
                    if (s.ContainsKey(key)) sample[key] = s[key];
                while (labSamples.Count > 0 && now - N(labSamples.Peek(), "clockMS") >= 60000)
                    labSamples.Dequeue();
                labSamples.Enqueue(sample);
                // A transition into degraded outranks the counter checks. On a new session the
                // counter comparison is skipped because the baselines are stale.
                if (state == "degraded" && previousState != "degraded")
                {
                    detected = "Не прошла проверка сервера";
                }
                else if (!newSession)
                {
                    var details = new List<string>();
                    if (capacity > previousCapacity)
                        details.Add("Туннель · сервер вернул HTTP 503");
                    if (flowFailures != null && previousFlowFailures != null)
                    {
                        var tunnel = N(flowFailures, "tunnel") > N(previousFlowFailures, "tunnel");
                        if (tunnel && details.Count == 0)
                            details.Add("Туннель · ошибка открытия потока");
                        // An incident counts as local only when the breakdown exists and neither a
                        // 503 increase nor a tunnel failure increase was found. The direct and DNS
                        // details added afterwards do not change that.
                        localIncident = details.Count == 0;
                        if (N(flowFailures, "direct") > N(previousFlowFailures, "direct"))
                            details.Add("Прямой маршрут · ошибка открытия по исключению");
                        // DNS failures are inferred only when beforeRoute failures grow faster
                        // than admission drops. Going from 10 to 14 (+4) while drops go from 3 to
                        // 5 (+2) adds the DNS detail.
                        if (N(flowFailures, "beforeRoute") - N(previousFlowFailures, "beforeRoute") > drops - previousDrops)
                            details.Add("До выбора маршрута · ошибка DNS-сопоставления");
                    }
                    else if (details.Count == 0 && failed > previousFailed)
                    {
                        details.Add("Ошибка открытия потока · маршрут неизвестен");
                    }
                    detected = string.Join(" / ", details);
                }
            }
            // Baselines are updated on every pass, even when not observing, so enabling
            // observation later does not flag counts that built up before.
            previousState = state; previousFailed = failed; previousCapacity = capacity;
            previousFlowFailures = flowFailures; previousDrops = drops;
            previousSiteFailures = siteFailures;
            if (!observeLab.Checked) pendingDrops = pendingSiteFailure = false;
            // Latched network causes are captured at most once a minute through
            // nextNetworkCapture, and take any detected incident along with them. Otherwise a
            // detected incident uses the cooldown that matches its kind, local or automatic.
            if (!labBusy && now >= nextNetworkCapture && (pendingDrops || pendingSiteFailure))
            {
                var causes = new List<string>();
                if (pendingDrops) causes.Add("TUN · исчерпан лимит соединений");
                if (pendingSiteFailure) causes.Add("Ошибка DNS или подключения к наблюдаемому сайту");
                if (detected != "") causes.Add(detected);
                nextNetworkCapture = now + 60000;
                pendingDrops = pendingSiteFailure = false;
                CaptureLab(string.Join(" / ", causes), localIncident);
            }
            else if (!labBusy && detected != "" && now >= (localIncident ? nextLocalIncident : nextAutomatic))
            {
                CaptureLab(detected, localIncident);
            }
            else if (!labBusy && labStatus.Text.StartsWith("Для проверки"))
            {
                // Replaces the "connect first" placeholder only while it is still shown, so a
                // capture or error message is not overwritten.
                labStatus.Text = "Подключено · " + transport;
            }
            if (observeLab.Checked && !labBusy) PollSockets(now);
        }
    }
}

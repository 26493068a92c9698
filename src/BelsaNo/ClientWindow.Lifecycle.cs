/*
 * Runs the client window's connection lifecycle and tray presence, and defines the custom-painted
 * controls and colour theme the window uses. The power toggle reads the latest snapshot and then
 * does one of three things: it cancels a scheduled reconnect, it sends a disconnect, or it issues
 * a connect. A disconnect's request id stays in disconnectRequest until a matching reply arrives,
 * and while it is set the tray shows "stopping". Startup runs once, either from the start handler
 * or from a BeginInvoke queued by SetVisibleCore when starting in the tray. Startup settings are
 * written atomically to settings.dat and rolled back if changing Windows autostart throws.
 * TerminalTheme.Apply walks the control tree recursively to recolour it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Drawing2D = System.Drawing.Drawing2D;

namespace BelsaNo {
    sealed partial class ClientWindow : Form {
        /// <summary>
        /// The order of checks decides the action. While a disconnect awaits its reply, nothing
        /// happens. A scheduled reconnect is cancelled and followed by a disconnect whatever the
        /// snapshot says. Only a state that is neither active nor stopping reaches the connect
        /// path. There the connect button is disabled before TryCommand, so a repeat call returns
        /// at the Enabled check until something re-enables it.
        /// </summary>
        void ToggleConnection() {
            if (preview || closing) return;
            // The state is taken with S from the deserialized snapshotJSON, not from
            // currentConnectionState.
            Dictionary<string, object> snap = json.Deserialize<Dictionary<string, object>>(snapshotJSON);
            string state = S(snap, "state");
            if (disconnectRequest != 0) return;
            if (reconnectConfig != null) {
                CancelReconnect();
                RequestDisconnect(state);
                return;
            }
            if (state == "stopping") return;
            // Runs only on the paths that go on to disconnect an active link or try a connect; the
            // earlier returns leave the inline error and footer untouched.
            inlineError = ""; footer.Text = "";
            if (state == "connected" || state == "connecting" || state == "degraded") {
                RequestDisconnect(state);
                return;
            }
            if (!connect.Enabled) return;
            connect.Enabled = false; TryCommand("connect");
        }
        /// <summary>
        /// A zero id from Send is treated as nothing sent, and then nothing is redrawn. With a
        /// non-zero id, UpdateTray reports "stopping" because disconnectRequest is now set, and the
        /// given state goes to RenderPowerButton unchanged.
        /// </summary>
        private void RequestDisconnect(string state) {
            disconnectRequest = Send("disconnect", null);
            if (disconnectRequest != 0) {
                RenderPowerButton(state, connectionTesting);
                UpdateTray(state);
            }
        }
        /// <summary>
        /// Returns true only for the reply whose id matches the pending disconnect, and false for
        /// any other reply or when none is pending. On an error it clears the pending id and
        /// redraws the button and tray from currentConnectionState, which removes the "stopping"
        /// look, then shows the error. A reply without an error leaves disconnectRequest set here.
        /// </summary>
        private bool HandleDisconnectReply(Dictionary<string, object> reply) {
            if (disconnectRequest == 0 || (int)N(reply, "id") != disconnectRequest) return false;
            string error = S(reply, "error");
            if (error != "") {
                disconnectRequest = 0;
                RenderPowerButton(currentConnectionState, connectionTesting);
                UpdateTray(currentConnectionState);
                ShowError(error);
            }
            return true;
        }
        /// <summary>
        /// Records the window state only when it is not minimized, so ShowMainWindow restores the
        /// last normal or maximized state. Leaving the taskbar before Hide leaves the tray as the
        /// way back.
        /// </summary>
        private void HideToTray() {
            if (WindowState != FormWindowState.Minimized) lastVisibleState = WindowState;
            ShowInTaskbar = false;
            Hide();
        }
        /// <summary>
        /// Does nothing once closing or disposed. trayClickTimer is stopped first so it is not left
        /// running once the window is shown again, and the remembered state is reapplied after the
        /// show.
        /// </summary>
        private void ShowMainWindow() {
            if (closing || IsDisposed) return;
            if (trayClickTimer != null) trayClickTimer.Stop();
            ShowInTaskbar = true;
            base.Show();
            WindowState = lastVisibleState;
            Activate();
            BringToFront();
        }
        /// <summary>
        /// exitRequested is set before Close so that code running during Close can see it.
        /// </summary>
        private void ExitApplication() {
            exitRequested = true;
            Close();
        }
        /// <summary>
        /// Same steps as ExitApplication: set exitRequested, then Close.
        /// </summary>
        private void CloseForUpdate() {
            exitRequested = true;
            Close();
        }
        /// <summary>
        /// Derives the displayed state with overrides. A pending disconnect becomes "stopping",
        /// then an exited engine outside preview becomes "error", which wins even over stopping.
        /// Example: "connected" with disconnectRequest 5 and an exited engine shows "Ошибка
        /// подключения" with the red icon.
        /// </summary>
        private void UpdateTray(string state) {
            if (trayIcon == null) return;
            if (disconnectRequest != 0) state = "stopping";
            if (!preview && engine != null && engine.HasExited) state = "error";
            bool active = state == "connected" || state == "connecting" || state == "degraded";
            string text = state == "connected" ? "Подключено" : state == "connecting" ? "Подключение…" :
                          state == "stopping" ? "Отключение…" :
                          state == "degraded" ? "Связь нестабильна" : state == "error" ? "Ошибка подключения" : "Отключено";
            // Only "connected" gets the green icon. The icon is reassigned only when it differs
            // from the current one.
            Icon desired = state == "connected" ? trayGreen : trayRed;
            if (trayIcon.Icon != desired) trayIcon.Icon = desired;
            trayIcon.Text = "NOx > " + Program.ApplicationVersion + " · " + text;
            trayStatus.Text = text;
            // Tray connect needs an idle, non-stopping state and an enabled main connect button.
            // Tray disconnect is enabled for an active non-stopping state, or whenever a reconnect
            // is scheduled, even when the state is idle.
            trayConnect.Enabled = !preview && !active && state != "stopping" && connect.Enabled;
            trayDisconnect.Enabled = !preview && ((active && state != "stopping") || reconnectConfig != null);
        }
        /// <summary>
        /// Each member is null-checked so this can run when some were never created. Setting
        /// Visible to false takes the icon out of the notification area before it is disposed.
        /// </summary>
        private void DisposeTray() {
            if (trayClickTimer != null) trayClickTimer.Dispose();
            if (trayIcon != null) { trayIcon.Visible = false; trayIcon.Dispose(); }
            if (trayMenu != null) trayMenu.Dispose();
            if (trayGreen != null) trayGreen.Dispose();
            if (trayRed != null) trayRed.Dispose();
            if (applicationIcon != null) applicationIcon.Dispose();
        }
        /// <summary>
        /// A zero ShowWindowMessage never matches. A matching message outside preview shows the
        /// window and is not passed on to base.
        /// </summary>
        protected override void WndProc(ref Message message) {
            if (Program.ShowWindowMessage != 0 && message.Msg == Program.ShowWindowMessage && !preview) {
                ShowMainWindow();
                return;
            }
            base.WndProc(ref message);
        }
        /// <summary>
        /// Adds the two startup checkboxes in order, with 12 px above the first, 12 px below the
        /// second and 8 px between them.
        /// </summary>
        private void BuildStartupSettings(TableLayoutPanel layout) {
            startWithWindows = new FieldCheckBox {
                Text = "Запускать вместе с Windows — в трее",
                AutoSize = true, Margin = new Padding(0, 12, 0, 4)
            };
            layout.Controls.Add(startWithWindows);
            autoConnectOnLaunch = new FieldCheckBox {
                Text = "Подключаться автоматически при запуске",
                AutoSize = true, Margin = new Padding(0, 4, 0, 12)
            };
            layout.Controls.Add(autoConnectOnLaunch);
        }
        /// <summary>
        /// In preview neither branch runs. Outside it, the autostart box is disabled for a
        /// non-installed executable, and it is read from WindowsAutostart only for an installed
        /// one. A read failure is reported and leaves Checked as it was. loadedAutostart becomes
        /// the baseline that PersistStartupSettings compares against.
        /// </summary>
        private void InitStartupSettings() {
            if (!preview && !WindowsAutostart.IsInstalledExecutable()) startWithWindows.Enabled = false;
            if (!preview && WindowsAutostart.IsInstalledExecutable()) {
                try { startWithWindows.Checked = WindowsAutostart.IsEnabled(); }
                catch (Exception ex) { ShowError("Не удалось проверить автозапуск: " + ex.Message); }
            }
            loadedAutostart = startWithWindows.Checked;
        }
        /// <summary>
        /// True when every saved field other than the two startup checkboxes still matches its
        /// current FieldValue, which includes an empty savedFields. One differing field returns
        /// false at once.
        /// </summary>
        bool OnlyStartupFieldsChanged() {
            foreach (KeyValuePair<Control, string> item in savedFields)
                if (item.Key != startWithWindows && item.Key != autoConnectOnLaunch && item.Value != FieldValue(item.Key))
                    return false;
            return true;
        }
        /// <summary>
        /// Writes a sibling file named file + ".pending-" + 32 hex digits, then swaps it in with
        /// File.Replace (no backup) when the target exists, or File.Move otherwise. The target
        /// therefore holds either the old or the new bytes. The finally block removes the pending
        /// file if writing or swapping failed; after success it no longer exists.
        /// </summary>
        static void WriteSettingsAtomically(string file, byte[] data) {
            string pending = file + ".pending-" + Guid.NewGuid().ToString("N");
            try {
                File.WriteAllBytes(pending, data);
                if (File.Exists(file)) File.Replace(pending, file, null);
                else File.Move(pending, file);
            } finally { if (File.Exists(pending)) File.Delete(pending); }
        }
        /// <summary>
        /// Keeps the old bytes first so they can be restored. If the write throws, nothing else
        /// runs.
        /// </summary>
        private void PersistStartupSettings(byte[] data) {
            string settingsFile = Path.Combine(dataDir, "settings.dat");
            byte[] previous = File.Exists(settingsFile) ? File.ReadAllBytes(settingsFile) : null;
            bool changedAutostart = startWithWindows.Checked != loadedAutostart;
            WriteSettingsAtomically(settingsFile, data);
            // The autostart change is applied only when the checkbox differs from loadedAutostart,
            // and never in preview. If it throws, the old file is restored, or deleted if none
            // existed, and the original exception is rethrown. A failure during restore is
            // swallowed.
            try {
                if (changedAutostart && !preview)
                    WindowsAutostart.SetEnabled(startWithWindows.Checked);
            } catch {
                try {
                    if (previous == null) File.Delete(settingsFile);
                    else WriteSettingsAtomically(settingsFile, previous);
                } catch { }
                throw;
            }
            // Updated only after both steps succeed, so a failed autostart change is attempted
            // again on the next save.
            loadedAutostart = startWithWindows.Checked;
        }
        /// <summary>
        /// The applicationStarted flag makes the first caller win, whether that is SetVisibleCore's
        /// queued call or StartClientHandler. Preview renders a fixed disconnected snapshot and
        /// starts nothing.
        /// </summary>
        private void StartClientOnce() {
            if (applicationStarted) return;
            applicationStarted = true;
            if (preview) {
                Render(new Dictionary<string, object> { { "state", "disconnected" }, { "detail", "Просмотр интерфейса" } });
                return;
            }
            LaunchEngine();
            RequestSiteValidation();
            RefreshIdentity(false);
            CheckUpdates(false);
            // After an update, auto-connect follows AutoConnectAfterUpdate only. Otherwise it
            // follows the checkbox. Example: AfterUpdate true and AutoConnectAfterUpdate false
            // means no connect even with the box checked. With restoreLabTransport set, the
            // connect is deferred through pendingLabAutoConnect instead.
            if (AutoConnectAfterUpdate || (!AfterUpdate && autoConnectOnLaunch.Checked)) {
                if (restoreLabTransport) {
                    pendingLabAutoConnect = true;
                    return;
                }
                StartupConnect();
            }
        }
        /// <summary>
        /// automaticStartupConnection is true only for the length of the TryCommand call and is
        /// reset in finally even on an exception, so code reached from that call can tell a startup
        /// connect from a user one.
        /// </summary>
        private void StartupConnect() {
            automaticStartupConnection = true;
            try { TryCommand("connect"); }
            finally { automaticStartupConnection = false; }
        }
        /// <summary>
        /// The first show request with StartInTray keeps the form hidden. A handle is created
        /// because BeginInvoke needs one, and StartClientOnce is queued for after the current
        /// message. Any later show request, or a first show without StartInTray, clears
        /// initialVisibility, so this path is taken at most once.
        /// </summary>
        protected override void SetVisibleCore(bool value) {
            if (value && initialVisibility && StartInTray) {
                initialVisibility = false;
                ShowInTaskbar = false;
                if (!IsHandleCreated) CreateHandle();
                BeginInvoke(new Action(StartClientOnce));
                base.SetVisibleCore(false);
                return;
            }
            if (value) initialVisibility = false;
            base.SetVisibleCore(value);
        }

        private void StartClientHandler(object sender, EventArgs e) {
            StartClientOnce();
        }
        /// <summary>
        /// ToString returns Title, so list controls holding these items display the title while
        /// Directory travels with it.
        /// </summary>
        private sealed class LabHistoryItem {
            public string Directory;
            public string Title;
            public override string ToString() { return Title; }
        }
    }
    /// <summary>
    /// Returning ClientRectangle as DisplayRectangle makes each page cover the whole client area
    /// with no room kept for tabs.
    /// </summary>
    sealed class TerminalTabs : TabControl {
        public override Rectangle DisplayRectangle { get { return ClientRectangle; } }
        // Mono raises ControlRemoved for the selected last page before it moves the selection, and
        // SelectedTab throws until it has; the event waits for that.
        protected override void OnControlRemoved(ControlEventArgs e) { if (SelectedIndex < TabCount) base.OnControlRemoved(e); else BeginInvoke(new Action(() => base.OnControlRemoved(e))); }
        /// <summary>
        /// Message 0x1328 is answered with result 1 and gets no default processing; every other
        /// message goes to base.
        /// </summary>
        protected override void WndProc(ref Message m) {
            if (m.Msg == 0x1328) { m.Result = new IntPtr(1); return; }
            base.WndProc(ref m);
        }
    }
    /// <summary>
    /// Double-buffered panel with 20 px padding that draws a one-pixel Line-coloured rule along its
    /// bottom edge after normal painting.
    /// </summary>
    internal sealed class TerminalPanel : Panel {
        internal TerminalPanel() {
            DoubleBuffered = true;
            Padding = new Padding(20);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (Pen pen = new Pen(TerminalTheme.Line))
                e.Graphics.DrawLine(pen, 0, Height - 1, Width, Height - 1);
        }
    }
    /// <summary>
    /// Hover and pressed state come from mouse events, and every change invalidates for a repaint.
    /// Subclasses change the look through FaceText, FaceInk, ClickSound and FaceColors.
    /// </summary>
    internal class TerminalButton : Button {
        bool hover, pressed;
        internal string NavigationIcon;
        internal bool NeedsAttention, Inset;
        internal TerminalButton() { ResizeRedraw = true; }
        protected virtual string FaceText { get { return Text; } }
        protected virtual Color FaceInk { get { return Enabled ? ForeColor : TerminalTheme.Muted; } }
        /// <summary>
        /// Buttons with a NavigationIcon play "nav", all others "key".
        /// </summary>
        protected virtual string ClickSound {
            get { return string.IsNullOrEmpty(NavigationIcon) ? "key" : "nav"; }
        }
        /// <summary>
        /// The top colour goes by precedence: sunk, then highlighted, then enabled, then disabled.
        /// Bottom and edge only tell sunk from raised.
        /// </summary>
        protected virtual void FaceColors(bool sunk, bool highlighted, out Color top, out Color bottom, out Color edge) {
            top = sunk ? TerminalTheme.Selection : highlighted ? TerminalTheme.BoltRim : Enabled ? TerminalTheme.CaseLight : TerminalTheme.Case;
            bottom = sunk ? TerminalTheme.Panel : TerminalTheme.Case;
            edge = sunk ? TerminalTheme.BoltRim : TerminalTheme.Line;
        }
        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }
        /// <summary>
        /// Only the left button sinks the face. Mouse up and loss of capture both clear it, so
        /// dragging off the button does not leave it drawn pressed.
        /// </summary>
        protected override void OnMouseDown(MouseEventArgs e) { pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnMouseCaptureChanged(EventArgs e) { pressed = false; Invalidate(); base.OnMouseCaptureChanged(e); }
        /// <summary>
        /// The sound plays before base.OnClick, so before any Click handlers run.
        /// </summary>
        protected override void OnClick(EventArgs e) { FieldAudio.Play(ClickSound); base.OnClick(e); }
        protected override void OnPaint(PaintEventArgs e) {
            // Climbs past ancestors whose BackColor has zero alpha and clears with the first one
            // that has any alpha, or with Background if there is none. Controls that Apply made
            // Transparent are skipped this way.
            Control backdrop = Parent;
            while (backdrop != null && backdrop.BackColor.A == 0) backdrop = backdrop.Parent;
            e.Graphics.Clear(backdrop == null ? TerminalTheme.Background : backdrop.BackColor);
            // Below 6x8 pixels only the backdrop is painted.
            if (Width < 6 || Height < 8) return;
            e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            bool sunk = pressed || Inset;
            // Example for a 100x40 raised button: the face spans y 1 to 35 and the shadow y 4 to
            // 38, showing 3 px beneath. When sunk, the face spans y 3 to 38 and no shadow is
            // drawn, so the face drops onto the shadow's place. Inset keeps this sunk look
            // permanently.
            RectangleF raised = new RectangleF(1, sunk ? 3 : 1, Width - 3, Height - (sunk ? 5 : 6));
            Color top, bottom, edge;
            // Hover highlights only an enabled button.
            FaceColors(sunk, Enabled && hover, out top, out bottom, out edge);
            // The corner radius is 6 px at 96 DPI, scaled by DpiX; at 144 DPI it is 9.
            using (Drawing2D.GraphicsPath path = FieldDrawing.Rounded(raised, 6f * e.Graphics.DpiX / 96f))
            using (Drawing2D.LinearGradientBrush brush = new Drawing2D.LinearGradientBrush(raised, top, bottom, Drawing2D.LinearGradientMode.Vertical))
            using (Pen pen = new Pen(edge)) {
                if (!sunk) using (Drawing2D.GraphicsPath shadow = FieldDrawing.Rounded(new RectangleF(1, 4, Width - 3, Height - 6), 6f * e.Graphics.DpiX / 96f))
                    using (SolidBrush brush2 = new SolidBrush(TerminalTheme.Shadow)) e.Graphics.FillPath(brush2, shadow);
                e.Graphics.FillPath(brush, path);
                e.Graphics.DrawPath(pen, path);
            }
            // The text box sits inside Padding with an extra 4 px on each side and 3 px top and
            // bottom, clamped to zero size. A sunk face moves it 1 px down.
            Rectangle text = new Rectangle(Padding.Left + 4, Padding.Top + 3, Math.Max(0, Width - Padding.Horizontal - 8), Math.Max(0, Height - Padding.Vertical - 6));
            if (sunk) text.Offset(0, 1);
            // An 18 px icon, scaled for DPI, is vertically centred at the left of the text box.
            // The text then shifts right by the icon plus a 10 px gap, rounded up, which is 28 px
            // at 96 DPI.
            if (!string.IsNullOrEmpty(NavigationIcon)) {
                float dpi = e.Graphics.DpiX / 96f, size = 18f * dpi;
                NavigationIcons.Draw(e.Graphics, NavigationIcon, new RectangleF(text.Left, text.Top + (text.Height - size) / 2f, size, size), Enabled ? ForeColor : TerminalTheme.Muted);
                int indent = (int)Math.Ceiling(size + 10f * dpi);
                text.X += indent;
                text.Width = Math.Max(0, text.Width - indent);
            }
            // A 14 px red badge with "!" in Background is centred 12 px in from the top-right
            // corner, and the text box loses 18 px of width to clear it.
            if (NeedsAttention) {
                float dpi = e.Graphics.DpiX / 96f, x = Width - 12f * dpi, y = 12f * dpi;
                using (SolidBrush brush = new SolidBrush(TerminalTheme.Error)) e.Graphics.FillEllipse(brush, x - 7f * dpi, y - 7f * dpi, 14f * dpi, 14f * dpi);
                TextRenderer.DrawText(e.Graphics, "!", Font, new Rectangle((int)(x - 7f * dpi), (int)(y - 8f * dpi), (int)(14f * dpi), (int)(16f * dpi)), TerminalTheme.Background, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                text.Width = Math.Max(0, text.Width - (int)(18f * dpi));
            }
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak;
            // Maps ContentAlignment's nine values onto TextFormatFlags: the Left, Right or centre
            // column horizontally, and the Top, Bottom or middle row vertically.
            flags |= TextAlign == ContentAlignment.MiddleLeft || TextAlign == ContentAlignment.TopLeft || TextAlign == ContentAlignment.BottomLeft ? TextFormatFlags.Left : TextAlign == ContentAlignment.MiddleRight || TextAlign == ContentAlignment.TopRight || TextAlign == ContentAlignment.BottomRight ? TextFormatFlags.Right : TextFormatFlags.HorizontalCenter;
            flags |= TextAlign == ContentAlignment.BottomCenter || TextAlign == ContentAlignment.BottomLeft || TextAlign == ContentAlignment.BottomRight ? TextFormatFlags.Bottom : TextAlign == ContentAlignment.TopCenter || TextAlign == ContentAlignment.TopLeft || TextAlign == ContentAlignment.TopRight ? TextFormatFlags.Top : TextFormatFlags.VerticalCenter;
            TextRenderer.DrawText(e.Graphics, FaceText, Font, text, FaceInk, flags);
            // The focus rectangle is drawn only when focused and focus cues are shown, inset 4 px.
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(4, 4, Width - 8, Height - 8), ForeColor, BackColor);
        }
    }
    /// <summary>
    /// Fixed caption, red ink, "power" sound and green face colours, whatever Text is. State
    /// chooses the lamp colour and is read only during painting.
    /// </summary>
    internal sealed class TerminalPowerButton : TerminalButton {
        internal string State = "disconnected";
        protected override string FaceText { get { return "ВКЛ."; } }
        protected override Color FaceInk { get { return TerminalTheme.PowerRed; } }
        protected override string ClickSound { get { return "power"; } }
        protected override void FaceColors(bool sunk, bool highlighted, out Color top, out Color bottom, out Color edge) {
            top = sunk ? Color.FromArgb(121, 142, 101) : highlighted ? Color.FromArgb(149, 165, 131) : Color.FromArgb(139, 158, 122);
            bottom = sunk ? Color.FromArgb(84, 101, 70) : Color.FromArgb(92, 110, 77);
            edge = Color.FromArgb(153, 168, 127);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = Drawing2D.SmoothingMode.AntiAlias;
            float dpi = e.Graphics.DpiX / 96f;
            // The symbol is centred 33 px left of the middle. The arc runs 280° clockwise from
            // -50°, leaving an 80° gap at the top, where a line is drawn from 9 px above the
            // centre down to the centre.
            float centerX = Width / 2f - 33f * dpi, centerY = Height / 2f;
            using (Pen pen = new Pen(FaceInk, 2.1f * dpi)) {
                pen.StartCap = pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                e.Graphics.DrawArc(pen, centerX - 7f * dpi, centerY - 7f * dpi, 14f * dpi, 14f * dpi, -50, 280);
                e.Graphics.DrawLine(pen, centerX, centerY - 9f * dpi, centerX, centerY);
            }
            // The lamp has a 4 px radius and sits 32 px right of the middle. "connected" lights it
            // brightly and adds an 11 px glow that fades to transparent. "degraded", "connecting"
            // and "stopping" show amber, and any other state shows a dark lamp. The gradient
            // centre is offset up and left to form a highlight.
            float litX = Width / 2f + 32f * dpi, litRadius = 4f * dpi;
            bool on = State == "connected", caution = State == "degraded" || State == "connecting" || State == "stopping";
            if (on)
                using (Drawing2D.GraphicsPath glow = new Drawing2D.GraphicsPath()) {
                    float radius = 11f * dpi;
                    glow.AddEllipse(litX - radius, centerY - radius, radius * 2, radius * 2);
                    using (Drawing2D.PathGradientBrush brush = new Drawing2D.PathGradientBrush(glow)) {
                        brush.CenterColor = Color.FromArgb(132, 224, 249, 150);
                        brush.SurroundColors = new[] { Color.FromArgb(0, 224, 249, 150) };
                        e.Graphics.FillPath(brush, glow);
                    }
                }
            using (Drawing2D.GraphicsPath lit = new Drawing2D.GraphicsPath()) {
                lit.AddEllipse(litX - litRadius, centerY - litRadius, litRadius * 2, litRadius * 2);
                using (Drawing2D.PathGradientBrush brush = new Drawing2D.PathGradientBrush(lit)) {
                    brush.CenterPoint = new PointF(litX - litRadius * 0.3f, centerY - litRadius * 0.35f);
                    brush.CenterColor = on ? Color.FromArgb(253, 255, 226) : caution ? TerminalTheme.Amber : Color.FromArgb(72, 91, 59);
                    brush.SurroundColors = new[] { on ? Color.FromArgb(140, 169, 80) : caution ? Color.FromArgb(153, 117, 57) : Color.FromArgb(19, 32, 21) };
                    e.Graphics.FillPath(brush, lit);
                }
            }
        }
    }
    internal static class TerminalTheme {
        internal static readonly Color Background = Color.FromArgb(21, 30, 21), Panel = Color.FromArgb(17, 25, 18);
        internal static readonly Color Accent = Color.FromArgb(210, 237, 145), Ink = Color.FromArgb(240, 241, 220);
        internal static readonly Color Muted = Color.FromArgb(189, 198, 172), Line = Color.FromArgb(79, 94, 71);
        internal static readonly Color Selection = Color.FromArgb(49, 62, 43), Error = Color.FromArgb(255, 137, 137);
        internal static readonly Color Amber = Color.FromArgb(242, 212, 147);
        internal static readonly Color Case = Color.FromArgb(43, 54, 41), CaseLight = Color.FromArgb(72, 85, 62);
        internal static readonly Color Shadow = Color.FromArgb(12, 21, 13), BoltLight = Color.FromArgb(165, 174, 147), BoltRim = Color.FromArgb(102, 119, 90);
        internal static readonly Color PowerRed = Color.FromArgb(97, 12, 9);
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);
        [System.Runtime.InteropServices.DllImport("uxtheme.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern int SetWindowTheme(IntPtr window, string app, string id);

        /// <summary>
        /// Passes the dark flag and then Background and Accent, converted to Win32 colour values,
        /// to DwmSetWindowAttribute on the form's handle. Return codes are ignored, and any
        /// exception, such as a missing DLL or entry point, is swallowed.
        /// </summary>
        internal static void DarkTitle(Form form) {
            try {
                int dark = 1, caption = ColorTranslator.ToWin32(Background), text = ColorTranslator.ToWin32(Accent);
                DwmSetWindowAttribute(form.Handle, 20, ref dark, 4);
                DwmSetWindowAttribute(form.Handle, 35, ref caption, 4);
                DwmSetWindowAttribute(form.Handle, 36, ref text, 4);
            } catch { }
        }
        /// <summary>
        /// A ProfileQrView is skipped together with its children, because the return comes before
        /// the recursion. Window and FieldBezel get Case. Labels, layout panels, checkboxes,
        /// speakers and TerminalPanel become Transparent so painted children look through to an
        /// ancestor. Everything else gets Background.
        /// </summary>
        internal static void Apply(Control root) {
            if (root is ProfileQrView) return;
            // The foreground is captured before Ink overwrites it, so a label that was Accent or
            // Error keeps that colour and any other label becomes Muted.
            Color foreground = root.ForeColor;
            root.BackColor = root is ClientWindow || root is FieldBezel ? Case : (root is Label || root is TableLayoutPanel || root is FlowLayoutPanel || root is FieldCheckBox || root is FieldSpeaker || root is TerminalPanel) ? Color.Transparent : Background;
            root.ForeColor = Ink;
            Button button = root as Button;
            if (button != null) {
                button.FlatStyle = FlatStyle.Flat; button.UseVisualStyleBackColor = false; button.BackColor = Panel;
                button.ForeColor = Accent; button.FlatAppearance.BorderColor = Line; button.FlatAppearance.BorderSize = 1;
                button.FlatAppearance.MouseOverBackColor = Selection; button.FlatAppearance.MouseDownBackColor = Line;
            }
            Label label = root as Label;
            if (label != null) label.ForeColor = foreground == Accent ? Accent : foreground == Error ? Error : Muted;
            RichTextBox box = root as RichTextBox;
            if (box != null) { box.BackColor = Panel; box.ForeColor = Ink; box.BorderStyle = BorderStyle.FixedSingle; }
            TextBox text = root as TextBox;
            if (text != null) { text.BackColor = Panel; text.ForeColor = Ink; text.BorderStyle = BorderStyle.FixedSingle; }
            CheckBox check = root as CheckBox;
            if (check != null) { check.UseVisualStyleBackColor = false; check.ForeColor = Ink; }
            ComboBox combo = root as ComboBox;
            if (combo != null) { combo.FlatStyle = FlatStyle.Flat; combo.BackColor = Panel; combo.ForeColor = Ink; }
            NumericUpDown number = root as NumericUpDown;
            if (number != null) { number.BackColor = Panel; number.ForeColor = Ink; number.BorderStyle = BorderStyle.FixedSingle; }
            // Applies the DarkMode_Explorer theme whenever a handle is created, and at once if one
            // already exists. Failures are ignored.
            if (root is ListView || root is ScrollableControl || root is TextBoxBase || root is ComboBox) {
                EventHandler createdHandler = delegate {
                    try { SetWindowTheme(root.Handle, "DarkMode_Explorer", null); } catch { }
                };
                root.HandleCreated += createdHandler;
                if (root.IsHandleCreated) createdHandler(root, EventArgs.Empty);
            }
            // In Details view DrawItem leaves DrawDefault false, so rows come from DrawSubItem:
            // the Selection fill with Accent text when selected, otherwise Background with the
            // item's own ForeColor. Other views draw by default. Headers get a Selection fill with
            // Muted text.
            ListView list = root as ListView;
            if (list != null) {
                list.BackColor = Background;
                list.ForeColor = Ink;
                list.BorderStyle = BorderStyle.FixedSingle;
                list.OwnerDraw = true;
                list.DrawColumnHeader += delegate(object sender, DrawListViewColumnHeaderEventArgs e) {
                    using (SolidBrush fill = new SolidBrush(Selection)) e.Graphics.FillRectangle(fill, e.Bounds);
                    TextRenderer.DrawText(e.Graphics, e.Header.Text, list.Font, e.Bounds, Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                };
                list.DrawItem += delegate(object sender, DrawListViewItemEventArgs e) {
                    if (list.View != View.Details) e.DrawDefault = true;
                };
                list.DrawSubItem += delegate(object sender, DrawListViewSubItemEventArgs e) {
                    Color fill = e.Item.Selected ? Selection : Background;
                    using (SolidBrush brush = new SolidBrush(fill)) e.Graphics.FillRectangle(brush, e.Bounds);
                    TextRenderer.DrawText(e.Graphics, e.SubItem.Text, list.Font, e.Bounds, e.Item.Selected ? Accent : e.Item.ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                };
            }
            // Recurses depth-first so every descendant is styled, except those under a skipped
            // ProfileQrView.
            foreach (Control child in root.Controls) Apply(child);
        }
    }
}

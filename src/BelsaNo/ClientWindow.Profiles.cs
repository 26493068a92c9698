/*
 * Manages the admin user-key panel, profile import and export, self-update and the simple overview
 * tab of the client window. Admin actions go through AdminJob, which sets accountBusy, re-renders
 * the key buttons and hands a command to Job; on success it runs a callback and reloads the user
 * list, while RenderUserKeys reads accountBusy and the selected user to decide which buttons work.
 * An issued key is shown in a dialog built by CreateIssuedKeyDialog, and ShowIssuedKey fills in
 * its QR image through a later "profile-qr" job. Settings are a JSON dictionary encrypted with
 * DPAPI for the current user, and the excluded-application list is saved through a debounce timer
 * and on focus or tab changes. Updates run as check, download, then install, with updateBusy
 * blocking overlapping runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace BelsaNo {
    internal sealed partial class ClientWindow : Form {
        /// <summary>
        /// Returns the first entry of the user's "keys" collection as a dictionary and ignores
        /// later entries. A null user, a missing "keys" entry or an empty collection yields an
        /// empty dictionary, so callers can read flags from the result without null checks.
        /// </summary>
        private Dictionary<string, object> UserKey(Dictionary<string, object> user) {
            if (user != null && user.ContainsKey("keys")) {
                foreach (object key in (System.Collections.IEnumerable)user["keys"]) return Dict(key);
            }
            return new Dictionary<string, object>();
        }

        /// <summary>
        /// Recomputes the enabled state, labels and info text of the key-management controls from
        /// the selected user, its first key, the admin flag and accountBusy. AdminJob calls it
        /// before and after every job, so the buttons lock while a request is in flight.
        /// </summary>
        private void RenderUserKeys() {
            Dictionary<string, object> user = SelectedUser();
            Dictionary<string, object> key = UserKey(user);
            bool hasUser = user != null;
            bool revoked = Flag(key, "revoked");
            bool recoverable = Flag(key, "recoverable");
            // Admin accounts are protected: they cannot be disabled or deleted from this panel,
            // though their profile can still be shown.
            bool protectedTarget = hasUser && S(user, "role") == "admin";
            createUser.Enabled = accountAdmin && !accountBusy;
            // Legacy keys start as unavailable and become encrypted snapshots
            // when the user next connects or their profile is imported.
            showUserProfile.Enabled = accountAdmin && !accountBusy && hasUser && !revoked && recoverable;
            setUserState.Enabled = deleteUser.Enabled = accountAdmin && !accountBusy && hasUser && !protectedTarget;
            // A revoked key also locks the enable/disable toggle, even for a non-admin user that
            // the line above allowed.
            if (revoked) setUserState.Enabled = false;
            // The toggle label follows the user's current "disabled" flag, offering to enable a
            // disabled user and to disable otherwise; with no user selected it shows the disable
            // wording.
            setUserState.Text = hasUser && Flag(user, "disabled") ? "Включить" : "Отключить";
            // Restore is offered only for keys that are neither revoked nor recoverable, which is
            // exactly the case where showing the profile is disabled, so at most one of the two
            // routes is usable for a key.
            restoreUserProfile.Visible = hasUser && !revoked && !recoverable;
            restoreUserProfile.Enabled = accountAdmin && !accountBusy && hasUser && !revoked && !recoverable;
            // The info text takes the first matching case in order: no user, then revoked, then
            // recoverable, otherwise the explanation for a key that is not yet available.
            userProfileInfo.Text = !hasUser ? "Выберите пользователя, чтобы показать его QR-код." :
                revoked ? "Этот ключ был отозван. Подключение и показ профиля недоступны." :
                recoverable ? "Ключ сохранён в зашифрованном виде. QR-код можно показать повторно." :
                "Этот ключ выдан прежней версией. Он станет доступен после следующего подключения пользователя или импорта сохранённого профиля.";
        }

        /// <summary>
        /// The endpoint and bootstrap text are captured before the job starts, so the dialog uses
        /// the values present when the request was made even if the fields change meanwhile. The
        /// success callback expects the result to hold "user" and "token".
        /// </summary>
        private void ShowUserProfile(string userID) {
            string issuedEndpoint = endpoint.Text.Trim(), issuedBootstrap = bootstrap.Text.Trim();
            AdminJob("user-profile", new Dictionary<string, object> { { "userID", userID } }, delegate(Dictionary<string, object> result) {
                Dictionary<string, object> createdUser = Dict(result["user"]);
                ShowIssuedKey(S(result, "token"), S(createdUser, "name"), S(createdUser, "role"), issuedEndpoint, issuedBootstrap);
            });
        }

        /// <summary>
        /// Imports a saved profile file for the selected user and asks the server to attach its
        /// token to that user, then reopens the profile through ShowUserProfile on success. Every
        /// failure, including dialog, file and parse exceptions, lands in the single catch and
        /// shows one generic message.
        /// </summary>
        private void RestoreUserProfile() {
            Dictionary<string, object> user = SelectedUser();
            if (user == null) return;
            string userID = S(user, "id");
            try {
                using (OpenFileDialog open = new OpenFileDialog { Filter = "Профиль lorvitor|*.belsano;*.json" }) {
                    if (open.ShowDialog(this) != DialogResult.OK) return;
                    // Files over 16384 bytes are rejected before reading, which bounds what
                    // reaches the deserializer.
                    if (new FileInfo(open.FileName).Length > 16384L) throw new Exception("Профиль слишком большой");
                    var profile = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(open.FileName, Encoding.UTF8));
                    string restoreToken = S(profile, "token");
                    // The token length must lie within 32..256 characters inclusive, so a 31- or
                    // 257-character token is rejected.
                    if (restoreToken.Length < 32 || restoreToken.Length > 256)
                        throw new Exception("Некорректный профиль");
                    // Both endpoints are normalized through DistributionEndpoint before
                    // comparison. The profile must be https and must match the server currently
                    // entered on authority (host and port, case-insensitively) and on the exact
                    // path; query and fragment are not compared.
                    Uri profileEndpoint = new Uri(DistributionEndpoint(S(profile, "endpoint"))), selectedEndpoint = new Uri(DistributionEndpoint(endpoint.Text.Trim()));
                    if (profileEndpoint.Scheme != "https" || !string.Equals(profileEndpoint.Authority, selectedEndpoint.Authority, StringComparison.OrdinalIgnoreCase)
                        || profileEndpoint.AbsolutePath != selectedEndpoint.AbsolutePath)
                        throw new Exception("Профиль относится к другому серверу");
                    // userID was read before the file dialog opened, so the restore applies to the
                    // user who was selected at that point.
                    AdminJob("user-profile-restore", new Dictionary<string, object> { { "userID", userID }, { "token", restoreToken } },
                        delegate { ShowUserProfile(userID); });
                }
            } catch { ShowError("Не удалось импортировать профиль. Проверьте файл и соответствие выбранному пользователю."); }
        }

        /// <summary>
        /// Runs one admin command at a time and returns silently when the account is not admin or
        /// another job is running. Busy state is cleared either in the Job callback or in the catch
        /// when Job throws synchronously, and RenderUserKeys runs on both paths so the buttons
        /// unlock again. The callback reports errors as a non-empty string; on success the callback
        /// runs before ReloadUsers.
        /// </summary>
        private void AdminJob(string command, Dictionary<string, object> data, Action<Dictionary<string, object>> success) {
            if (!accountAdmin || accountBusy) return;
            accountBusy = true;
            RenderUserKeys();
            try {
                Job(command, data, true, delegate(Dictionary<string, object> result, string error) {
                    accountBusy = false;
                    RenderUserKeys();
                    if (error != "") { ShowError(error); return; }
                    if (success != null) success(result);
                    ReloadUsers();
                });
            } catch (Exception error) {
                accountBusy = false;
                RenderUserKeys();
                ShowError(error.Message);
            }
        }

        /// <summary>
        /// Shows a modal single-line text prompt and returns the trimmed text. It returns null when
        /// the user cancels, or when the text is empty or whitespace, in which case it shows an
        /// error first.
        /// </summary>
        private string Prompt(string title, string caption) {
            using (Form dialog = new Form()) {
                dialog.Text = title;
                dialog.ClientSize = new Size(460, 160);
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                Label label = new Label { Text = caption, Left = 18, Top = 15, Width = 420 };
                TextBox box = new TextBox { Left = 18, Top = 45, Width = 420 };
                Button ok = new Button { Text = "Создать", Left = 220, Top = 95, Width = 100, DialogResult = DialogResult.OK };
                Button cancel = new Button { Text = "Отмена", Left = 330, Top = 95, Width = 100, DialogResult = DialogResult.Cancel };
                dialog.Controls.AddRange(new Control[] { label, box, ok, cancel });
                // Enter and Escape map to OK and Cancel through AcceptButton and CancelButton.
                dialog.AcceptButton = ok; dialog.CancelButton = cancel;
                TerminalTheme.Apply(dialog);
                // The dark title bar is applied in the Shown handler, after the window is first
                // displayed, rather than at construction.
                dialog.Shown += delegate { TerminalTheme.DarkTitle(dialog); };
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                if (box.Text.Trim() == "") { ShowError("Введите название."); return null; }
                return box.Text.Trim();
            }
        }

        /// <summary>
        /// Replaces this client's own connection settings with those from a profile file, unlike
        /// RestoreUserProfile, which acts on another user's key. The tunnel state read from
        /// snapshotJSON must not be connected, connecting or degraded, or the import stops with an
        /// error.
        /// </summary>
        private void ImportProfile() {
            try {
                var status = json.Deserialize<Dictionary<string, object>>(snapshotJSON);
                string state = S(status, "state");
                if (state == "connected" || state == "connecting" || state == "degraded")
                    throw new Exception("Сначала отключите туннель, чтобы заменить профиль.");
                using (OpenFileDialog open = new OpenFileDialog { Filter = "Профиль lorvitor|*.belsano;*.json" }) {
                    if (open.ShowDialog(this) != DialogResult.OK) return;
                    if (new FileInfo(open.FileName).Length > 16384L) throw new Exception("Профиль слишком большой");
                    var profile = json.Deserialize<Dictionary<string, object>>(File.ReadAllText(open.FileName, Encoding.UTF8));
                    Uri importedEndpoint = new Uri(S(profile, "endpoint"));
                    if (importedEndpoint.Scheme != "https" || importedEndpoint.UserInfo != "" || importedEndpoint.AbsolutePath == "/" ||
                        importedEndpoint.Query != "" || importedEndpoint.Fragment != "" || S(profile, "token").Length < 32)
                        throw new Exception("Некорректный профиль");
                    endpoint.Text = importedEndpoint.ToString();
                    token.Text = S(profile, "token"); bootstrap.Text = S(profile, "bootstrapIP");
                    // Import also forces the mode selector to its second entry and the transport
                    // connection count to its third entry.
                    mode.SelectedIndex = 1; transportConnections.SelectedIndex = 2;
                    // SaveSettings runs only after every field is filled, so the imported values
                    // are persisted together, and the view then returns to the first tab.
                    SaveSettings(); RefreshIdentity(false); tabs.SelectedIndex = 0;
                }
            } catch (Exception error) { ShowError(error.Message); }
        }

        /// <summary>
        /// Starts an update check unless the window is in preview or another update step is
        /// running. Both the Job callback and the synchronous-failure path hand off to
        /// ApplyUpdateCheckResult, the latter with an empty result and the exception message.
        /// </summary>
        private void CheckUpdates(bool interactive) {
            if (preview || updateBusy) return;
            updateBusy = true;
            updateCheck.Enabled = false;
            updateStatus.Text = "Проверка подписанного описания обновлений…";
            // RefreshOverviewUpdateOffer follows each change of updateBusy here and in
            // DownloadUpdate.
            RefreshOverviewUpdateOffer();
            try {
                Job("update-check", null, false, delegate(Dictionary<string, object> result, string error) {
                    ApplyUpdateCheckResult(result, error);
                });
            } catch (Exception error) { ApplyUpdateCheckResult(new Dictionary<string, object>(), error.Message); }
        }

        /// <summary>
        /// Downloads the update and installs it at once on success. updateBusy and the button text
        /// are reset both in the callback and in the catch for a synchronous failure. On error the
        /// download button is re-enabled so the user can retry.
        /// </summary>
        private void DownloadUpdate() {
            if (preview || updateBusy) return;
            updateBusy = true;
            downloadUpdate.Enabled = false;
            downloadUpdate.Text = "Скачивание…";
            installUpdate.Enabled = false;
            updateStatus.Text = "Скачивание и проверка подписи / SHA-256…";
            RefreshOverviewUpdateOffer();
            try {
                Job("update-download", null, false, delegate(Dictionary<string, object> result, string error) {
                    updateBusy = false;
                    downloadUpdate.Text = "Скачать и установить";
                    RefreshOverviewUpdateOffer();
                    if (error != "") {
                        updateStatus.Text = error; downloadUpdate.Enabled = true; ShowError(error); return;
                    }
                    // installerPath is kept for InstallUpdate, which checks again that the file
                    // exists; the install button is enabled only if the file is present now.
                    installerPath = S(result, "path");
                    installUpdate.Enabled = File.Exists(installerPath);
                    updateStatus.Text = "Обновление проверено. Установка и перезапуск…"; InstallUpdate();
                });
            } catch (Exception error) {
                updateBusy = false;
                downloadUpdate.Text = "Скачать и установить";
                downloadUpdate.Enabled = true; updateStatus.Text = error.Message;
                RefreshOverviewUpdateOffer();
                ShowError(error.Message);
            }
        }

        /// <summary>
        /// Launches the downloaded installer and closes the window. The installer gets /UPDATE and
        /// /WAITPID with this process ID, plus /RECONNECT when a reconnect config is held,
        /// connection requests are queued, or the tunnel is connected, connecting or degraded. For
        /// process 4120 with an active tunnel the arguments are "/UPDATE /WAITPID=4120 /RECONNECT".
        /// </summary>
        private void InstallUpdate() {
            try {
                if (!File.Exists(installerPath))
                    throw new Exception("Установщик не найден. Повторите скачивание обновления.");
                var status = json.Deserialize<Dictionary<string, object>>(snapshotJSON);
                bool reconnectAfterUpdate = reconnectConfig != null || connectionRequests.Count > 0 ||
                    S(status, "state") == "connected" || S(status, "state") == "connecting" || S(status, "state") == "degraded";
                ProcessStartInfo update = new ProcessStartInfo(installerPath,
                    "/UPDATE /WAITPID=" + Process.GetCurrentProcess().Id + (reconnectAfterUpdate ? " /RECONNECT" : "")) { UseShellExecute = true };
                // CloseForUpdate runs only if Process.Start did not throw; a failed start
                // re-enables the download button and shows the error instead.
                Process.Start(update);
                CloseForUpdate();
            } catch (Exception error) { downloadUpdate.Enabled = true; updateStatus.Text = error.Message; ShowError(error.Message); }
        }

        /// <summary>
        /// Builds, but does not show, the issued-key dialog: a QR area, instructions, the key in a
        /// read-only box, copy and save buttons, and a warning that gains a third line for admin
        /// keys. The QR view and the status label are named profileQR and qrStatus so that
        /// ShowIssuedKey can find them through Controls and fill them later; the caller owns and
        /// disposes the form.
        /// </summary>
        private Form CreateIssuedKeyDialog(string secret, string name, string role, string issuedEndpoint, string issuedBootstrap) {
            Form dialog = new Form { Text = "Ключ и QR-код · " + name, ClientSize = new Size(850, 510),
                StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false, MaximizeBox = false, Font = Font, AutoScaleMode = AutoScaleMode.Dpi, BackColor = BackColor };
            var qr = new ProfileQrView { Name = "profileQR", Left = 18, Top = 18, Width = 390, Height = 390 };
            Label title = new Label { Text = "Подключить телефон", Left = 430, Top = 24, Width = 395, Height = 40,
                Font = new Font(Font.FontFamily, 18, FontStyle.Bold) };
            Label instructions = new Label { Text = "На Android откройте LorviTor > → Подключение → Сканировать QR-код.\r\n\r\nАдрес сервера и ключ доступа сохранятся автоматически.", Left = 430, Top = 76, Width = 395, Height = 115 };
            Label status = new Label { Name = "qrStatus", Text = "Подготовка QR-кода…", Left = 430, Top = 200, Width = 395, Height = 62, ForeColor = muted };
            TextBox keyBox = new TextBox { Text = secret, ReadOnly = true, Left = 430, Top = 276, Width = 395 };
            Button copy = new Button { Text = "Копировать ключ", Left = 430, Top = 318, Width = 190, Height = 36 };
            // Copy puts only the raw key on the clipboard, not the full profile.
            copy.Click += delegate { Clipboard.SetText(secret); copy.Text = "Скопировано ✓"; };
            Button save = new Button { Text = "Сохранить профиль…", Left = 632, Top = 318, Width = 193, Height = 36 };
            // Save writes a version-1 JSON profile with endpoint, token, bootstrap IP and user
            // name as UTF-8 without a byte-order mark. A cancelled dialog writes nothing, and a
            // write failure is shown in the status label rather than thrown. The field names match
            // what RestoreUserProfile and ImportProfile read back.
            save.Click += delegate { using (var profile = new SaveFileDialog { Filter = "Профиль lorvitor|*.belsano", FileName = "connection.belsano" }) if (profile.ShowDialog(dialog) == DialogResult.OK)
                try { File.WriteAllText(profile.FileName, json.Serialize(new { version = 1, endpoint = issuedEndpoint, token = secret, bootstrapIP = issuedBootstrap, user = name }), new UTF8Encoding(false)); }
                catch { status.Text = "Не удалось сохранить профиль."; } };
            Button logout = new Button { Text = "Готово", Left = 632, Top = 370, Width = 193, Height = 36, DialogResult = DialogResult.OK };
            Label warning = new Label { Text = "QR-код содержит ключ доступа. Показывайте его только пользователю.\r\nЭтот QR-код можно снова открыть на вкладке «Пользователи»." +
                (role == "admin" ? "\r\nЭто ключ администратора: он даёт управление пользователями." : ""),
                Left = 18, Top = 417, Width = 807, Height = 76, ForeColor = muted
            };
            dialog.Controls.AddRange(new Control[] { qr, title, instructions, status, keyBox, copy, save, warning, logout });
            // The single Done button serves as both accept and cancel, so Enter and Escape both
            // close the dialog with OK.
            dialog.AcceptButton = logout; dialog.CancelButton = logout;
            TerminalTheme.Apply(dialog);
            dialog.Shown += delegate { TerminalTheme.DarkTitle(dialog); };
            return dialog;
        }
        /// <summary>
        /// Normalizes the endpoint, builds the dialog and requests the QR PNG only once the dialog
        /// is shown. ShowDialog blocks until the dialog closes, after which the using block
        /// disposes it.
        /// </summary>
        private void ShowIssuedKey(string secret, string name, string role, string issuedEndpoint, string issuedBootstrap) {
            issuedEndpoint = DistributionEndpoint(issuedEndpoint);
            using (Form dialog = CreateIssuedKeyDialog(secret, name, role, issuedEndpoint, issuedBootstrap)) {
                var qr = (ProfileQrView)dialog.Controls["profileQR"];
                var status = (Label)dialog.Controls["qrStatus"];
                dialog.Shown += delegate {
                    try {
                        Job("profile-qr", new Dictionary<string, object> {
                            { "endpoint", issuedEndpoint }, { "token", secret },
                            { "bootstrapIP", issuedBootstrap }, { "user", name }
                        }, false, delegate(Dictionary<string, object> result, string error) {
                            // A result that arrives after the dialog has closed finds the form
                            // disposed and leaves its controls untouched.
                            if (dialog.IsDisposed) return;
                            if (error != "") { status.Text = error; return; }
                            // If the PNG cannot be displayed, the key is still available through
                            // copy and save, which the message points to.
                            try { qr.SetPNG(S(result, "png")); status.Text = "Профиль готов к сканированию."; }
                            catch { status.Text = "Не удалось отобразить QR-код. Сохраните профиль в файл."; }
                        });
                    } catch { status.Text = "Не удалось создать QR-код. Сохраните профиль в файл."; }
                };
                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// True only for fields registered in savedFields whose current value differs from the
        /// saved one; unregistered fields never count as changed.
        /// </summary>
        private bool FieldChanged(Control field) {
            return savedFields.ContainsKey(field) && savedFields[field] != FieldValue(field);
        }

        private bool IsNetworkExclusionField(Control field) {
            return field == bypassSites || field == tunDNS || field == allowLAN;
        }

        /// <summary>
        /// Sets up debounced saving of the excluded-application list. Each edit restarts a 400 ms
        /// timer, so the save happens 400 ms after the last keystroke, while leaving the box,
        /// switching tabs or deactivating the window saves at once. An edit that restores the saved
        /// text leaves the timer stopped and brings back the saved hint.
        /// </summary>
        private void InitAppAutosave() {
            appsSaveTimer = new System.Windows.Forms.Timer { Interval = 400 };
            // The timer is stopped before saving, so each pause in typing fires only one tick.
            appsSaveTimer.Tick += delegate { appsSaveTimer.Stop(); SaveApplicationExclusions(); };
            bypassApps.TextChanged += delegate {
                appsSaveTimer.Stop();
                if (FieldChanged(bypassApps)) {
                    appsSaveHint.Text = "Сохранение приложений…"; appsSaveHint.ForeColor = muted;
                    appsSaveTimer.Start();
                } else { SetAppsSavedHint(); }
            };
            bypassApps.Leave += delegate { SaveApplicationExclusions(); };
            tabs.SelectedIndexChanged += delegate { SaveApplicationExclusions(); };
            Deactivate += delegate { SaveApplicationExclusions(); };
            // The timer is disposed together with the form.
            Disposed += delegate { appsSaveTimer.Dispose(); };
        }

        private void SetAppsSavedHint() {
            appsSaveHint.Text = "Приложения сохранены ✓ · Изменения применятся при следующем подключении.";
            appsSaveHint.ForeColor = muted;
        }

        private void AddExcludedApplication(string path) {
            // A newline separator is added only when the box already has text, so the first path
            // has no leading blank line. The save runs at once, and SaveApplicationExclusions
            // stops the timer that the text change started.
            bypassApps.AppendText((bypassApps.Text.Length == 0 ? "" : Environment.NewLine) + path);
            SaveApplicationExclusions();
        }

        /// <summary>
        /// Reads the settings file, decrypts it with DPAPI for the current user and deserializes
        /// the JSON dictionary; if the file does not exist it returns a new dictionary copied from
        /// savedConfig. Decryption and parse errors propagate to the caller.
        /// </summary>
        private Dictionary<string, object> PersistedSettings() {
            string file = Path.Combine(dataDir, "settings.dat");
            if (!File.Exists(file)) return new Dictionary<string, object>(savedConfig);
            byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser);
            return json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(raw));
        }

        /// <summary>
        /// Serializes and encrypts the whole config, creates the data directory if needed, and
        /// writes the file through WriteSettingsAtomically. Only then is config adopted as
        /// savedConfig, so a failed write leaves savedConfig unchanged.
        /// </summary>
        private void PersistSection(Dictionary<string, object> config) {
            byte[] protectedData = ProtectedData.Protect(Encoding.UTF8.GetBytes(json.Serialize(config)), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(dataDir);
            WriteSettingsAtomically(Path.Combine(dataDir, "settings.dat"), protectedData);
            savedConfig = config;
        }

        /// <summary>
        /// Saves only the bypassApps entry: it reloads the persisted settings, replaces that one
        /// key with the lines from the box and writes everything back, so other persisted values
        /// are kept. Returns true when nothing needed saving or the form is closing, and false when
        /// loading, encrypting or writing failed.
        /// </summary>
        private bool SaveApplicationExclusions() {
            if (closing || Disposing || IsDisposed) return true;
            if (appsSaveTimer != null) appsSaveTimer.Stop();
            if (!FieldChanged(bypassApps)) return true;
            try {
                var persisted = PersistedSettings();
                persisted["bypassApps"] = Lines(bypassApps.Text);
                PersistSection(persisted);
                // The saved snapshot is updated only after a successful write, so FieldChanged
                // reports false until the next edit.
                savedFields[bypassApps] = FieldValue(bypassApps); SetAppsSavedHint(); RefreshSaveState();
                return true;
            } catch (Exception) {
                // On failure savedFields keeps the old value, so the next trigger tries the save
                // again.
                appsSaveHint.Text = "Не удалось сохранить приложения. Нажмите здесь, чтобы повторить."; appsSaveHint.ForeColor = TerminalTheme.Error;
                return false;
            }
        }

        /// <summary>
        /// Builds the overview tab as a single-column, top-docked stack of panels. From top to
        /// bottom it holds a status hero with badge, title and session timer, the server row, the
        /// download and upload cards, a speed-test row, a log line, a hidden update offer, an error
        /// detail label and a hidden server-check button. It assigns the form fields that other
        /// code later updates.
        /// </summary>
        private void BuildSimpleOverview(TabPage page) {
            var layout = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Margin = new Padding(0) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            var hero = new TerminalPanel { Dock = DockStyle.Top, Height = 155, Margin = new Padding(0, 0, 0, 12), Padding = new Padding(14) };
            var heroLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = new Padding(0) };
            badge = new Label { Text = "○ VPN выключен", Dock = DockStyle.Top, Height = 27, ForeColor = muted, Font = new Font("Consolas", 9F) };
            heroLayout.Controls.Add(badge);
            terminalConnectionTitle = new Label {
                Text = "Готов к подключению",
                Dock = DockStyle.Top,
                Height = 64,
                ForeColor = accent,
                Font = new Font("Consolas", 24, FontStyle.Bold),
                AutoEllipsis = true
            };
            heroLayout.Controls.Add(terminalConnectionTitle);
            terminalSession = new Label { Text = "Сеанс 00:00:00", Dock = DockStyle.Top, Height = 27, ForeColor = muted };
            heroLayout.Controls.Add(terminalSession);
            hero.Controls.Add(heroLayout);
            layout.Controls.Add(hero);

            var endpointRow = new TerminalPanel { Dock = DockStyle.Top, Height = 49, Margin = new Padding(0, 0, 0, 12), Padding = new Padding(12, 10, 12, 10) };
            endpointRow.Controls.Add(new Label { Text = "Сервер", Dock = DockStyle.Left, Width = 78, ForeColor = muted });
            terminalEndpoint = new Label {
                Text = "vpn.example", Dock = DockStyle.Fill, ForeColor = ink,
                AutoEllipsis = true, TextAlign = ContentAlignment.TopRight
            };
            endpointRow.Controls.Add(terminalEndpoint);
            // Docking follows z-order, so BringToFront makes the fill-docked endpoint label dock
            // last and take only the width left beside the left-docked caption.
            terminalEndpoint.BringToFront();
            layout.Controls.Add(endpointRow);

            var stats = new TableLayoutPanel { Dock = DockStyle.Top, Height = 119, ColumnCount = 2, Margin = new Padding(0) };
            stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            // Each card hands its total and rate labels back through out parameters into the
            // download and upload fields.
            stats.Controls.Add(CompactTraffic("↓ Загрузка", out download, out downloadRate), 0, 0);
            stats.Controls.Add(CompactTraffic("↑ Отдача", out upload, out uploadRate), 1, 0);
            layout.Controls.Add(stats);

            var speedRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Margin = new Padding(0, 10, 0, 0) };
            overviewSpeed = ActionButton("Тест скорости", false);
            overviewSpeed.Width = 200;
            // The speed-test button only switches to the speed tab.
            overviewSpeed.Click += delegate { tabs.SelectedTab = speedPage; };
            speedRow.Controls.Add(overviewSpeed);
            overviewResult = new Label { Text = "", AutoSize = true, MaximumSize = new Size(450, 0),
                Margin = new Padding(0, 18, 0, 0), ForeColor = muted };
            speedRow.Controls.Add(overviewResult);
            layout.Controls.Add(speedRow);

            terminalLog = new Label {
                Text = "> ожидание подключения  _",
                Dock = DockStyle.Top,
                Height = 40,
                Padding = new Padding(0, 12, 0, 0),
                ForeColor = muted
            };
            layout.Controls.Add(terminalLog);

            overviewUpdatePanel = new TerminalPanel { Dock = DockStyle.Top, Height = 106,
                Margin = new Padding(0, 8, 0, 12), Visible = false };
            overviewUpdateLabel = new Label { Left = 12, Top = 10, Width = 496, Height = 24, ForeColor = accent };
            overviewUpdatePanel.Controls.Add(overviewUpdateLabel);
            overviewUpdateButton = ActionButton("Скачать и установить", true);
            overviewUpdateButton.SetBounds(12, 42, 440, 44);
            overviewUpdateButton.Click += delegate { DownloadUpdate(); };
            overviewUpdatePanel.Controls.Add(overviewUpdateButton);
            layout.Controls.Add(overviewUpdatePanel);

            detail = new Label { Text = "", Dock = DockStyle.Top, AutoSize = true, MaximumSize = new Size(710, 0),
                ForeColor = TerminalTheme.Error };
            layout.Controls.Add(detail);

            // These controls are created without being placed on this page, so code that sets
            // these fields always has objects to work on.
            disconnect = new Button();
            duration = new Label();
            sessions = new Label();
            directStats = new Label();
            // The server-check button and the diagnostic caption start hidden.
            check = ActionButton("Проверить сервер", false);
            check.Visible = false;
            check.Click += delegate { StartDiagnosis(); };
            layout.Controls.Add(check);

            diagnostic = Caption(""); diagnostic.Visible = false;
            layout.Controls.Add(diagnostic);
            page.Controls.Add(layout);
        }

        /// <summary>
        /// Builds one traffic card with a title, a large rate label starting at zero megabits per
        /// second and a smaller total label starting at zero bytes. Both labels are returned
        /// through out parameters for later updates.
        /// </summary>
        private Panel CompactTraffic(string title, out Label total, out Label rate) {
            var card = new TerminalPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 8, 0) };
            card.Controls.Add(new Label { Text = title, Left = 16, Top = 12, AutoSize = true, ForeColor = muted });
            rate = new Label { Text = "0 Мбит/с", Left = 16, Top = 36, AutoSize = true,
                ForeColor = accent, Font = new Font("Consolas", 21) };
            card.Controls.Add(rate);
            total = new Label { Text = "0 Б", Left = 16, Top = 82, AutoSize = true, ForeColor = muted };
            card.Controls.Add(total);
            return card;
        }
    }
}

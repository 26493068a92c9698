/*
 * Drives the client window end to end for rights checks, user administration, updates and the NOx
 * Lab. Each test opens a ClientSession, which holds the shared gate so only one client runs at a
 * time. Helpers read tab captions, list rows and dialogs on the UI thread through the session's
 * Read and Do. Buttons that open modal dialogs are pressed with ClickLater or BeginInvoke, which
 * leaves the test thread free to answer the dialog. The user test edits users.json between two
 * sessions on the same home. The update test finds other processes through /proc and runs the
 * staged installer with mono, so it expects Linux and Mono.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

namespace BelsaNo.Tests
{
    /// Administration, updates and the NOx Lab, driven through the window with the engine stand-in.
    public class AccountJobTests
    {
        /// <summary>
        /// Click goes through Invoke, so this returns once the click handler has run; the rights
        /// answer itself arrives later and is awaited with Until.
        /// </summary>
        private static void CheckRights(ClientSession client) { client.Click("Проверить права"); }

        /// <summary>
        /// Returns the captions of all tab pages, read on the UI thread, so tests can see which
        /// pages the rights check added or removed.
        /// </summary>
        private static string[] Pages(ClientSession client) { return client.Read(w => client.Field<TabControl>(w, "tabs").TabPages.Cast<TabPage>().Select(p => p.Text).ToArray()); }

        [Fact]
        public void CheckingRightsOpensAdministrationForTheAdminAndShowsTheErrorForABadKey()
        {
            using (var client = ClientSession.Start())
            {
                // With the admin key saved, the rights check below adds the administration pages
                // and the extra transport entry.
                client.Configure(client.AdminToken, tun: false);
                CheckRights(client);
                client.Until(w => Pages(client).Contains("Пользователи"));
                Assert.Contains("NOx Lab", Pages(client));
                Assert.Equal("admin · admin", client.Text("identityStatus"));
                // Index 3 exists only after an admin rights check; the assertion after the bad key
                // shows the list drops back to three entries.
                Assert.Equal("HTTP/2 Test", client.Read(w => client.Field<ComboBox>(w, "transportMode").Items[3]));
                // Forty characters pass the length check but belong to no user, so the server's
                // refusal comes back in the footer.
                client.Configure(new string('k', 40), tun: false);
                CheckRights(client);
                client.Until(w => client.Text("footer") == "Сервер не знает этот ключ доступа.");
                // A refused key also removes the administration page that the admin check added.
                Assert.DoesNotContain("Пользователи", Pages(client));
                Assert.Equal(3, client.Read(w => client.Field<ComboBox>(w, "transportMode").Items.Count));
            }
        }

        /// <summary>
        /// Returns null when no row has that name, so Until can wait either for a row to appear or
        /// for it to disappear.
        /// </summary>
        private static ListViewItem Row(ClientSession client, string name) { return client.Read(w => client.Field<ListView>(w, "userList").Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == name)); }

        private static void Select(ClientSession client, string name)
        {
            // First throws if the row is missing, which fails the test at once instead of acting
            // on some other user.
            client.Do(w => client.Field<ListView>(w, "userList").Items.Cast<ListViewItem>().First(i => i.Text == name).Selected = true);
        }

        /// Adds a user through the name prompt, checks the key dialog's QR code, copies the key and saves the profile.
        private static void AddUser(ClientSession client, string name, string profile)
        {
            // ClickLater is needed because the prompt is modal: an Invoke-based Click would block
            // until the dialog closed, and nothing would be left to fill it in.
            client.ClickLater("Добавить пользователя");
            // Dialog matches on the title prefix and runs this on the UI thread; the first text
            // box in the prompt takes the name.
            client.Dialog("Новый пользователь", d => { ClientStartTests.Descendants(d).OfType<TextBox>().First().Text = name; ClientSession.DialogButton(d, "Создать").PerformClick(); });
            SaveIssuedProfile(client, name, profile);
        }

        private static void SaveIssuedProfile(ClientSession client, string name, string profile)
        {
            // The key dialog is kept so later steps on the test thread can wait on it and press
            // its buttons.
            Form dialog = null;
            client.Dialog("Ключ и QR-код · " + name, d => dialog = d);
            // The QR code is ready only once this label reports it, so copying and saving wait for
            // that state.
            client.Until(w => dialog.Controls["qrStatus"].Text == "Профиль готов к сканированию.");
            client.Do(w => ClientSession.DialogButton(dialog, "Копировать ключ").PerformClick());
            // The first text box in the key dialog holds the key, so the clipboard must match it
            // exactly after the copy button.
            Assert.Equal(client.Read(w => ClientStartTests.Descendants(dialog).OfType<TextBox>().First().Text), client.Read(w => Clipboard.GetText()));
            // The save button opens a modal file dialog, so it is posted with BeginInvoke and
            // AnswerFileDialog then types the path and accepts.
            client.Window.BeginInvoke(new Action(() => ClientSession.DialogButton(dialog, "Сохранить профиль…").PerformClick()));
            client.AnswerFileDialog(profile);
            client.Until(w => File.Exists(profile));
            // Closing with "Готово" returns to the main window before the next user is added.
            client.Do(w => ClientSession.DialogButton(dialog, "Готово").PerformClick());
        }

        [Fact]
        public void AdminAddsShowsDisablesDeletesAndRestoresUsers()
        {
            // Declared outside the first session so that the second session and the store edit can
            // reuse the same data folder.
            string home, alice, bob;
            using (var client = ClientSession.Start())
            {
                home = client.Home; alice = Path.Combine(home, "alice.belsano"); bob = Path.Combine(home, "bob.belsano");
                client.Configure(client.AdminToken, tun: false);
                CheckRights(client);
                client.Until(w => Row(client, "admin") != null);
                client.ClickLater("Добавить пользователя");
                // Pressing create with an empty name must be refused with the footer message
                // checked next.
                client.Dialog("Новый пользователь", d => ClientSession.DialogButton(d, "Создать").PerformClick());
                client.Until(w => client.Text("footer") == "Введите название.");
                AddUser(client, "alice", alice);
                AddUser(client, "bob", bob);
                client.Until(w => Row(client, "alice") != null && Row(client, "bob") != null);
                // Column 3 holds QR availability; a freshly issued key keeps its secret, so its QR
                // can be shown again.
                Assert.Equal("QR доступен", client.Read(w => Row(client, "alice").SubItems[3].Text));
                Select(client, "alice");
                client.ClickLater("Показать QR-код");
                SaveIssuedProfile(client, "alice", Path.Combine(home, "alice-again.belsano"));
                // Showing alice's QR a second time must produce a profile file with exactly the
                // same contents as the first.
                Assert.Equal(File.ReadAllText(alice), File.ReadAllText(Path.Combine(home, "alice-again.belsano")));
                // Alice is selected again before each action, so each action applies to her
                // whatever the list selects after the previous update.
                Select(client, "alice");
                client.Click("Отключить");
                client.Until(w => Row(client, "alice").SubItems[2].Text == "Отключён");
                Select(client, "alice");
                client.Click("Включить");
                client.Until(w => Row(client, "alice").SubItems[2].Text == "Активен");
                Select(client, "alice");
                client.Click("Удалить пользователя");
                client.Until(w => Row(client, "alice") == null);
                Select(client, "admin");
                // For the admin's own row, both the disable/enable and delete buttons stay
                // disabled.
                Assert.False(client.Read(w => client.Field<Button>(w, "setUserState").Enabled || client.Field<Button>(w, "deleteUser").Enabled));
            }
            // A key kept by an older store: only its hash, so its profile cannot be shown until imported.
            string store = Path.Combine(home, "BelsaNo", "users.json");
            // JavaScriptSerializer turns nested JSON arrays into ArrayList when the target type is
            // object, hence the cast for bob's keys.
            var json = new JavaScriptSerializer();
            var users = json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(store));
            var key = (Dictionary<string, object>)((System.Collections.ArrayList)users.First(u => (string)u["name"] == "bob")["keys"])[0];
            // Removing the secret and marking the key not recoverable leaves bob's key in the form
            // the comment above describes.
            key.Remove("secret"); key["recoverable"] = false;
            File.WriteAllText(store, json.Serialize(users));
            using (var client = ClientSession.Restart(home))
            {
                // Read from admin.belsano, not from the token box, so it stays the admin key after
                // bob's profile is imported below.
                string admin = client.AdminToken;
                CheckRights(client);
                client.Until(w => Row(client, "bob") != null);
                // Without a stored secret, column 3 no longer offers the QR and asks for a
                // connection instead.
                Assert.Equal("Нужно подключение", client.Read(w => Row(client, "bob").SubItems[3].Text));
                Select(client, "bob");
                // Importing bob's saved profile supplies the missing secret, so the key dialog
                // opens again and bob's row returns to "QR доступен".
                client.AnswerFileDialog(() => client.Click("Импортировать старый профиль…"), bob);
                SaveIssuedProfile(client, "bob", Path.Combine(home, "bob-again.belsano"));
                client.Until(w => Row(client, "bob").SubItems[3].Text == "QR доступен");
                // The same file, imported as the client's own profile, replaces the admin key, so
                // the next rights check sees bob and refuses administration.
                client.AnswerFileDialog(() => client.Click("Импорт профиля…"), bob);
                client.Until(w => client.Field<TextBox>(w, "token").Text != admin);
                CheckRights(client);
                client.Until(w => client.Text("footer") == "Пользователь: bob. Администрирование недоступно.");
            }
        }

        [Fact]
        public void UpdateIsOfferedStagedAndTheInstallerStartsTheClientAgain()
        {
            using (var client = ClientSession.Start())
            {
                // The update check runs while connected in TUN mode, so the installer is asked to
                // start the client with /RECONNECT.
                client.Connect(tun: true);
                client.Click("Проверить");
                client.Until(w => client.Text("updateStatus") == "Установлена 1.4.0 · Доступна 1.4.1");
                Assert.StartsWith("NOx > 1.4.1", client.Text("releaseNotes"));
                client.Click("Обзор");
                Assert.True(client.Read(w => client.Field<Panel>(w, "overviewUpdatePanel").Visible));
                // The feed stages the installer stub here, beside the test assembly, and the test
                // runs that copy again below.
                string staged = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates", "BelsaNoSetup.exe");
                client.Click("Скачать и установить");
                // The installer waits for this (test) process, which stays: it is stopped here and
                // started again below for a process that ends.
                for (int wait = 0; wait < 100 && !client.Window.IsDisposed; wait++) System.Threading.Thread.Sleep(100);
                Assert.True(client.Window.IsDisposed);
                // The installer's command line must carry this test process's id and /RECONNECT;
                // /proc is read because Process does not expose arguments here.
                var installer = Process.GetProcesses().FirstOrDefault(p => Arguments(p).Contains("BelsaNoSetup.exe /UPDATE /WAITPID=" + Process.GetCurrentProcess().Id + " /RECONNECT"));
                Assert.NotNull(installer);
                installer.Kill();
                // `sleep 1` provides a process that ends after about a second, so the installer's
                // wait loop can finish and it can start the client.
                using (var waited = Process.Start("sleep", "1"))
                using (var again = Process.Start(new ProcessStartInfo("mono", "\"" + staged + "\" /UPDATE /WAITPID=" + waited.Id + " /RECONNECT") { UseShellExecute = false }))
                {
                    again.WaitForExit();
                    // The installer returned only after the process it waited for had ended.
                    Assert.True(waited.HasExited);
                }
                string history = Path.Combine(client.DataDir, "history.json");
                DateTime deadline = DateTime.UtcNow.AddSeconds(30);
                // Splitting on "Подключено" gives 3 parts only when the word occurs twice, once
                // for this test's connection and once for the reconnect by the client the
                // installer started.
                while (!(File.Exists(history) && File.ReadAllText(history).Split(new[] { "Подключено" }, StringSplitOptions.None).Length == 3) && DateTime.UtcNow < deadline)
                    System.Threading.Thread.Sleep(200);
                // The client the installer started, and any process whose command line names this
                // history file, are killed so they do not outlive the test.
                foreach (var started in Process.GetProcesses().Where(p => Arguments(p).Contains("BelsaNo.exe --after-update --reconnect") || Arguments(p).Contains(history)))
                    started.Kill();
                Assert.True(DateTime.UtcNow < deadline, "the client started by the installer did not reconnect");
            }
        }

        private static string Arguments(Process process)
        {
            // /proc/<pid>/cmdline separates arguments with NUL bytes, turned into spaces here; a
            // process that is gone or unreadable yields an empty string.
            try { return File.ReadAllText("/proc/" + process.Id + "/cmdline").Replace('\0', ' '); } catch (Exception) { return ""; }
        }

        [Fact]
        public void LabCapturesComparesKeepsObservationAndReportsTheBrowserFailure()
        {
            using (var client = ClientSession.Start())
            {
                // A free port keeps the local listener from colliding with other sockets on the
                // machine.
                client.Configure(client.AdminToken, tun: false, listenPort: ClientSession.FreePort());
                CheckRights(client);
                client.Until(w => Pages(client).Contains("NOx Lab"));
                // Index 3 is the admin-only transport entry that the rights check just added;
                // configuring again saves that choice with a new free port.
                client.Do(w => client.Field<ComboBox>(w, "transportMode").SelectedIndex = 3);
                client.Configure(client.AdminToken, tun: false, listenPort: ClientSession.FreePort());
                client.Power();
                // The capture button is awaited as well as the connected state, since clicking a
                // disabled button would do nothing.
                client.Until(w => client.State == "Подключено" && client.Field<Button>(w, "captureLab").Enabled);
                string labDir = client.Read(w => client.Field<string>(w, "labDir"));
                client.Click("Снять срез");
                client.Until(w => client.Text("labStatus").StartsWith("Срез сохранён"), 60);
                // Single fails unless the capture produced exactly one run folder.
                string run = Directory.GetDirectories(labDir, "run-*").Single();
                Assert.Contains("\"reason\":\"Ручная проверка\"", File.ReadAllText(Path.Combine(run, "incident.json")));
                Assert.Contains("1 · ok · ", File.ReadAllText(Path.Combine(run, "summary.txt")));
                client.Click("Сравнить 256 / 512 потоков");
                // Comparison folders end in "capacity"; waiting for exactly one of them allows up
                // to 120 s for both runs.
                client.Until(w => Directory.GetDirectories(labDir, "run-*capacity").Length == 1, 120);
                string capacity = File.ReadAllText(Path.Combine(Directory.GetDirectories(labDir, "run-*capacity")[0], "summary.txt"));
                // The summary records 503 answers per run: 72 of 96 requests at 256 streams
                // against none at 512.
                Assert.Contains("256 потоков · HTTP 503: 72/96", capacity);
                Assert.Contains("512 потоков · HTTP 503: 0/96", capacity);
                // The next comparison starts only once the button is enabled again after the first
                // one.
                client.Until(w => client.Field<Button>(w, "compareConnections").Enabled, 60);
                client.Click("Сравнить 1 / 2 TCP");
                client.Until(w => Directory.GetDirectories(labDir, "run-*connections").Length == 1, 120);
                Assert.Contains("Пара 2 · TCP-сокетов 2", File.ReadAllText(Path.Combine(Directory.GetDirectories(labDir, "run-*connections")[0], "summary.txt")));
                // Three history entries: the manual capture and the two comparisons.
                client.Until(w => client.Field<ListBox>(w, "labHistory").Items.Count == 3);
                client.Do(w => client.Field<CheckBox>(w, "observeLab").Checked = false);
                // Do returns after the checkbox handler has run, so the file already holds "0"
                // when it is read here.
                Assert.Equal("0", File.ReadAllText(Path.Combine(labDir, "observe.txt")));
                client.Click("Открыть журналы");
                // Opening the logs replaces the status text with a message of its own, not the
                // capture message.
                Assert.NotEqual("", client.Text("labStatus"));
                Assert.DoesNotContain("Срез", client.Text("labStatus"));
            }
        }
    }
}

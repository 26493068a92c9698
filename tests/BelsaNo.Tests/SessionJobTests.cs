/*
 * Drives the client's everyday jobs through its window: saving and reloading encrypted settings,
 * profile import, connecting and relaying traffic, server checks, exclusions, history, speed
 * tests, tray use and the start arguments. Several tests end one ClientSession and open another on
 * the same home to prove what was kept on disk. EchoSite is a loopback server reached through the
 * client's SOCKS5 listener, so relayed bytes and traffic counters can be checked exactly. State is
 * awaited with Until, since engine answers arrive after the click handlers return.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace BelsaNo.Tests
{
    /// The client's jobs driven through its window, with the engine stand-in beside it.
    public class SessionJobTests
    {
        [Fact]
        public void SettingsAreSavedEncryptedAndLoadedWithTheLegacyEndpointMigrated()
        {
            // The home is kept outside the first session so the restarted client loads the
            // settings that session saved.
            string home;
            using (var client = ClientSession.Start())
            {
                home = client.Home;
                string token = client.AdminToken;
                client.Do(w =>
                {
                    // A legacy endpoint is saved on purpose; after the restart it must come back
                    // as the current service endpoint.
                    client.Field<TextBox>(w, "endpoint").Text = "https://legacy-host.example/api/stream";
                    client.Field<ComboBox>(w, "transportConnections").SelectedIndex = 3;
                    client.Field<NumericUpDown>(w, "downloadBudgetMbps").Value = 120;
                });
                client.Configure(token, tun: false, listenPort: 1090);
                // Configure pressed the first save button, whose caption then confirms the save.
                Assert.Equal("Сохранено ✓", client.Read(w => client.Field<System.Collections.Generic.List<Button>>(w, "saveButtons")[0].Text));
                // The raw file, read as UTF-8, must not contain the key, so the key is not stored
                // as plain text.
                Assert.DoesNotContain(token, Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(client.DataDir, "settings.dat"))));
            }
            using (var client = ClientSession.Restart(home))
            {
                Assert.Equal("https://vpn-service.example/api/stream", client.Text("endpoint"));
                Assert.Equal("127.0.0.1:1090", client.Text("listen"));
                // Index 0 because the settings were saved with tun: false.
                Assert.Equal(0, client.Read(w => client.Field<ComboBox>(w, "mode").SelectedIndex));
                Assert.Equal(3, client.Read(w => client.Field<ComboBox>(w, "transportConnections").SelectedIndex));
                Assert.Equal(120, client.Read(w => client.Field<NumericUpDown>(w, "downloadBudgetMbps").Value));
                Assert.Equal(client.AdminToken, client.Text("token"));
            }
        }

        [Fact]
        public void ImportFillsTheProfileAndRefusesBadOnesAndWhileConnected()
        {
            using (var client = ClientSession.Start())
            {
                string token = client.AdminToken, admin = Path.Combine(client.DataDir, "admin.belsano");
                string plain = Path.Combine(client.Home, "plain.belsano"), shortKey = Path.Combine(client.Home, "short.belsano");
                // Rejected because of its plain http endpoint, even though its key is valid.
                File.WriteAllText(plain, "{\"endpoint\":\"http://vpn-service.example/api/stream\",\"token\":\"" + token + "\"}");
                // Rejected because of its five-character key, even though its endpoint is https.
                File.WriteAllText(shortKey, "{\"endpoint\":\"https://vpn-service.example/api/stream\",\"token\":\"short\"}");
                // A different endpoint is typed first, so the following check proves the import
                // replaced it.
                client.Do(w => client.Field<TextBox>(w, "endpoint").Text = "https://other.example/x");
                client.AnswerFileDialog(() => client.Click("Импорт профиля…"), admin);
                client.Until(w => client.Field<TextBox>(w, "token").Text == token);
                Assert.Equal("https://vpn-service.example/api/stream", client.Text("endpoint"));
                foreach (string bad in new[] { plain, shortKey })
                {
                    client.AnswerFileDialog(() => client.Click("Импорт профиля…"), bad);
                    client.Until(w => client.Text("footer") == "Некорректный профиль");
                }
                client.Connect(tun: true);
                // A plain Click is used because no file dialog opens while connected; the refusal
                // appears in the footer as soon as the handler returns.
                client.Click("Импорт профиля…");
                Assert.Equal("Сначала отключите туннель, чтобы заменить профиль.", client.Text("footer"));
            }
        }

        [Fact]
        public void PowerButtonConnectsRelaysCountedTrafficAndDisconnects()
        {
            using (var client = ClientSession.Start())
            using (var site = new EchoSite())
            {
                int port = ClientSession.FreePort();
                client.Connect(tun: false, listenPort: port);
                // The site answers 23 zero bytes to a 23-byte request, and FetchThroughSocks
                // counts them until the site closes the connection.
                Assert.Equal(23, site.FetchThroughSocks(port, 23));
                // Both counters must show 23 bytes, so the SOCKS handshake bytes are not counted
                // as traffic.
                client.Until(w => client.Text("download") == "23 Б" && client.Text("upload") == "23 Б");
                client.Until(w => client.Text("terminalSession") != "Сеанс 00:00:00");
                client.Power();
                client.Until(w => client.State == "Готов к подключению");
                // After disconnecting, nothing listens on the SOCKS port any more, so the
                // connection attempt itself throws.
                Assert.Throws<SocketException>(() => site.FetchThroughSocks(port, 1));
            }
        }

        [Fact]
        public void ServerCheckInTheErrorStateShowsTheEnginesAnswer()
        {
            using (var client = ClientSession.Start())
            {
                string token = client.AdminToken;
                // A forty-character unknown key makes the connection fail, which puts the client
                // into its error state.
                client.Configure(new string('k', 40), tun: true);
                client.Power();
                client.Until(w => client.State == "Нет соединения");
                Assert.Equal("Сервер не знает этот ключ доступа.", client.Text("detail"));
                client.Click("Проверить сервер");
                client.Until(w => client.Text("diagnostic") == "Сервер не знает этот ключ доступа.");
                // The valid key is saved without reconnecting, and the next server check must
                // report it as accepted.
                client.Configure(token, tun: true);
                client.Click("Проверить сервер");
                client.Until(w => client.Text("diagnostic") == "Сервер ответил · ключ доступа принят");
            }
        }

        [Fact]
        public void ExceptionsAutosaveListInvalidSitesKeepTheValidDnsAndOfferReconnect()
        {
            string home;
            using (var client = ClientSession.Start())
            {
                home = client.Home;
                client.Connect(tun: true);
                client.Do(w =>
                {
                    client.Field<TextBox>(w, "bypassApps").Text = "game.exe";
                    // The second line carries a scheme and a path, which the site list does not
                    // accept.
                    client.Field<RichTextBox>(w, "bypassSites").Text = "example.com\nhttps://bad.example/path";
                    // "9.9" is not a usable DNS address, so the previous valid server stays in
                    // use.
                    client.Field<TextBox>(w, "tunDNS").Text = "9.9";
                    client.Field<CheckBox>(w, "allowLAN").Checked = false;
                });
                client.Until(w => client.Text("appsSaveHint").StartsWith("Приложения сохранены"));
                client.Until(w => client.Text("networkSaveHint").StartsWith("Строка 2: "));
                Assert.Contains("Пока используется 1.1.1.1", client.Text("networkSaveHint"));
                Assert.Equal(TerminalTheme.Error, client.Read(w =>
                {
                    var box = client.Field<RichTextBox>(w, "bypassSites");
                    // Line index 1 is the second line; its first three characters are selected to
                    // read the colour the editor gave the invalid entry.
                    box.Select(box.GetFirstCharIndexFromLine(1), 3);
                    return box.SelectionColor;
                }));
                client.Click("Исключения");
                // Changing exclusions while connected shows a reconnect button on the Exclusions
                // page.
                Assert.True(client.Read(w => client.Field<Button>(w, "exclusionsReconnect").Visible));
                client.Do(w => ClientSession.Press(client.Field<Button>(w, "exclusionsReconnect")));
                client.Until(w => client.State == "Подключено" && !client.Field<Button>(w, "exclusionsReconnect").Visible);
            }
            using (var client = ClientSession.Restart(home))
            {
                Assert.Equal("game.exe", client.Text("bypassApps"));
                // The DNS box keeps the invalid text as typed, while the last valid server is
                // stored apart from it.
                Assert.Equal("9.9", client.Text("tunDNS"));
                Assert.False(client.Read(w => client.Field<CheckBox>(w, "allowLAN").Checked));
                Assert.Equal("1.1.1.1", client.Read(w => client.Field<string>(w, "lastValidTunDNS")));
            }
        }

        [Fact]
        public void HistoryListsEngineEventsSavesTheReportAndChecksTheNetwork()
        {
            using (var client = ClientSession.Start())
            {
                client.Connect(tun: true);
                // Power on a connected client disconnects it, producing the second history entry.
                client.Power();
                client.Until(w => client.State == "Готов к подключению");
                Func<ListView> history = () => client.Field<ListView>(client.Window, "history");
                client.Until(w => history().Items.Count == 2);
                // Newest entries come first: the disconnect at index 0, the connect at index 1.
                Assert.StartsWith("Отключено", client.Read(w => history().Items[0].SubItems[2].Text));
                Assert.StartsWith("Подключено · admin · режим tun", client.Read(w => history().Items[1].SubItems[2].Text));
                string report = Path.Combine(client.Home, "report.json");
                client.AnswerFileDialog(() => client.Click("Сохранить отчёт…"), report);
                client.Until(w => File.Exists(report));
                Assert.Contains("\"state\":\"disconnected\"", File.ReadAllText(report));
                // The TUN check runs with no session, so its entry reports the disconnected state
                // and becomes the newest of three.
                client.Click("Проверить TUN");
                client.Until(w => history().Items.Count == 3);
                Assert.Equal("Проверка сети: сеанса нет (disconnected)", client.Read(w => history().Items[0].SubItems[2].Text));
            }
        }

        [Fact]
        public void SpeedTestsRunDirectAndThroughTunAndStop()
        {
            using (var client = ClientSession.Start())
            {
                // Only configured, not connected, so the first test measures the direct path.
                client.Configure(client.AdminToken, tun: true);
                client.Do(w => ClientSession.Press(client.Field<Button>(w, "speedDirect")));
                client.Until(w => client.Field<ListView>(w, "speedResults").Items.Count == 1);
                Assert.StartsWith("Напрямую: ↓ ", client.Text("speedSummary"));
                Assert.StartsWith("↓ ", client.Text("overviewResult"));
                client.Power();
                client.Until(w => client.State == "Подключено" && client.Field<Button>(w, "speedTunnel").Enabled);
                client.Do(w => ClientSession.Press(client.Field<Button>(w, "speedTunnel")));
                client.Until(w => client.Field<ListView>(w, "speedResults").Items.Count == 2);
                // Index 0 is the newest result, so the tunnel run sits above the direct one.
                Assert.Equal("TUN", client.Read(w => client.Field<ListView>(w, "speedResults").Items[0].SubItems[1].Text));
                Assert.Contains("% от прямого замера", client.Text("speedSummary"));
                client.Until(w => client.Field<Button>(w, "speedTunnel").Enabled);
                // A second tunnel run is started only to be stopped while in progress.
                client.Do(w => ClientSession.Press(client.Field<Button>(w, "speedTunnel")));
                client.Until(w => client.Field<Button>(w, "speedStop").Enabled);
                client.Do(w => ClientSession.Press(client.Field<Button>(w, "speedStop")));
                client.Until(w => client.Text("speedStatus") == "Замер остановлен.");
                // A stopped run adds no row, so the two finished results remain.
                Assert.Equal(2, client.Read(w => client.Field<ListView>(w, "speedResults").Items.Count));
            }
        }

        [Fact]
        public void TrayHidesOnCloseConnectsDisconnectsAndExitsWithTheEngine()
        {
            using (var client = ClientSession.Start())
            {
                client.Configure(client.AdminToken, tun: true);
                // Closing the window hides it to the tray instead of ending the client.
                client.Do(w => w.Close());
                Assert.False(client.Read(w => w.Visible));
                client.Do(w => client.Field<ToolStripMenuItem>(w, "trayConnect").PerformClick());
                client.Until(w => client.Field<ToolStripMenuItem>(w, "trayStatus").Text == "Подключено");
                client.Do(w => client.Field<ToolStripMenuItem>(w, "trayDisconnect").PerformClick());
                client.Until(w => client.Field<ToolStripMenuItem>(w, "trayStatus").Text == "Отключено");
                client.Do(w => client.Field<ContextMenuStrip>(w, "trayMenu").Items.Cast<ToolStripItem>().First(i => i.Text == "Открыть NOx >").PerformClick());
                Assert.True(client.Read(w => w.Visible));
                // The engine's process id is read before exiting, to check afterwards that the
                // process is gone.
                int engine = client.Read(w => client.Field<System.Diagnostics.Process>(w, "engine").Id);
                client.Do(w => client.Field<ContextMenuStrip>(w, "trayMenu").Items.Cast<ToolStripItem>().First(i => i.Text == "Выйти").PerformClick());
                Assert.True(client.Window.IsDisposed);
                // GetProcessById throws ArgumentException when no process has that id, so the
                // engine ended together with the client.
                Assert.Throws<ArgumentException>(() => System.Diagnostics.Process.GetProcessById(engine));
            }
        }

        [Fact]
        public void AutomaticConnectionFollowsTheStartArguments()
        {
            string home;
            using (var client = ClientSession.Start())
            {
                home = client.Home;
                // Auto-connect is set before Configure, so the same save stores it together with
                // the admin key.
                client.Do(w => client.Field<CheckBox>(w, "autoConnectOnLaunch").Checked = true);
                client.Configure(client.AdminToken, tun: true);
            }
            foreach (var start in new[] { new string[0], new[] { "--startup", "--tray" }, new[] { "--after-update", "--reconnect" } })
                using (var client = ClientSession.Restart(home, start))
                {
                    client.Until(w => client.State == "Подключено");
                    // Only the "--startup --tray" pair starts hidden: no arguments gives true,
                    // startup/tray gives false, and after-update with reconnect gives true.
                    Assert.Equal(start.Length != 2 || start[0] != "--startup", client.Read(w => w.Visible));
                }
            // "--after-update" without "--reconnect" must not connect, even with auto-connect on.
            using (var client = ClientSession.Restart(home, "--after-update"))
            {
                client.Until(w => client.Field<string>(w, "snapshotJSON") != "{}");
                // Two seconds leave the client time to connect if it were going to, so the state
                // below shows that it stayed idle.
                System.Threading.Thread.Sleep(2000);
                Assert.Equal("Готов к подключению", client.State);
            }
        }

        /// A local site that answers every request with a number of bytes, reached through the relay.
        private sealed class EchoSite : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system pick a free loopback port, which FetchThroughSocks reads back
            /// from LocalEndpoint.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            internal EchoSite()
            {
                listener.Start();
                new System.Threading.Thread(() =>
                {
                    try
                    {
                        // Accepting ends with an exception when Dispose stops the listener; the
                        // catch lets the background thread end quietly.
                        while (true)
                            using (var peer = listener.AcceptTcpClient())
                            {
                                var stream = peer.GetStream();
                                int count = stream.ReadByte();
                                // The first byte has already been read, so the count - 1 remaining
                                // request bytes are drained before answering.
                                for (int left = count - 1; left > 0;) left -= stream.Read(new byte[left], 0, left);
                                // Closing the connection after the answer ends the sender's read
                                // loop, which reads until the stream closes.
                                stream.Write(new byte[count], 0, count);
                            }
                    }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            /// Sends a request of `count` bytes (the first says how many to answer) through SOCKS5 and returns what came back.
            internal int FetchThroughSocks(int socksPort, int count)
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, socksPort);
                    var stream = client.GetStream();
                    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    stream.Write(new byte[] { 5, 1, 0, 5, 1, 0, 1, 127, 0, 0, 1, (byte)(port >> 8), (byte)port }, 0, 13);
                    var head = new byte[12];
                    // Twelve bytes: the 2-byte method choice and the 10-byte CONNECT reply for an
                    // IPv4 address.
                    for (int done = 0; done < 12;) done += stream.Read(head, done, 12 - done);
                    var request = new byte[count];
                    // The first byte carries the count, so count must fit in one byte, that is at
                    // most 255.
                    request[0] = (byte)count;
                    stream.Write(request, 0, count);
                    int total = 0, read;
                    var buffer = new byte[256];
                    while ((read = stream.Read(buffer, 0, buffer.Length)) > 0) total += read;
                    return total;
                }
            }

            /// <summary>
            /// Stopping the listener also ends the accept loop running on the background thread.
            /// </summary>
            public void Dispose() { listener.Stop(); }
        }
    }
}

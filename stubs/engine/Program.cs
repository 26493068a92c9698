// Stand-in for the NOx client's core engine, belsano-windows-amd64.exe. The real engine is a whole
// VPN engine (TUN driver, server transport); this console program speaks the same JSON-lines protocol
// on its standard input and output, as the client starts it (ui-backend -history-file <path>), and does
// the work this machine can do: a user store in place of the server's accounts, a real SOCKS5 relay
// in socks mode, speed tests measured over loopback. There is no TUN device: a TUN session is up but
// relays nothing.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace BelsaNo.Engine {
    internal static class Program {
        internal static int Main(string[] args) {
            int index = Array.IndexOf(args, "-history-file");
            if (args.Length == 0 || args[0] != "ui-backend" || index < 0 || index + 1 >= args.Length) {
                Console.Error.WriteLine("usage: belsano-windows-amd64 ui-backend -history-file <path>");
                return 2;
            }
            return new Engine(Path.GetFullPath(args[index + 1])).Run();
        }
    }

    internal sealed partial class Engine {
        internal const string DefaultEndpoint = "https://vpn-service.example/api/stream";
        static readonly TimeSpan PhaseLength = TimeSpan.FromSeconds(3);
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        readonly object gate = new object();
        readonly TextWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
        readonly string historyFile, directory, speedFile;
        readonly List<Dictionary<string, object>> history, speedResults;
        readonly UserStore users;
        string state = "disconnected", detail = "", mode = "", transport = "", startedAt = "", listenAddress = "";
        DateTime started;
        SocksRelay relay, counters;
        long lastUploaded, lastDownloaded, uploadRate, downloadRate;
        bool speedRunning, speedCancelled;
        string speedMode = "", speedError = "";
        Dictionary<string, object> speedProgress;

        internal Engine(string historyFile) {
            this.historyFile = historyFile;
            directory = Path.GetDirectoryName(historyFile);
            Directory.CreateDirectory(directory);
            speedFile = Path.Combine(directory, "speed.json");
            history = LoadList(historyFile);
            speedResults = LoadList(speedFile);
            users = new UserStore(directory, json);
        }

        internal int Run() {
            Publish();
            using (new Timer(delegate { Tick(); }, null, 1000, 1000)) {
                var input = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
                string line;
                while ((line = input.ReadLine()) != null) {
                    Dictionary<string, object> request;
                    try { request = json.Deserialize<Dictionary<string, object>>(line); } catch { continue; }
                    if (request == null) continue;
                    if (S(request, "command") == "quit") break;
                    try { Handle(request); }
                    catch (Exception error) { Reply((int)N(request, "id"), error.Message, null); }
                    // The client re-reads what it may do (its power button) from snapshots, so one
                    // follows every command.
                    lock (gate) Publish();
                }
            }
            // quit, or the client went away: stop what runs and keep the history.
            lock (gate) { speedCancelled = true; CloseRelay(); SaveList(historyFile, history); }
            return 0;
        }

        void Handle(Dictionary<string, object> request) {
            int id = (int)N(request, "id");
            var config = request.ContainsKey("config") ? request["config"] as Dictionary<string, object> : null;
            var data = (request.ContainsKey("data") ? request["data"] as Dictionary<string, object> : null) ?? new Dictionary<string, object>();
            switch (S(request, "command")) {
                case "connect": Connect(id, config); break;
                case "disconnect": Disconnect(id); break;
                case "diagnose": Reply(id, CheckServer(config, out _) ?? "", null); break;
                case "network-check": NetworkCheck(id); break;
                case "sites-analyze": Reply(id, "", new Dictionary<string, object> { { "issues", AnalyzeSites(S(data, "raw")) } }); break;
                case "speed-direct": StartSpeed(id, false, config); break;
                case "speed-tunnel": StartSpeed(id, true, config); break;
                case "speed-cancel": lock (gate) speedCancelled = true; Reply(id, "", null); break;
                default: if (!HandleAccount(id, S(request, "command"), config, data)) Reply(id, "Неизвестная команда: " + S(request, "command"), null); break;
            }
        }

        /// The server's check of a config: an https endpoint with a path and a key its store holds
        /// enabled. Returns the reason it is refused, or null with the key's user.
        string CheckServer(Dictionary<string, object> config, out Dictionary<string, object> user) {
            user = null;
            if (config == null) return "Нет настроек подключения.";
            Uri endpoint;
            if (!Uri.TryCreate(S(config, "endpoint"), UriKind.Absolute, out endpoint) || endpoint.Scheme != "https" || endpoint.AbsolutePath == "/")
                return "Сервер принимает только HTTPS-адрес с путём подключения.";
            string token = S(config, "token");
            if (token.Length < 32) return "Ключ доступа короче 32 символов.";
            return users.Authenticate(token, out user);
        }

        void Connect(int id, Dictionary<string, object> config) {
            lock (gate) {
                if (state == "connected" || state == "connecting") { Reply(id, "Подключение уже установлено.", null); return; }
                if (speedRunning) { Reply(id, "Дождитесь окончания замера скорости.", null); return; }
                state = "connecting"; detail = ""; Publish();
                Dictionary<string, object> user;
                string error = CheckServer(config, out user);
                string requestedMode = S(config, "mode") == "tun" ? "tun" : "socks";
                counters = null;
                if (error == null && requestedMode == "socks") {
                    try { counters = relay = new SocksRelay(S(config, "listen")); listenAddress = S(config, "listen"); }
                    catch (Exception bind) { error = "Не удалось открыть локальный адрес SOCKS5 " + S(config, "listen") + ": " + bind.Message; }
                }
                if (error != null) { Fail(error); Reply(id, error, null); return; }
                users.Remember(user, S(config, "token"));
                mode = requestedMode; transport = S(config, "transport"); state = "connected";
                started = DateTime.UtcNow; startedAt = started.ToString("o");
                lastUploaded = lastDownloaded = uploadRate = downloadRate = 0;
                Event("info", "Подключено · " + S(user, "name") + " · режим " + mode + " · транспорт " + transport +
                    (relay != null ? " · SOCKS5 " + listenAddress : ""));
                Publish();
                Reply(id, "", null);
            }
        }

        void Fail(string error) {
            CloseRelay();
            state = "error"; detail = error;
            Event("error", error);
            Publish();
        }

        void Disconnect(int id) {
            lock (gate) {
                if (state == "connected" || state == "connecting") {
                    state = "stopping"; Publish();
                    CloseRelay();
                    Event("info", "Отключено · сеанс " + (int)(DateTime.UtcNow - started).TotalSeconds + " с");
                }
                state = "disconnected"; detail = ""; uploadRate = downloadRate = 0; started = default(DateTime);
                Publish();
                Reply(id, "", null);
            }
        }

        void CloseRelay() { if (relay != null) { relay.Dispose(); relay = null; } }

        void NetworkCheck(int id) {
            lock (gate) {
                string seen = state != "connected" ? "сеанса нет (" + state + ")" :
                    mode == "tun" ? "сеанс TUN, устройства TUN на этой машине нет" :
                    "сеанс SOCKS5, " + (relay != null && relay.Listening ? "слушает " + listenAddress : "не слушает") +
                    ", потоков открыто " + relay.Opened + ", активных " + relay.Active;
                Event("info", "Проверка сети: " + seen);
                Publish();
                Reply(id, "", null);
            }
        }

        static readonly Regex DomainLabel = new Regex("^(?!-)[a-z0-9-]{1,63}(?<!-)$", RegexOptions.IgnoreCase);

        /// One issue for each non-empty line that is not a domain, an IP address or a CIDR.
        internal static List<object> AnalyzeSites(string raw) {
            var issues = new List<object>();
            string[] lines = raw.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++) {
                string message = SiteProblem(lines[i].Trim());
                if (message != null) issues.Add(new Dictionary<string, object> { { "line", i + 1 }, { "message", message } });
            }
            return issues;
        }

        static string SiteProblem(string rule) {
            if (rule == "") return null;
            if (rule.Contains("://")) return "адрес указан со схемой, нужен только домен";
            if (rule.Contains("/")) {
                string[] parts = rule.Split('/');
                IPAddress network; int prefix;
                if (parts.Length == 2 && IPAddress.TryParse(parts[0], out network) && IsAddress(parts[0]) && int.TryParse(parts[1], out prefix) && parts[1] == prefix.ToString(CultureInfo.InvariantCulture))
                    return prefix >= 0 && prefix <= (network.AddressFamily == AddressFamily.InterNetworkV6 ? 128 : 32) ? null : "неверная длина префикса подсети";
                return "указан путь, нужен только домен, IP или подсеть";
            }
            if (IsAddress(rule)) return null;
            if (Regex.IsMatch(rule, @":\d+$")) return "указан порт, нужен только домен или IP";
            string[] labels = rule.TrimEnd('.').Split('.');
            if (labels.Length < 2 || !labels.All(label => DomainLabel.IsMatch(label)) || labels[labels.Length - 1].All(char.IsDigit))
                return "это не домен, IP-адрес или подсеть";
            return null;
        }

        static bool IsAddress(string text) {
            IPAddress address;
            if (text.Contains(":")) return !text.Contains("%") && IPAddress.TryParse(text, out address);
            string[] parts = text.Split('.');
            int octet;
            return parts.Length == 4 && parts.All(part => int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out octet) && octet <= 255 && octet.ToString(CultureInfo.InvariantCulture) == part);
        }

        void StartSpeed(int id, bool tunnel, Dictionary<string, object> config) {
            lock (gate) {
                Dictionary<string, object> user;
                string error = speedRunning ? "Замер уже идёт." :
                    tunnel && !(state == "connected" && mode == "tun") ? "Для замера через TUN подключитесь в режиме TUN." :
                    CheckServer(config, out user);
                if (error != null) { Reply(id, error, null); return; }
                speedRunning = true; speedCancelled = false; speedError = ""; speedMode = tunnel ? "tun" : "direct";
                speedProgress = Progress("latency", 0, 0);
                Publish();
            }
            new Thread(delegate () { RunSpeed(id, tunnel, config); }) { IsBackground = true }.Start();
        }

        static Dictionary<string, object> Progress(string phase, double seconds, long bytes) {
            return new Dictionary<string, object> { { "phase", phase }, { "seconds", Math.Round(seconds, 2) }, { "bytes", bytes },
                { "mbps", seconds > 0 ? Math.Round(bytes * 8 / seconds / 1000000, 1) : 0.0 } };
        }

        /// Latency is the time to open a loopback TCP connection; download and upload each stream
        /// data over their own loopback connection for a few seconds and count what arrives.
        void RunSpeed(int id, bool tunnel, Dictionary<string, object> config) {
            string error = "";
            var listener = new TcpListener(IPAddress.Loopback, 0);
            try {
                listener.Start();
                var watch = Stopwatch.StartNew();
                using (var probe = new TcpClient()) probe.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                double latency = watch.Elapsed.TotalMilliseconds;
                listener.AcceptTcpClient().Close();
                double download = Phase(listener, "download", true);
                double upload = Phase(listener, "upload", false);
                var result = new Dictionary<string, object> {
                    { "time", DateTime.UtcNow.ToString("o") }, { "mode", tunnel ? "tun" : "direct" },
                    { "download", new Dictionary<string, object> { { "mbps", download } } },
                    { "upload", new Dictionary<string, object> { { "mbps", upload } } },
                    { "latencyMS", Math.Round(latency, 2) }, { "endpoint", new Uri(S(config, "endpoint")).Host } };
                if (S(config, "transport") == "udp-v14") result["udpDatagramBytes"] = N(config, "udpDatagramBytes");
                lock (gate) {
                    speedResults.Add(result);
                    if (speedResults.Count > 50) speedResults.RemoveAt(0);
                    SaveList(speedFile, speedResults);
                }
            } catch (Exception failure) {
                error = failure is OperationCanceledException ? "Замер остановлен." : "Замер не удался: " + failure.Message;
            } finally { listener.Stop(); }
            lock (gate) {
                speedRunning = false; speedProgress = null; speedError = error;
                Reply(id, error, null);
                Publish();
            }
        }

        double Phase(TcpListener listener, string phase, bool download) {
            using (var client = new TcpClient()) {
                client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                using (var server = listener.AcceptTcpClient()) {
                    Stream sender = (download ? server : client).GetStream(), receiver = (download ? client : server).GetStream();
                    new Thread(delegate () { var block = new byte[65536]; try { while (true) sender.Write(block, 0, block.Length); } catch { } }) { IsBackground = true }.Start();
                    var buffer = new byte[65536];
                    var watch = Stopwatch.StartNew();
                    long bytes = 0;
                    while (watch.Elapsed < PhaseLength) {
                        int read = receiver.Read(buffer, 0, buffer.Length);
                        if (read == 0) throw new IOException("соединение закрыто");
                        bytes += read;
                        lock (gate) {
                            if (speedCancelled) throw new OperationCanceledException();
                            speedProgress = Progress(phase, watch.Elapsed.TotalSeconds, bytes);
                        }
                    }
                    return (double)Progress(phase, watch.Elapsed.TotalSeconds, bytes)["mbps"];
                }
            }
        }

        void Tick() {
            lock (gate) {
                if (relay != null) {
                    long up = relay.Uploaded, down = relay.Downloaded;
                    uploadRate = up - lastUploaded; downloadRate = down - lastDownloaded;
                    lastUploaded = up; lastDownloaded = down;
                }
                if (state == "connected" || speedRunning) Publish();
            }
        }

        Dictionary<string, object> Snapshot() {
            var snapshot = new Dictionary<string, object> {
                { "state", state }, { "detail", detail }, { "mode", mode }, { "startedAt", startedAt },
                { "uptimeSeconds", state == "connected" ? (long)(DateTime.UtcNow - started).TotalSeconds : 0 },
                { "uploadRate", uploadRate }, { "downloadRate", downloadRate }, { "activeUDP", 0 },
                { "history", history },
                { "speed", new Dictionary<string, object> { { "running", speedRunning }, { "mode", speedMode }, { "progress", speedProgress },
                    { "results", speedResults }, { "error", speedError } } },
                { "transportPool", new Dictionary<string, object> { { "transport", transport } } } };
            snapshot["uploaded"] = counters == null ? 0 : counters.Uploaded;
            snapshot["downloaded"] = counters == null ? 0 : counters.Downloaded;
            snapshot["opened"] = counters == null ? 0 : counters.Opened;
            snapshot["failed"] = counters == null ? 0 : counters.Failed;
            snapshot["activeTCP"] = relay == null ? 0 : relay.Active;
            AddLabFields(snapshot);
            return snapshot;
        }

        void Publish() { Write(new Dictionary<string, object> { { "kind", "snapshot" }, { "snapshot", Snapshot() } }); }

        void Reply(int id, string error, Dictionary<string, object> data) {
            var reply = new Dictionary<string, object> { { "id", id }, { "error", error ?? "" } };
            if (data != null) reply["data"] = data;
            Write(reply);
        }

        void Write(object value) {
            lock (output) {
                try { output.WriteLine(json.Serialize(value)); output.Flush(); } catch (IOException) { }
            }
        }

        void Event(string level, string message) {
            history.Add(new Dictionary<string, object> { { "time", DateTime.UtcNow.ToString("o") }, { "level", level }, { "message", message } });
            if (history.Count > 200) history.RemoveAt(0);
            SaveList(historyFile, history);
        }

        List<Dictionary<string, object>> LoadList(string file) {
            try {
                if (File.Exists(file)) return json.Deserialize<List<Dictionary<string, object>>>(File.ReadAllText(file, Encoding.UTF8)) ?? new List<Dictionary<string, object>>();
            } catch (Exception) { }
            return new List<Dictionary<string, object>>();
        }

        void SaveList(string file, List<Dictionary<string, object>> list) {
            string pending = file + ".pending";
            File.WriteAllText(pending, json.Serialize(list), new UTF8Encoding(false));
            if (File.Exists(file)) File.Delete(file);
            File.Move(pending, file);
        }

        internal static string S(Dictionary<string, object> d, string key) { return d != null && d.ContainsKey(key) && d[key] != null ? Convert.ToString(d[key], CultureInfo.InvariantCulture) : ""; }
        internal static double N(Dictionary<string, object> d, string key) { return d != null && d.ContainsKey(key) && d[key] != null ? Convert.ToDouble(d[key], CultureInfo.InvariantCulture) : 0; }
    }
}

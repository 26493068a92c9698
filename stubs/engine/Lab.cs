// Part of the engine stand-in (see Program.cs): the NOx Lab figures, taken from the relay's own flows
// and from timed transfers over loopback connections the stand-in opens to itself.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BelsaNo.Engine {
    internal sealed partial class Engine {
        const int FileBytes = 32 << 20;

        void AddLabFields(Dictionary<string, object> snapshot) {
            if (relay != null)
                snapshot["flowFailures"] = new Dictionary<string, object> { { "direct", 0 }, { "tunnel", relay.Failed }, { "beforeRoute", 0 } };
        }

        /// Why the lab cannot measure the client's session, or null.
        string LabSession(Dictionary<string, object> config, Dictionary<string, object> data) {
            Dictionary<string, object> user;
            string refused = CheckServer(config, out user);
            if (refused != null) return refused;
            if (S(user, "role") != "admin") return "NOx Lab доступна только администратору.";
            if (state != "connected" || (transport != "http2" && transport != "http2-test")) return "Нет подключения по HTTP/2 для замера.";
            return S(data, "session") == startedAt ? null : "Сеанс сменился, замер отменён.";
        }

        void Lab(int id, string command, Dictionary<string, object> config, Dictionary<string, object> data) {
            string refused;
            lock (gate) refused = LabSession(config, data);
            if (refused != null) {
                Reply(id, refused, command == "lab-sample" ? new Dictionary<string, object> { { "supported", false } } : null);
                return;
            }
            if (command == "lab-sample") { lock (gate) Reply(id, "", Sample()); return; }
            new Thread(delegate () {
                try {
                    Reply(id, "", command == "lab-probes" ? Probes((int)Math.Max(1, N(config, "transportConnections")))
                        : new Dictionary<string, object> { { "rows", command == "lab-capacity" ? Capacity() : Connections() } });
                } catch (Exception failure) { Reply(id, failure.Message, null); }
            }) { IsBackground = true }.Start();
        }

        /// The relay's flows: bytes each got along the path, bytes sent since the last sample, and the
        /// flows that wait (to open, or for an answer after the client wrote).
        Dictionary<string, object> Sample() {
            var sockets = new List<object>(); var flows = new List<object>(); var waits = new List<Dictionary<string, object>>();
            DateTime now = DateTime.UtcNow;
            Flow[] seen = relay == null ? new Flow[0] : relay.Flows.ToArray();
            foreach (Flow flow in seen) {
                long sent = Interlocked.Read(ref flow.ClientWrite), received = Interlocked.Read(ref flow.TargetRead);
                var record = new Dictionary<string, object> { { "flow", flow.Id.ToString() }, { "target", flow.Target },
                    { "targetWrite", Bytes(sent) }, { "targetRead", Bytes(received) }, { "http2Flushed", Bytes(received) } };
                if (flow.Closed != null) { record["closedUnixMS"] = (long)(flow.Closed.Value - new DateTime(1970, 1, 1)).TotalMilliseconds; flows.Add(record); continue; }
                flows.Add(record);
                sockets.Add(new Dictionary<string, object> { { "flow", flow.Id.ToString() }, { "tcp", new Dictionary<string, object> { { "unsentBytes", 0 } } },
                    { "delta", new Dictionary<string, object> { { "ackedBytes", sent - flow.LastSampled }, { "retransmits", 0 } } } });
                flow.LastSampled = sent;
                string kind = !flow.Connected ? "open" : flow.LastClientWrite > flow.LastTargetRead ? "after-data" : null;
                if (kind == null) continue;
                waits.Add(new Dictionary<string, object> { { "flow", flow.Id.ToString() }, { "app", "" }, { "kind", kind },
                    { "ms", (long)(now - (kind == "open" ? flow.Opened : flow.LastClientWrite)).TotalMilliseconds },
                    { "clientWrite", Bytes(sent) }, { "clientRead", Bytes(received) } });
            }
            var sample = new Dictionary<string, object> { { "supported", true }, { "clientUTC", now.ToString("o") },
                { "frame", new Dictionary<string, object> { { "sockets", sockets }, { "flowTracing", true }, { "flows", flows } } } };
            if (waits.Count == 0) return sample;
            sample["waits"] = waits;
            sample["wait"] = waits.OrderByDescending(wait => (long)wait["ms"]).First();
            return sample;
        }

        static Dictionary<string, object> Bytes(long count) { return new Dictionary<string, object> { { "bytes", count } }; }

        /// One timed loopback connection per transport connection of the config.
        static Dictionary<string, object> Probes(int slots) {
            var rows = new List<object>();
            using (var server = new LoopbackServer(int.MaxValue))
                for (int slot = 1; slot <= slots; slot++) {
                    var watch = Stopwatch.StartNew();
                    string status;
                    try { using (TcpClient client = server.Open()) status = server.Request(client, 'r') ? "ok" : "refused"; }
                    catch (Exception failure) { status = failure.Message; }
                    rows.Add(new Dictionary<string, object> { { "slot", slot }, { "status", status }, { "elapsedMS", Math.Round(watch.Elapsed.TotalMilliseconds, 2) } });
                }
            return new Dictionary<string, object> { { "connections", rows } };
        }

        /// 248 held streams, then 3 series of 32 requests against a stream limit of 256 and of 512:
        /// the requests past the limit are refused (HTTP 503), then a 32 MiB file is downloaded.
        static List<object> Capacity() {
            var rows = new List<object>();
            foreach (int limit in new[] { 256, 512 })
                using (var server = new LoopbackServer(limit)) {
                    var held = Enumerable.Range(0, 248).Select(index => server.Open()).ToList();
                    foreach (TcpClient client in held) server.Request(client, 'h');
                    int refused = 0; var latencies = new List<double>();
                    for (int series = 0; series < 3; series++) {
                        var open = new List<TcpClient>();
                        for (int request = 0; request < 32; request++) {
                            var watch = Stopwatch.StartNew();
                            TcpClient client = server.Open();
                            open.Add(client);
                            if (server.Request(client, 'h')) latencies.Add(watch.Elapsed.TotalMilliseconds); else refused++;
                        }
                        open.ForEach(client => { client.Client.Shutdown(SocketShutdown.Both); client.Close(); });
                        server.Settle(248);
                    }
                    held.ForEach(client => client.Close());
                    latencies.Sort();
                    rows.Add(new Dictionary<string, object> { { "Limit", limit }, { "HTTP503", refused }, { "Attempts", 96 }, { "Success", latencies.Count },
                        { "P95MS", latencies.Count == 0 ? 0 : Math.Round(latencies[(int)Math.Ceiling(latencies.Count * 0.95) - 1], 2) },
                        { "DownloadMbps", Download(server, 1, 1)[1] } });
                }
            return rows;
        }

        /// Two 32 MiB downloads over one loopback TCP connection, then over two in parallel.
        static List<object> Connections() {
            var rows = new List<object>();
            using (var server = new LoopbackServer(int.MaxValue))
                foreach (int sockets in new[] { 1, 2 }) {
                    double[] result = Download(server, 2, sockets);
                    rows.Add(new Dictionary<string, object> { { "Pair", sockets }, { "ActualSockets", sockets }, { "Seconds", result[0] }, { "DownloadMbps", result[1] } });
                }
            return rows;
        }

        /// Downloads `files` files spread over `sockets` connections; returns {seconds, Mbit/s}.
        static double[] Download(LoopbackServer server, int files, int sockets) {
            var watch = Stopwatch.StartNew();
            var threads = Enumerable.Range(0, sockets).Select(index => new Thread(delegate () {
                using (TcpClient client = server.Open())
                    for (int file = index; file < files; file += sockets) server.Download(client);
            })).ToList();
            threads.ForEach(thread => thread.Start());
            threads.ForEach(thread => thread.Join());
            double seconds = watch.Elapsed.TotalSeconds;
            return new[] { Math.Round(seconds, 3), Math.Round((double)files * FileBytes * 8 / seconds / 1000000, 1) };
        }

        /// A loopback server with a limit on open streams: a stream past the limit is answered '5'
        /// (HTTP 503) and closed. 'h' holds a stream, 'r' answers at once, 'd' sends a 32 MiB file.
        sealed class LoopbackServer : IDisposable {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly int limit;
            int open;

            internal LoopbackServer(int limit) {
                this.limit = limit;
                listener.Start(512);
                new Thread(delegate () {
                    try { while (true) { TcpClient peer = listener.AcceptTcpClient(); new Thread(delegate () { Serve(peer); }) { IsBackground = true }.Start(); } }
                    catch (Exception) { }
                }) { IsBackground = true }.Start();
            }

            void Serve(TcpClient peer) {
                using (peer) {
                    NetworkStream stream = peer.GetStream();
                    try {
                        int command;
                        while ((command = stream.ReadByte()) >= 0) {
                            if (Interlocked.Increment(ref open) > limit) { Interlocked.Decrement(ref open); stream.WriteByte((byte)'5'); return; }
                            try {
                                stream.WriteByte((byte)'2');
                                if (command == 'd') { var block = new byte[1 << 20]; for (int sent = 0; sent < FileBytes; sent += block.Length) stream.Write(block, 0, block.Length); }
                                if (command == 'h') stream.ReadByte();
                            } finally { Interlocked.Decrement(ref open); }
                        }
                    } catch (Exception) { }
                }
            }

            internal TcpClient Open() { var client = new TcpClient(); client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port); return client; }

            internal bool Request(TcpClient client, char command) {
                NetworkStream stream = client.GetStream();
                stream.WriteByte((byte)command);
                return stream.ReadByte() == '2';
            }

            internal void Download(TcpClient client) {
                if (!Request(client, 'd')) throw new InvalidOperationException("HTTP 503");
                var buffer = new byte[1 << 20];
                for (int read = 0; read < FileBytes;) {
                    int count = client.GetStream().Read(buffer, 0, buffer.Length);
                    if (count == 0) throw new InvalidOperationException("соединение закрыто");
                    read += count;
                }
            }

            /// Waits until the closed requests have left the server.
            internal void Settle(int expected) {
                for (int wait = 0; wait < 1000 && Volatile.Read(ref open) > expected; wait++) Thread.Sleep(10);
            }

            public void Dispose() { listener.Stop(); }
        }
    }
}

// Part of the engine stand-in (see Program.cs): the SOCKS5 relay of a socks-mode session. CONNECT
// only, no authentication, outbound connections made directly from this machine; it counts the bytes
// and flows it relays.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace BelsaNo.Engine {
    /// One relayed TCP flow and how far its bytes got, for the NOx Lab.
    internal sealed class Flow {
        internal int Id;
        internal string Target;
        internal long ClientWrite, TargetRead, LastSampled;
        internal DateTime Opened = DateTime.UtcNow, LastClientWrite, LastTargetRead;
        internal bool Connected;
        internal DateTime? Closed;
    }

    internal sealed class SocksRelay : IDisposable {
        readonly TcpListener listener;
        internal readonly List<Flow> Flows = new List<Flow>();
        readonly List<TcpClient> open = new List<TcpClient>();
        long uploaded, downloaded, opened, failed, active;
        internal long Uploaded { get { return Interlocked.Read(ref uploaded); } }
        internal long Downloaded { get { return Interlocked.Read(ref downloaded); } }
        internal long Opened { get { return Interlocked.Read(ref opened); } }
        internal long Failed { get { return Interlocked.Read(ref failed); } }
        internal long Active { get { return Interlocked.Read(ref active); } }
        internal bool Listening { get; private set; }

        /// listen is host:port, an IPv6 host in brackets.
        internal SocksRelay(string listen) {
            int colon = listen.LastIndexOf(':');
            int port;
            if (colon <= 0 || !int.TryParse(listen.Substring(colon + 1), out port) || port < 1 || port > 65535)
                throw new FormatException("нужен адрес вида 127.0.0.1:1080");
            string host = listen.Substring(0, colon).Trim('[', ']');
            IPAddress address;
            if (!IPAddress.TryParse(host, out address)) address = Dns.GetHostAddresses(host)[0];
            listener = new TcpListener(address, port);
            listener.Start();
            Listening = true;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        void Accept() {
            try {
                while (true) {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(delegate () { Serve(client); }) { IsBackground = true }.Start();
                }
            } catch (Exception) { Listening = false; }
        }

        void Serve(TcpClient client) {
            TcpClient target = null;
            try {
                lock (open) open.Add(client);
                NetworkStream stream = client.GetStream();
                byte[] greeting = Read(stream, 2);
                byte[] methods = Read(stream, greeting[1]);
                if (greeting[0] != 5 || Array.IndexOf(methods, (byte)0) < 0) { stream.Write(new byte[] { 5, 0xFF }, 0, 2); return; }
                stream.Write(new byte[] { 5, 0 }, 0, 2);
                byte[] request = Read(stream, 4);
                string host;
                switch (request[3]) {
                    case 1: host = new IPAddress(Read(stream, 4)).ToString(); break;
                    case 4: host = new IPAddress(Read(stream, 16)).ToString(); break;
                    case 3: host = Encoding.ASCII.GetString(Read(stream, Read(stream, 1)[0])); break;
                    default: Answer(stream, 8); return;
                }
                byte[] port = Read(stream, 2);
                if (request[1] != 1) { Answer(stream, 7); return; }
                var flow = new Flow { Target = host + ":" + (port[0] << 8 | port[1]) };
                lock (Flows) { flow.Id = Flows.Count + 1; Flows.Add(flow); }
                target = new TcpClient();
                try { target.Connect(host, port[0] << 8 | port[1]); flow.Connected = true; }
                catch (SocketException) { Interlocked.Increment(ref failed); flow.Closed = DateTime.UtcNow; Answer(stream, 5); return; }
                lock (open) open.Add(target);
                Interlocked.Increment(ref opened);
                Interlocked.Increment(ref active);
                try {
                    Answer(stream, 0);
                    NetworkStream outbound = target.GetStream();
                    var back = new Thread(delegate () { Pump(outbound, stream, client.Client, ref downloaded, flow, false); }) { IsBackground = true };
                    back.Start();
                    Pump(stream, outbound, target.Client, ref uploaded, flow, true);
                    back.Join();
                } finally { Interlocked.Decrement(ref active); flow.Closed = DateTime.UtcNow; }
            } catch (Exception) {
            } finally {
                client.Close();
                if (target != null) target.Close();
                lock (open) { open.Remove(client); open.Remove(target); }
            }
        }

        static void Pump(Stream from, Stream to, Socket toSocket, ref long counter, Flow flow, bool up) {
            var buffer = new byte[32768];
            try {
                int read;
                while ((read = from.Read(buffer, 0, buffer.Length)) > 0) {
                    to.Write(buffer, 0, read);
                    Interlocked.Add(ref counter, read);
                    if (up) { Interlocked.Add(ref flow.ClientWrite, read); flow.LastClientWrite = DateTime.UtcNow; }
                    else { Interlocked.Add(ref flow.TargetRead, read); flow.LastTargetRead = DateTime.UtcNow; }
                }
                toSocket.Shutdown(SocketShutdown.Send);
            } catch (Exception) { }
        }

        static void Answer(Stream stream, byte code) {
            stream.Write(new byte[] { 5, code, 0, 1, 0, 0, 0, 0, 0, 0 }, 0, 10);
        }

        static byte[] Read(Stream stream, int count) {
            var data = new byte[count];
            for (int done = 0; done < count;) {
                int read = stream.Read(data, done, count - done);
                if (read == 0) throw new EndOfStreamException();
                done += read;
            }
            return data;
        }

        public void Dispose() {
            listener.Stop();
            Listening = false;
            lock (open) foreach (TcpClient client in open.ToArray()) if (client != null) client.Close();
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BelsaNo.Tests
{
    /// Runs the client the way Program starts it, on its own UI thread, with its data folder
    /// (the local application data folder) in a fresh temporary directory.
    internal sealed class ClientSession : IDisposable
    {
        internal static readonly object Gate = new object();

        private readonly Thread thread;
        internal readonly string Home;
        internal ClientWindow Window;
        private Exception Failure;

        private ClientSession(string home, string[] args)
        {
            Home = home;
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            thread = new Thread(() => { try { Program.Main(args); } catch (Exception e) { Failure = e; } });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            DateTime deadline = DateTime.UtcNow.AddSeconds(30);
            while ((Window = FindWindow()) == null || !Window.IsHandleCreated)
            {
                if (Failure != null || DateTime.UtcNow > deadline) throw new TimeoutException("The client window did not open.", Failure);
                Thread.Sleep(50);
            }
            // Ready as a user sees it: the engine has sent its first state.
            Until(w => Field<string>(w, "snapshotJSON") != "{}");
        }

        /// Mono lists only shown forms in Application.OpenForms; a client started in the tray is
        /// found among Mono's native windows instead.
        private static ClientWindow FindWindow()
        {
            var shown = Application.OpenForms.OfType<ClientWindow>().FirstOrDefault();
            if (shown != null) return shown;
            var windows = (System.Collections.Hashtable)typeof(Form).Assembly.GetType("System.Windows.Forms.Hwnd").GetField("windows", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            lock (windows)
                return windows.Values.Cast<object>().Select(h => Control.FromHandle((IntPtr)h.GetType().GetProperty("Handle").GetValue(h))).OfType<ClientWindow>().FirstOrDefault();
        }

        internal static ClientSession Start(params string[] args)
        {
            string home = Path.Combine(Path.GetTempPath(), "belsano-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            return Restart(home, args);
        }

        /// Starts the client again on the data folder of an earlier session.
        internal static ClientSession Restart(string home, params string[] args)
        {
            Monitor.Enter(Gate);
            try { return new ClientSession(home, args); } catch { Monitor.Exit(Gate); throw; }
        }

        internal string DataDir { get { return Path.Combine(Home, "BelsaNo"); } }

        /// The admin key of the engine stand-in's user store, from the admin.belsano it writes on first start.
        internal string AdminToken
        {
            get
            {
                string file = Path.Combine(DataDir, "admin.belsano");
                Until(w => File.Exists(file));
                return (string)new JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(File.ReadAllText(file))["token"];
            }
        }

        internal string Text(string field) { return Read(w => Field<Control>(w, field).Text); }

        internal void Until(Func<ClientWindow, bool> condition, int seconds = 30)
        {
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!Read(condition))
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("The window never reached the expected state; footer: " + Text("footer") + "; engine: " + Read(w => Field<string>(w, "snapshotJSON")));
                Thread.Sleep(100);
            }
        }

        /// Sets the connection page the way a user fills it in and saves it.
        internal void Configure(string token, bool tun, int listenPort = 1080)
        {
            Do(w =>
            {
                Field<TextBox>(w, "token").Text = token;
                Field<ComboBox>(w, "mode").SelectedIndex = tun ? 1 : 0;
                Field<TextBox>(w, "listen").Text = "127.0.0.1:" + listenPort;
                var save = Field<System.Collections.Generic.List<Button>>(w, "saveButtons")[0];
                if (save.Enabled) Press(save);
            });
        }

        /// Saves the admin key with the given mode and connects from the power button.
        internal void Connect(bool tun, int listenPort = 1080)
        {
            Configure(AdminToken, tun, listenPort);
            Power();
            Until(w => State == "Подключено");
        }

        internal void Power() { Until(w => Field<Button>(w, "connect").Enabled); Do(w => Press(Field<Button>(w, "connect"))); }

        internal string State { get { return Text("terminalConnectionTitle"); } }

        /// Answers the open or save file dialog that a click opened (Mono's managed dialog) with a path.
        internal void AnswerFileDialog(Action open, string path)
        {
            Window.BeginInvoke(open);
            AnswerFileDialog(path);
        }

        internal void AnswerFileDialog(string path)
        {
            Form dialog = null;
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            while ((dialog = Read(w => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm" && f.Visible))) == null)
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("No file dialog opened.");
                Thread.Sleep(100);
            }
            Do(w =>
            {
                ClientStartTests.Descendants(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown && c.GetType() == typeof(ComboBox)).Text = path;
                ((Button)dialog.AcceptButton).PerformClick();
            });
        }

        /// Waits for a dialog whose title starts with `title` and acts on it on the UI thread.
        internal void Dialog(string title, Action<Form> action)
        {
            Form dialog = null;
            DateTime deadline = DateTime.UtcNow.AddSeconds(20);
            while ((dialog = Read(w => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text.StartsWith(title) && f.Visible))) == null)
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("No dialog " + title);
                Thread.Sleep(100);
            }
            Do(w => action(dialog));
        }

        internal static Button DialogButton(Form dialog, string text)
        {
            return ClientStartTests.Descendants(dialog).OfType<Button>().First(b => b.Text == text);
        }

        internal static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        internal T Read<T>(Func<ClientWindow, T> read)
        {
            return (T)Window.Invoke(new Func<T>(() => read(Window)));
        }

        /// A control or value the window keeps in a private field.
        internal T Field<T>(ClientWindow window, string name)
        {
            return (T)typeof(ClientWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
        }

        internal void Do(Action<ClientWindow> action)
        {
            Window.Invoke(new Action(() => action(Window)));
        }

        internal void Click(string accessibleName)
        {
            Do(w => Press(ButtonNamed(accessibleName)));
        }

        /// Clicks a button that opens a modal dialog, without waiting for the dialog to close.
        internal void ClickLater(string accessibleName)
        {
            Window.BeginInvoke(new Action(() => Press(ButtonNamed(accessibleName))));
        }

        private Button ButtonNamed(string accessibleName)
        {
            return ClientStartTests.Descendants(Window).OfType<Button>().First(b => b.AccessibleName == accessibleName || b.Text == accessibleName);
        }

        /// Clicks a button as a user does: its page is shown first.
        internal static void Press(Button button)
        {
            for (Control parent = button.Parent; parent != null; parent = parent.Parent)
                if (parent is TabPage page) ((TabControl)page.Parent).SelectedTab = page;
            button.PerformClick();
        }

        public void Dispose()
        {
            // The tray menu's exit, which also closes a window hidden in the tray.
            try { Do(w => Field<ContextMenuStrip>(w, "trayMenu").Items.Cast<ToolStripItem>().First(i => i.Text == "Выйти").PerformClick()); }
            catch (InvalidOperationException) { }
            thread.Join(30000);
            Monitor.Exit(Gate);
        }
    }
}

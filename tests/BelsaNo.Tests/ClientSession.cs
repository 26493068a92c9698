using System;
using System.IO;
using System.Linq;
using System.Threading;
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
            while ((Window = Application.OpenForms.OfType<ClientWindow>().FirstOrDefault()) == null || !Window.IsHandleCreated)
            {
                if (Failure != null || DateTime.UtcNow > deadline) throw new TimeoutException("The client window did not open.", Failure);
                Thread.Sleep(50);
            }
        }

        internal static ClientSession Start(params string[] args)
        {
            Monitor.Enter(Gate);
            string home = Path.Combine(Path.GetTempPath(), "belsano-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            return new ClientSession(home, args);
        }

        internal T Read<T>(Func<ClientWindow, T> read)
        {
            return (T)Window.Invoke(new Func<T>(() => read(Window)));
        }

        internal void Do(Action<ClientWindow> action)
        {
            Window.Invoke(new Action(() => action(Window)));
        }

        internal void Click(string accessibleName)
        {
            Do(w => ClientStartTests.Descendants(w).OfType<Button>().First(b => b.AccessibleName == accessibleName || b.Text == accessibleName).PerformClick());
        }

        public void Dispose()
        {
            try { Window.Invoke(new Action(Application.Exit)); } catch (InvalidOperationException) { }
            thread.Join(30000);
            Monitor.Exit(Gate);
        }
    }
}

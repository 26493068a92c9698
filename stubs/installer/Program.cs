// Stand-in for the client's update installer. The engine stand-in's update feed stages it in updates/
// beside the client; the client starts it as `/UPDATE /WAITPID=<pid> [/RECONNECT]` and closes. It installs
// nothing: it waits for that process to end and starts the client again with --after-update (and
// --reconnect when asked), as the real installer does once it has replaced the files.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace BelsaNo.Installer {
    internal static class Program {
        internal static int Main(string[] args) {
            string wait = args.FirstOrDefault(arg => arg.StartsWith("/WAITPID=", StringComparison.OrdinalIgnoreCase));
            if (!args.Contains("/UPDATE", StringComparer.OrdinalIgnoreCase) || wait == null) {
                Console.Error.WriteLine("usage: BelsaNoSetup /UPDATE /WAITPID=<pid> [/RECONNECT]");
                return 2;
            }
            // Polled: Mono's WaitForExit does not wait for a process it did not start.
            try { while (true) { Process.GetProcessById(int.Parse(wait.Substring(9))).Dispose(); System.Threading.Thread.Sleep(200); } }
            catch (ArgumentException) { }
            string here = AppDomain.CurrentDomain.BaseDirectory;
            string client = new[] { Path.Combine(here, "BelsaNo.exe"), Path.Combine(here, "..", "BelsaNo.exe") }.First(File.Exists);
            Process.Start(new ProcessStartInfo(Path.GetFullPath(client), "--after-update" + (args.Contains("/RECONNECT", StringComparer.OrdinalIgnoreCase) ? " --reconnect" : "")) { UseShellExecute = false });
            return 0;
        }
    }
}

/*
 * Builds an installation tree in a temp folder, runs the watchdog there under mono-service and
 * reads back what it leaves behind: event log files and the daemon's PID file. Tests construct it,
 * call Start, poll with WaitFor on Events, EventCount, HasEvent or DaemonPid, and rely on Dispose.
 * Dispose stops the service through its lock file, kills any daemon still alive and deletes the
 * tree. Tests must run one at a time because of the assembly attribute below.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

// One service at a time: under Mono, a process that exits while a service lists the processes
// makes that list's ProcessName throw.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NsdWatchdog.Tests {
    /// <summary>
    /// An installation tree in a temp folder, with config/lexxsrv.&lt;a free port&gt;, and the service
    /// run there as README's start does. Dispose stops the service and the daemon by PID.
    /// </summary>
    sealed class Installation : IDisposable {
        public readonly string Root;
        public readonly string Bin;
        public readonly int Port;
        private Process service;

        public Installation(bool configDirectory = true, bool configFile = true) {
            Root = Path.Combine(Path.GetTempPath(), "nsdwatchdog-" + Guid.NewGuid().ToString("N"));
            // The trailing slash lets callers append names directly, as in Bin + "nsd.exe" or Bin
            // + @"..\config\lexxsrv.8000", which is the form the tests compare against the
            // daemon's argv.
            Bin = Path.Combine(Root, "bin") + "/";
            Directory.CreateDirectory(Bin);
            Directory.CreateDirectory(Path.Combine(Root, "etc"));
            Directory.CreateDirectory(Path.Combine(Root, "log"));
            string built = AppDomain.CurrentDomain.BaseDirectory;
            File.Copy(Path.Combine(built, "NsdWatchdog.exe"), Bin + "NsdWatchdog.exe");
            File.Copy(Path.Combine(built, "nsd.exe"), Bin + "nsd.exe");
            File.Copy(Path.Combine(built, "prelaunch.bat"), Path.Combine(Root, "etc", "prelaunch.bat"));
            // Binding port 0 lets the OS choose a free loopback port; the listener is stopped at
            // once so the daemon can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            if (configDirectory) {
                Directory.CreateDirectory(Path.Combine(Root, "config"));
                if (configFile) {
                    // The file stays empty because only its extension carries the port.
                    File.WriteAllText(Path.Combine(Root, "config", "lexxsrv." + Port), "");
                }
            }
        }

        public void Start(params string[] args) {
            // --no-daemon keeps mono-service in the foreground so this Process tracks the service;
            // -l names the lock file that Stop reads the PID from, and -d sets the working
            // directory.
            ProcessStartInfo info = new ProcessStartInfo("mono-service",
                "--no-daemon -l:" + Root + "/service.lock -d:" + Bin + " NsdWatchdog.exe " + string.Join(" ", args));
            info.UseShellExecute = false;
            info.WorkingDirectory = Bin;
            // MONO_IOMAP lets Mono resolve Windows-style paths with backslashes;
            // MONO_EVENTLOG_TYPE local: stores event log entries as files under Root/events, which
            // Events reads.
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Root + "/events";
            service = Process.Start(info);
        }

        /// <summary>
        /// Signals from this process: a kill command is a process that may exit while the service
        /// lists the processes.
        /// </summary>
        [DllImport("libc")]
        public static extern int kill(int pid, int signal);

        /// <summary>SIGTERM to the service, as its lock file's PID, which calls OnStop.</summary>
        public void Stop() {
            kill(int.Parse(File.ReadAllText(Root + "/service.lock").Trim()), 15);
            Assert.True(service.WaitForExit(30000), "the service did not stop");
        }

        public string[] Events() {
            string dir = Path.Combine(Root, "events", "Application");
            if (!Directory.Exists(dir)) {
                return new string[0];
            }
            return Directory.GetFiles(dir, "*.log").Select(File.ReadAllText).ToArray();
        }

        public bool HasEvent(int id, string text) {
            // Each entry file begins with its InstanceID line, so matching the whole line
            // including the newline keeps 4205 from matching 42050.
            return Events().Any(e => e.StartsWith("InstanceID: " + id + "\n") && e.Contains(text));
        }

        public int EventCount(int id) {
            return Events().Count(e => e.StartsWith("InstanceID: " + id + "\n"));
        }

        public int DaemonPid() {
            string file = Path.Combine(Root, "log", "lexxsrv.pid");
            int pid;
            // A missing file or text such as "not a number" gives 0, so callers can poll with !=
            // 0.
            return File.Exists(file) && int.TryParse(File.ReadAllText(file).Trim(), out pid) ? pid : 0;
        }

        public static bool IsAlive(int pid) {
            string stat = "/proc/" + pid + "/stat";
            // An exited but unreaped process still has a stat file, showing state Z after its
            // parenthesised name, and it counts as dead.
            return File.Exists(stat) && !File.ReadAllText(stat).Contains(") Z ");
        }

        public static void WaitFor(Func<bool> condition, int seconds, string what) {
            // Polls every 500 ms and fails with the awaited thing named once the deadline passes.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition()) {
                Assert.True(DateTime.Now < end, "waited " + seconds + " s for " + what);
                Thread.Sleep(500);
            }
        }

        public void Dispose() {
            // HasExited skips Stop for tests that already stopped the service.
            if (service != null && !service.HasExited) {
                Stop();
            }
            int pid = DaemonPid();
            // A daemon the PID file still names gets SIGKILL (9), so no process keeps running from
            // the tree deleted next.
            if (pid != 0 && IsAlive(pid)) {
                kill(pid, 9);
            }
            Directory.Delete(Root, true);
        }
    }
}

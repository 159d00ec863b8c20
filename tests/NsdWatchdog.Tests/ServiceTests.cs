/*
 * Checks the normal run under -d: both streams of the prelaunch script are logged, the daemon is
 * launched with the expected argv and answers HTTP on the installation's port, and Stop ends the
 * service and the daemon.
 */
using System.IO;
using System.Net;
using Xunit;

namespace NsdWatchdog.Tests {
    public class ServiceTests {
        [Fact]
        public void StartWithDebugRunsPrelaunchScriptAndLaunchesDaemon() {
            using (Installation nsd = new Installation()) {
                nsd.Start("-d");
                Installation.WaitFor(() => nsd.EventCount(4203) == 1 && nsd.DaemonPid() != 0, 60, "4203 and the PID file");

                Assert.True(nsd.HasEvent(4201, "P5 watchdog started (debug)"));
                Assert.True(nsd.HasEvent(4205, "Prelaunchscript: StdError: prelaunch: stderr line"));
                Assert.True(nsd.HasEvent(4205, "Prelaunchscript: StdOut: prelaunch: stdout line"));
                string[] argv = File.ReadAllText("/proc/" + nsd.DaemonPid() + "/cmdline").Split('\0');
                Assert.Equal(nsd.Bin + "nsd.exe", argv[0]);
                // The -t value keeps the backslash path relative to Bin as it was passed, so it is
                // compared as a string rather than as a resolved path.
                Assert.Equal(new[] { "-t", nsd.Bin + @"..\config\lexxsrv." + nsd.Port }, new[] { argv[1], argv[2] });
                // A 200 answer shows that the daemon listens on the port taken from the config
                // file's extension.
                using (HttpWebResponse resp = (HttpWebResponse)WebRequest.Create("http://localhost:" + nsd.Port).GetResponse()) {
                    Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
                }
            }
        }

        [Fact]
        public void StopKillsDaemon() {
            using (Installation nsd = new Installation()) {
                nsd.Start("-d");
                Installation.WaitFor(() => nsd.DaemonPid() != 0, 60, "the PID file");
                int pid = nsd.DaemonPid();

                nsd.Stop();

                Assert.True(nsd.HasEvent(4202, "P5 watchdog stopped"));
                // The daemon may outlive the service's exit for a moment, so its end is polled for
                // up to 10 s rather than asserted at once.
                Installation.WaitFor(() => !Installation.IsAlive(pid), 10, "the daemon to go");
            }
        }
    }
}

/*
 * Drives the watchdog service through its start flags and through broken installations, then
 * checks the events it writes and the daemon it leaves behind. Each test builds its own
 * Installation, starts the service under mono-service and polls the event files and the PID file
 * with WaitFor. It either calls Stop itself or lets Dispose stop the service and kill the daemon
 * by PID.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace NsdWatchdog.Tests {
    public class ErrorPathTests {
        [Fact]
        public void VerboseWritesStartsButNoDebugEvents() {
            using (Installation nsd = new Installation()) {
                nsd.Start("-v");
                // Waiting for the PID file as well as the event means a daemon process exists, so
                // Dispose can find it and kill it.
                Installation.WaitFor(() => nsd.EventCount(4203) == 1 && nsd.DaemonPid() != 0, 60, "4203 and the PID file");
                nsd.Stop();

                Assert.True(nsd.HasEvent(4201, "P5 watchdog started (verbose)"));
                // Under -d the prelaunch output arrives as 4205 events, so a count of 0 shows that
                // -v leaves those out.
                Assert.Equal(0, nsd.EventCount(4205));
            }
        }

        [Fact]
        public void NoArgumentStartsDaemonAndWritesNoEvent() {
            using (Installation nsd = new Installation()) {
                nsd.Start();
                Installation.WaitFor(() => nsd.DaemonPid() != 0, 60, "the PID file");
                nsd.Stop();

                // Events returns an empty array when no Application folder was created, so this
                // passes only if nothing at all was logged.
                Assert.Empty(nsd.Events());
            }
        }

        [Fact]
        public void NoConfigFileLogsErrorAndFallsBackToPort8000() {
            // configFile false creates the config folder but no lexxsrv.<port> file in it.
            using (Installation nsd = new Installation(configFile: false)) {
                // A file named lexxsrv with no extension names no port.
                File.WriteAllText(Path.Combine(nsd.Root, "config", "lexxsrv"), "");
                nsd.Start("-d");
                Installation.WaitFor(() => nsd.EventCount(4203) == 1 && nsd.DaemonPid() != 0, 60, "4203 and the PID file");

                Assert.True(nsd.HasEvent(4242, "Error finding lexxsrv.[Port] file"));
                // /proc/<pid>/cmdline holds argv separated by NUL characters, and argv[2] is the
                // value after -t, so the port the service fell back to shows up as the extension
                // 8000.
                string[] argv = File.ReadAllText("/proc/" + nsd.DaemonPid() + "/cmdline").Split('\0');
                Assert.Equal(nsd.Bin + @"..\config\lexxsrv.8000", argv[2]);
            }
        }

        [Fact]
        public void PrelaunchScriptOutputBeyondThePipeBufferIsLoggedAndDaemonStarts() {
            using (Installation nsd = new Installation()) {
                // Each stream gets 40000 lines of "y\n", which is 80000 bytes, more than a pipe
                // buffer holds, so the script blocks unless the service keeps draining both
                // streams.
                File.WriteAllText(Path.Combine(nsd.Root, "etc", "prelaunch.bat"), "#!/bin/sh\nyes | head -n 40000\nyes | head -n 40000 >&2\n");
                nsd.Start("-d");
                Installation.WaitFor(() => nsd.EventCount(4203) == 1, 60, "4203");

                // The filter matches both StdOut and StdError entries; each must carry the whole
                // 80000 bytes plus its prefix as a single event.
                Assert.Equal(2, nsd.Events().Count(e => e.Contains("Prelaunchscript: Std") && e.Length > 80000));
            }
        }

        [Fact]
        public void NoConfigFolderRunsPrelaunchScriptButLaunchesNoDaemon() {
            // With no config folder there is nowhere to find a port file, and event 4242 is
            // expected once.
            using (Installation nsd = new Installation(configDirectory: false)) {
                nsd.Start("-d");
                Installation.WaitFor(() => nsd.EventCount(4242) == 1, 60, "4242");
                nsd.Stop();

                Assert.True(nsd.HasEvent(4205, "Prelaunchscript: StdOut: prelaunch: stdout line"));
                Assert.Equal(0, nsd.EventCount(4203));
                // DaemonPid returns 0 when the PID file was never written.
                Assert.Equal(0, nsd.DaemonPid());
            }
        }

        [Fact]
        public void PidFileNotANumberLogsErrorAndLeavesOtherNsdRunning() {
            using (Installation other = new Installation())
            using (Installation nsd = new Installation()) {
                // The other installation's nsd.exe is started directly, so it shares the
                // executable name but is not named in this installation's PID file.
                Process foreign = Process.Start(other.Bin + "nsd.exe", "-t " + other.Root + "/config/lexxsrv." + other.Port);
                Installation.WaitFor(() => other.DaemonPid() == foreign.Id, 30, "the other daemon");
                // An unparsable PID file leaves the service with no PID to act on.
                File.WriteAllText(Path.Combine(nsd.Root, "log", "lexxsrv.pid"), "not a number");

                nsd.Start("-d");
                Installation.WaitFor(() => nsd.EventCount(4203) == 1 && nsd.DaemonPid() != 0, 60, "4203 and the PID file");

                Assert.True(nsd.HasEvent(4241, "Could not find lexxsrv.pid"));
                // The foreign daemon must survive this service's launch of its own daemon.
                Assert.True(Installation.IsAlive(foreign.Id));
            }
        }

        [Fact]
        public void MissingDaemonExecutableLogsStartError() {
            using (Installation nsd = new Installation()) {
                // Without the executable the launch fails, and event 4244 is expected instead of
                // 4203.
                File.Delete(nsd.Bin + "nsd.exe");
                nsd.Start("-d");
                Installation.WaitFor(() => nsd.EventCount(4244) == 1, 60, "4244");

                Assert.True(nsd.HasEvent(4244, "Error while starting P5"));
                Assert.Equal(0, nsd.EventCount(4203));
            }
        }
    }
}

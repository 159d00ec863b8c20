using System.Diagnostics;
using Xunit;

namespace NsdWatchdog.Tests {
    public class HealthCheckTests {
        /// <summary>Runs on the service's own 120 s ticks: about ten minutes.</summary>
        [Fact]
        public void RestartsDaemonThatAnsweredAndStopsResponding() {
            using (Installation nsd = new Installation()) {
                Stopwatch clock = Stopwatch.StartNew();
                nsd.Start("-d");
                // The start at the first tick skips two ticks: the third, 360 s on, checks.
                Installation.WaitFor(() => nsd.HasEvent(4205, "P5 Daemon running and responding."), 420, "4205 running and responding");
                Assert.True(clock.Elapsed.TotalSeconds >= 355, "checked after " + clock.Elapsed);
                int frozen = nsd.DaemonPid();

                Installation.kill(frozen, 19); // SIGSTOP: it still accepts connections but answers none

                // The next tick waits out the request's 100 s, then kills the daemon and starts it again.
                Installation.WaitFor(() => nsd.EventCount(4203) == 2, 330, "the second 4203");
                Installation.WaitFor(() => nsd.DaemonPid() != frozen, 30, "a new PID");
                Assert.True(nsd.HasEvent(4205, "Error during HttpRequest"));
                Assert.True(nsd.HasEvent(4205, "P5 Daemon running but not responding. Restarting ..."));
                Assert.False(Installation.IsAlive(frozen));
                Assert.True(Installation.IsAlive(nsd.DaemonPid()));
            }
        }
    }
}

/*
 * Installs and then uninstalls the built service executable with Mono's installutil in a throwaway
 * folder. The installer's hooks are shown to have run by their names appearing in installutil's
 * output.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NsdWatchdog.Tests {
    public class InstallTests {
        [Fact]
        public void InstallUtilRunsProjectInstallerToInstallAndUninstall() {
            string dir = Path.Combine(Path.GetTempPath(), "nsdwatchdog-install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            try {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "NsdWatchdog.exe"), Path.Combine(dir, "NsdWatchdog.exe"));
                Assert.Contains("OnAfterInstall", InstallUtil(dir, "NsdWatchdog.exe"));
                Assert.Contains("OnAfterUninstall", InstallUtil(dir, "/u NsdWatchdog.exe"));
            } finally {
                // Runs even when an assertion throws, so the temp folder never outlives the test.
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// Reads all of standard output before WaitForExit, so a full pipe cannot stall
        /// installutil, and fails with that output as the message when the exit code is not 0.
        /// </summary>
        private static string InstallUtil(string dir, string arguments) {
            ProcessStartInfo info = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe " + arguments);
            info.WorkingDirectory = dir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process proc = Process.Start(info)) {
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                Assert.True(proc.ExitCode == 0, output);
                return output;
            }
        }
    }
}

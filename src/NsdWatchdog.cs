/*
 * Windows service that keeps the P5 daemon (nsd.exe) alive. A timer runs a health check right at
 * start and then every check_intervall seconds. Each check looks for the nsd process whose id is
 * stored in log\lexxsrv.pid. If that process is absent, the check kills related processes and
 * relaunches the daemon after running etc\prelaunch.bat. If it is present, the check sends an HTTP
 * request to localhost on the port taken from the name of the config\lexxsrv.<port> file and
 * restarts the daemon when the request fails. After each launch a countdown skips checks, and
 * stopping the service disposes the timer and kills the daemon processes.
 */
#pragma warning disable 1591

using System;
using System.Diagnostics;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Net;

namespace NsdWatchdog {
    public partial class NsdWatchdog : ServiceBase {
        /// <summary>
        /// Used both as the event source name in the Application log and as the service name the
        /// installer registers.
        /// </summary>
        private const string SERVICE_NAME = "P5 Watchdog";

        private const string PRESSTORE_NAME = "lexxsrv";
        /// <summary>
        /// Process names as Process.ProcessName reports them, without .exe. Entry 0 is the daemon
        /// itself and is matched against the pid file, while every other name is killed whenever
        /// the daemon is restarted.
        /// </summary>
        private static string[] presstoreProcesses = new[] { "nsd", "nsproxy", "VssMgr_W2K3", "VssMgr_W2K8", "VssMgr_W2K8x64", "VssMgr_XP" };
        private const string PRESSTORE_EXEC = "nsd.exe";
        private const string PRELAUNCH_SCRIPT = "prelaunch.bat";
        private const string LEXXSRV_PID = "lexxsrv.pid";
        private const int SCRIPT_TIMEOUT_SEC = 0;
        /// <summary>
        /// Number of timer ticks skipped after a launch. With the 120 second interval, a launch at
        /// tick 0 sets the countdown to 2, and ticks 1 and 2 only count down. The next real check
        /// runs on tick 3, about 360 seconds after the launch.
        /// </summary>
        private int check_countmax = 2;
        private int check_intervall = 120;
        /// <summary>
        /// Formatted with BIN_DIRECTORY and the port. For example, bin C:\P5\bin\ and port 8000
        /// give -t "C:\P5\bin\..\config\lexxsrv.8000".
        /// </summary>
        private const string PRESSTORE_ARGS = "-t \"{0}..\\config\\lexxsrv.{1}\"";

        /// <summary>
        /// Directory of the executable with trailing slashes removed and exactly one separator
        /// appended, so the etc and log paths below resolve as siblings of bin.
        /// </summary>
        private static string BIN_DIRECTORY = Thread.GetDomain().BaseDirectory.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
        private static string ETC_DIRECTORY = BIN_DIRECTORY + @"..\etc\";
        private static string LOG_DIRECTORY = BIN_DIRECTORY + @"..\log\";

        private const string VERBOSE_ARG = "-v";
        private const string DEBUG_ARG = "-d";

        /// <summary>
        /// Null until SetupEventLog runs; WriteEventLog touches it only in verbose mode.
        /// </summary>
        private EventLog log;
        private bool verbosemode = false;
        private bool debugmode = false;
        private int check_countdown = 0;
        /// <summary>
        /// Set once the daemon answers HTTP. A daemon that runs but does not answer is restarted
        /// only while this is true, so one that has never answered since its launch is left
        /// running. After a restart it must answer again before another restart can happen.
        /// </summary>
        private bool response = false;

        private Timer checkTimer;

        /// <summary>
        /// Unassigned members continue from the previous value, so EVENT_STOP is 4202,
        /// EVENT_STARTPS is 4203 and EVENT_ERR_KILL is 4245.
        /// </summary>
        private enum Events {
            EVENT_START = 4201,
            EVENT_STOP,
            EVENT_STARTPS,
            EVENT_DEBUG = 4205,
            EVENT_ERR_PID = 4241,
            EVENT_ERR_PORT,
            EVENT_ERR_HTTP,
            EVENT_ERR_START,
            EVENT_ERR_KILL
        }

        public NsdWatchdog() {
            InitializeComponent();
        }


        protected override void OnStart(string[] args) {
            // -d also turns on verbose mode; any other argument is ignored.
            foreach (string arg in args) {
                if (arg.Equals(VERBOSE_ARG)) {
                    verbosemode = true;
                } else if (arg.Equals(DEBUG_ARG)) {
                    debugmode = true;
                    verbosemode = true;
                }
            }

            // Runs after the arguments are parsed, so the start message below is already filtered
            // by the chosen mode.
            SetupEventLog();

            if (debugmode) {
                WriteEventLog((int)Events.EVENT_START, "P5 watchdog started (debug)");
            } else if (verbosemode) {
                WriteEventLog((int)Events.EVENT_START, "P5 watchdog started (verbose)");
            }

            // The first check runs on a thread-pool thread, so OnStart returns without waiting for
            // it.
            StartCheckTimer();
        }



        protected override void OnStop() {
            // The daemon processes are stopped together with the watchdog.
            PerformStop();
            WriteEventLog((int)Events.EVENT_STOP, "P5 watchdog stopped");
        }


        private void SetupEventLog() {
            // Registers the source in the Application log on the first run; later starts reuse it.
            if (!EventLog.SourceExists(SERVICE_NAME)) {
                EventLog.CreateEventSource(SERVICE_NAME, "Application");
            }
            log = new EventLog();
            log.Source = SERVICE_NAME;
            log.Log = "Application";
        }


        /// <summary>
        /// In non-verbose mode nothing is written, not even errors. In verbose mode, EVENT_DEBUG
        /// entries appear only with -d and as Information, and start, stop and launch entries are
        /// Information. All other ids are written as Error.
        /// </summary>
        private void WriteEventLog(int eveid, string msg) {
            EventLogEntryType entrytype = EventLogEntryType.Error;
            if (verbosemode) {
                if (eveid == (int)Events.EVENT_DEBUG) { // DEBUG
                    if (!debugmode) {
                        return;
                    }
                    entrytype = EventLogEntryType.Information;
                } else if (eveid == (int)Events.EVENT_START || eveid == (int)Events.EVENT_STOP || eveid == (int)Events.EVENT_STARTPS) {
                    entrytype = EventLogEntryType.Information;
                }
                log.WriteEntry(msg, entrytype, eveid);
            }
        }

        public void StartCheckTimer() {
            // A zero due time fires the first check at once. Keeping the Timer in a field keeps it
            // reachable and lets PerformStop dispose it.
            checkTimer = new Timer(PerformChecks, null, new TimeSpan(), new TimeSpan(0, 0, check_intervall));
        }

        private void PerformChecks(Object state) {
            // A tick during the grace period after a launch only counts down.
            if (check_countdown > 0) {
                check_countdown--;
            } else {
                if (PresstoreIsRunning()) {
                    if (PresstoreIsResponding()) {
                        response = true;
                        WriteEventLog((int)Events.EVENT_DEBUG, "P5 Daemon running and responding.");
                    } else {
                        if (response) {
                            WriteEventLog((int)Events.EVENT_DEBUG, "P5 Daemon running but not responding. Restarting ...");
                            KillPresstoreProcesses();
                            response = false;
                            StartPresstore();
                        }
                    }
                } else {
                    WriteEventLog((int)Events.EVENT_DEBUG, "P5 Daemon is not running. Starting...");
                    // Clears leftover helper processes and a stale daemon before a fresh launch.
                    KillPresstoreProcesses();
                    StartPresstore();
                }
            }
        }

        public void PerformStop() {
            // The timer is disposed before the kill, so later ticks do not relaunch the daemon.
            checkTimer.Dispose();
            KillPresstoreProcesses();
        }

        #region Presstore health check
        private Boolean PresstoreIsResponding() {
            return ResponseViaHTTPRequest();
        }

        private Boolean ResponseViaHTTPRequest() {
            // A request to the root path of the configured port on localhost serves as the health
            // probe.
            String url = "http://localhost:" + GetPresstorePort();

            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            HttpWebResponse resp;
            try {
                // GetResponse throws WebException for connection failures and for error status
                // codes, and both cases return false.
                resp = (HttpWebResponse)req.GetResponse();
            } catch (WebException e) {
                WriteEventLog((int)Events.EVENT_DEBUG, "Error during HttpRequest: " + e.ToString());
                return false;
            }
            HttpStatusCode result_status = resp.StatusCode;
            resp.Close();
            if (result_status != HttpStatusCode.OK) {
                WriteEventLog((int)Events.EVENT_DEBUG, "Status code from server is: " + result_status.ToString());
            }
            // Only 200 OK counts as responding; any other status that does not throw still returns
            // false.
            return (result_status == HttpStatusCode.OK);
        }
        #endregion

        #region Presstore Utilities
        //Befindet sich der Presstore Prozess in der Prozess-Liste?
        private Boolean PresstoreIsRunning() {
            // Only an nsd process whose id equals the pid file value counts. The file is read
            // again for each nsd process found.
            Process[] processList = Process.GetProcesses();
            foreach (Process p in processList) {
                if (p.ProcessName.Equals(presstoreProcesses[0])) {
                    if (p.Id == getProcessIDofNsdEXE()) {
                        return true;
                    }
                }
            }
            return false;
        }

        //Liefert die Process ID in lexxsrv.pid von nsd.exe
        private int getProcessIDofNsdEXE() {
            // lexxsrv.pid lesen und enstprechende nummer zureck geben
            // Stays 0 when the file is missing, empty or not a number, so no "nsd" process
            // matches.
            int pidnumber = 0;
            try {
                // Only the first line is read and parsed as a decimal integer; any other content
                // ends in the catch below.
                using (StreamReader sr = File.OpenText(LOG_DIRECTORY + LEXXSRV_PID)) {
                    if (sr.Peek() != -1) {  // peek() gibt den nächste Character aus dem Stream zurück
                        pidnumber = Convert.ToInt32(sr.ReadLine());
                    }
                }
            } catch (Exception) {
                // Logged on every lookup, which happens in each check and each kill pass while the
                // file is missing or unreadable.
                WriteEventLog((int)Events.EVENT_ERR_PID, "Could not find lexxsrv.pid to determine the processID of nsd.exe or lexxsrv.pid contains unexpected content");
            }

            return pidnumber;
        }

        //Startet den Presstore
        private void StartPresstore() {
            // The prelaunch script runs synchronously first, so a slow script delays the launch
            // and the current check.
            RunPrelaunchScript();
            // The grace countdown is set even when the port is empty and nothing is started.
            check_countdown = check_countmax;

            string port = GetPresstorePort();
            // The port is empty only when the config directory is missing; a missing lexxsrv file
            // yields the default 8000.
            if (!port.Equals("")) {
                string arguments = string.Format(PRESSTORE_ARGS, BIN_DIRECTORY, port);

                Process psProcess = new Process();
                psProcess.StartInfo.FileName = BIN_DIRECTORY + PRESSTORE_EXEC;
                psProcess.StartInfo.Arguments = arguments;
                psProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                try {
                    // Start returns false when no new process was started, and then nothing is
                    // logged.
                    if (psProcess.Start()) {
                        WriteEventLog((int)Events.EVENT_STARTPS, "P5 deamon started");
                    }
                } catch (SystemException e) {
                    System.Diagnostics.Debug.WriteLine(e.ToString());
                    WriteEventLog((int)Events.EVENT_ERR_START, "Error while starting P5: " + e.ToString());
                }
            }
        }

        //Startet das Prelaunch-Skript des Presstore
        private void RunPrelaunchScript() {
            Process proc = new Process();
            proc.StartInfo.FileName = ETC_DIRECTORY + PRELAUNCH_SCRIPT;
            proc.StartInfo.RedirectStandardError = true;
            proc.StartInfo.RedirectStandardOutput = true;
            // UseShellExecute must be false for the output redirection above.
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            proc.Start();

            // Stdout is drained on another thread while stderr is read here, so a full pipe cannot
            // block the script. Blocks with no timeout until the script exits.
            Task<string> outputTask = proc.StandardOutput.ReadToEndAsync();
            string sError = proc.StandardError.ReadToEnd();
            proc.WaitForExit();
            WriteEventLog((int)Events.EVENT_DEBUG, "Prelaunchscript: StdError: " + sError);

            string sOutput = outputTask.Result;
            proc.WaitForExit();
            WriteEventLog((int)Events.EVENT_DEBUG, "Prelaunchscript: StdOut: " + sOutput);
        }

        /// <summary>
        /// Kills every running process whose name is listed in presstoreProcesses, except that nsd
        /// is killed only when its id matches the pid file. A failure on one process is logged and
        /// the loop goes on.
        /// </summary>
        private void KillPresstoreProcesses() {
            Process[] processList = Process.GetProcesses();
            WriteEventLog((int)Events.EVENT_DEBUG, "Stopping P5 processes");
            foreach (Process p in processList) {
                foreach (string procname in presstoreProcesses) {
                    if (p.ProcessName.Equals(procname)) {
                        try {
                            if (p.ProcessName.Equals(presstoreProcesses[0])) {
                                if (p.Id != getProcessIDofNsdEXE()) {
                                    continue;
                                } else {
                                    p.Kill();
                                }
                            } else {
                                p.Kill();
                            }
                        } catch (SystemException e) {
                            WriteEventLog((int)Events.EVENT_ERR_KILL, "Error stopping P5: " + e.ToString());
                        }
                        // After the first matching name, the remaining names are not checked for
                        // this process.
                        break;
                    }
                }
            }
        }

        private string GetPresstorePort() {
            // The config directory next to bin.
            String location = BIN_DIRECTORY + @"\..\config";
            String port = "";
            String foundfile = "";
            Boolean gotcha = false;
            try {
                DirectoryInfo di = new DirectoryInfo(location);
                FileInfo[] fi = di.GetFiles();
                foreach (FileInfo f in fi) {
                    // Keeps the last file examined, for the error message below.
                    foundfile = ", found:" + f.FullName;
                    String name = Path.GetFileNameWithoutExtension(f.FullName);
                    // The first file named lexxsrv with any non-empty extension wins.
                    if (name.Equals(PRESSTORE_NAME) && !f.Extension.Equals("")) {
                        foundfile += " (hit)";
                        // Extension includes the dot, which is dropped here: lexxsrv.8000 gives
                        // "8000". The value is not checked to be numeric.
                        port = f.Extension.Substring(1);
                        gotcha = true;
                        break;
                    }
                }
                // Without a match, 8000 is returned, and the throw still logs the missing file
                // through the catch below.
                if (!gotcha) {
                    port = "8000";
                    throw new DirectoryNotFoundException();
                }

            } catch (DirectoryNotFoundException e) {
                // Only a missing directory is caught; if GetFiles throws, port stays empty, and
                // other I/O errors reach the caller.
                WriteEventLog((int)Events.EVENT_ERR_PORT, "Error finding lexxsrv.[Port] file: " + e.ToString()
                    + "\n Searching directory:" + location + foundfile
                    + "\n\nThere are three possible reasons:\n\n"
                    + "1. NsdWatchdog.exe does not reside in the PresSTORE\\bin directory.\n"
                    + "2. The PresSTORE\\config directory does not exist.\n"
                    + "3. The lexxsrv.[port] file inside of PresSTORE\\config does not exist.");
            }
            return port;
        }
        #endregion
    }
}
#pragma warning restore

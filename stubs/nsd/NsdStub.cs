// Stand-in for the server's daemon nsd.exe, which can't be had here. Started as
// nsd.exe -t "<bin>..\config\lexxsrv.<port>", it reads the port from the config path's extension,
// writes its own PID to log/lexxsrv.pid of the same installation and answers every HTTP GET on
// localhost:<port> with 200 until it is killed.

using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace NsdStub {
    static class Program {
        static void Main(string[] args) {
            string config = args[Array.IndexOf(args, "-t") + 1].Replace('\\', '/');
            string port = Path.GetExtension(config).Substring(1);
            string installation = Path.GetDirectoryName(Path.GetDirectoryName(config));

            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://localhost:" + port + "/");
            listener.Start();
            File.WriteAllText(Path.Combine(installation, "log", "lexxsrv.pid"), Process.GetCurrentProcess().Id + "\n");
            while (true) {
                HttpListenerContext context = listener.GetContext();
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        }
    }
}

/*
 * Starts a game launcher that drives a Python script placed beside the executable. If the first
 * argument is a launch flag, the requested version goes to the script's launch mode and the
 * program exits. Otherwise it makes sure the .cubex folder exists under roaming application data,
 * starts the script as a hidden bridge process, and polls the bridge's local status endpoint. It
 * then opens the bridge page, or a local preview file if the bridge never answers, in an Edge or
 * Chrome app window, falling back to the default browser.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace CubexLauncher
{
    public class Program
    {
        static string GetPythonPath()
        {
            // A per-user Python 3.10 install is preferred; otherwise the bare executable name is
            // left for the system to find on PATH.
            string localPython = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\Python\Python310\python.exe");
            if (File.Exists(localPython)) return localPython;
            return "python.exe";
        }

        [STAThread]
        public static void Main(string[] args)
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string pyLauncher = Path.Combine(baseDir, "cubex_launcher.py");
            string previewHtml = Path.Combine(baseDir, "preview.html");

            if (args.Length > 0 && (args[0] == "--launch" || args[0] == "-l" || args[0] == "--play"))
            {
                // This default is used unless a --version value follows. The loop scans every
                // argument, so the pair may appear anywhere and the last one wins: "--play
                // --version 1.2" yields "1.2".
                string version = "26.3";
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "--version" && i + 1 < args.Length) version = args[i + 1];
                }

                // Quotes are removed from the version so it cannot close its quoted argument
                // early; the username and RAM values are fixed.
                ProcessStartInfo psi = new ProcessStartInfo(GetPythonPath(), string.Format("\"{0}\" --launch --version \"{1}\" --username DemoPlayer --ram 3", pyLauncher, version.Replace("\"", string.Empty)));
                psi.WorkingDirectory = baseDir;
                psi.UseShellExecute = true;
                Process.Start(psi);
                return;
            }

            // Ensure APPDATA/.cubex exists
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string cubexDir = Path.Combine(appData, ".cubex");
            if (!Directory.Exists(cubexDir))
            {
                Directory.CreateDirectory(cubexDir);
            }

            // Start Python Bridge
            StartBridgeServer(pyLauncher, baseDir);

            // Open Desktop App in an app window
            LaunchDesktopApp(previewHtml, cubexDir);
        }

        /// <summary>
        /// Stays null if the bridge failed to start.
        /// </summary>
        static Process bridgeProcess = null;

        static void StartBridgeServer(string pyLauncher, string baseDir)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = GetPythonPath();
                startInfo.Arguments = string.Format("\"{0}\" --bridge", pyLauncher);
                startInfo.WorkingDirectory = baseDir;
                startInfo.CreateNoWindow = true;
                // Shell execution must be off for CreateNoWindow to take effect, so the bridge
                // runs without a console.
                startInfo.UseShellExecute = false;
                
                bridgeProcess = Process.Start(startInfo);
                // A short head start before LaunchDesktopApp begins polling; any start failure is
                // swallowed so the window still opens.
                Thread.Sleep(500); 
            }
            catch { }
        }

        static void LaunchDesktopApp(string previewHtml, string cubexDir)
        {
            string url = "http://127.0.0.1:45678/";
            bool bridgeReady = false;
            // Up to 25 probes, each with a 150 ms timeout plus a 100 ms pause after a failure, so
            // the wait is bounded at roughly 6 seconds.
            for (int i = 0; i < 25; i++)
            {
                try
                {
                    var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:45678/status");
                    req.Timeout = 150;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    {
                        if (resp.StatusCode == HttpStatusCode.OK) { bridgeReady = true; break; }
                    }
                }
                catch { Thread.Sleep(100); }
            }
            // If the preview file is also missing, the bridge address is kept anyway.
            if (!bridgeReady && File.Exists(previewHtml))
            {
                url = new Uri(previewHtml).AbsoluteUri;
            }
            
            // A dedicated profile folder keeps the app window's browser data apart from the user's
            // normal browser profile.
            string profileDir = Path.Combine(cubexDir, "webview-profile");
            if (!Directory.Exists(profileDir)) Directory.CreateDirectory(profileDir);

            string edgePath = @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe";
            if (!File.Exists(edgePath)) edgePath = @"C:\Program Files\Microsoft\Edge\Application\msedge.exe";
            
            string chromePath = @"C:\Program Files\Google\Chrome\Application\chrome.exe";
            if (!File.Exists(chromePath)) chromePath = @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe";

            // Edge is tried before Chrome, and both get identical app-mode arguments.
            if (File.Exists(edgePath))
            {
                ProcessStartInfo psiEdge = new ProcessStartInfo();
                psiEdge.FileName = edgePath;
                psiEdge.Arguments = string.Format("--app=\"{0}\" --user-data-dir=\"{1}\" --app-id=\"cubex.client\" --window-size=1280,800 --start-maximized", url, profileDir);
                psiEdge.UseShellExecute = false;
                Process.Start(psiEdge);
            }
            else if (File.Exists(chromePath))
            {
                ProcessStartInfo psiChrome = new ProcessStartInfo();
                psiChrome.FileName = chromePath;
                psiChrome.Arguments = string.Format("--app=\"{0}\" --user-data-dir=\"{1}\" --app-id=\"cubex.client\" --window-size=1280,800 --start-maximized", url, profileDir);
                psiChrome.UseShellExecute = false;
                Process.Start(psiChrome);
            }
            else
            {
                // With neither browser found, the shell opens the URL with its default handler, so
                // there is no app window or separate profile.
                ProcessStartInfo psi = new ProcessStartInfo(url);
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
        }
    }
}

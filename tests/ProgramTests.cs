/*
 * Tests Program.Main by putting shell-script recorders named python.exe and xdg-open first on PATH
 * and pointing XDG_CONFIG_HOME at a temporary directory. Each launch the program makes then leaves
 * its arguments in a .log file next to the recorder. Each test calls Main, reads those logs
 * through Recorded, and compares exact argument arrays. Dispose restores both variables and
 * deletes the directory, and xUnit builds a fresh instance for every test.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace CubexLauncher.Tests
{
    /// <summary>
    /// Runs Program.Main with recorders named python.exe and xdg-open first on PATH. The tests stay in
    /// one class because they change process-wide variables and use port 45678.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private readonly string script = Path.Combine(AppContext.BaseDirectory, "cubex_launcher.py");
        private readonly string tempDir = Directory.CreateTempSubdirectory().FullName;
        private readonly string oldPath = Environment.GetEnvironmentVariable("PATH");
        private readonly string oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public ProgramTests()
        {
            foreach (string name in new string[] { "python.exe", "xdg-open" })
            {
                string recorder = Path.Combine(tempDir, name);
                // {0} is the recorder's full path, so the script appends one argument a line to
                // tempDir/<name>.log, which is the file Recorded reads.
                File.WriteAllText(recorder, string.Format("#!/bin/sh\nprintf '%s\\n' \"$@\" >> \"{0}.log\"\n", recorder));
                // Without the user-execute bit the file could not be run as a command found on
                // PATH.
                File.SetUnixFileMode(recorder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            }
            // Colon is the Unix PATH separator, and putting tempDir first makes these recorders
            // win over any real programs of the same names.
            Environment.SetEnvironmentVariable("PATH", string.Format("{0}:{1}", tempDir, oldPath));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", tempDir);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", oldPath);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfig);
            Directory.Delete(tempDir, true);
        }

        // The recorders write one argument a line and run a moment after Main returns, so their file is
        // waited for.
        private string[] Recorded(string name)
        {
            string log = Path.Combine(tempDir, name + ".log");
            // Polls up to 100 times at 100 ms, about ten seconds; if the log never appears,
            // ReadAllLines throws and the test fails.
            for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
            // Gives the recorder time to finish writing all its lines.
            Thread.Sleep(100);
            return File.ReadAllLines(log);
        }

        [Theory]
        [InlineData(new string[] { "-l" }, "26.3")]
        [InlineData(new string[] { "--play", "--version", "1.2\"x" }, "1.2x")]
        [InlineData(new string[] { "--launch", "--version" }, "26.3")]
        public void PlayRunsTheScriptWithTheVersion(string[] args, string version)
        {
            Program.Main(args);

            // In the second case the quote inside the version is expected to be dropped, giving
            // 1.2x.
            Assert.Equal(new string[] { script, "--launch", "--version", version, "--username", "DemoPlayer", "--ram", "3" }, Recorded("python.exe"));
        }

        [Fact]
        public void DesktopStartsTheBridgeAndOpensItsPage()
        {
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add("http://127.0.0.1:45678/");
                listener.Start();
                // Answer keeps replying, so the launcher finds something answering on port 45678.
                listener.BeginGetContext(Answer, listener);

                // Only the first argument selects play mode, so this is the desktop app.
                Program.Main(new string[] { "--version", "9", "--play" });

                Assert.Equal(new string[] { script, "--bridge" }, Recorded("python.exe"));
                Assert.Equal(new string[] { "http://127.0.0.1:45678/" }, Recorded("xdg-open"));
                Assert.True(Directory.Exists(Path.Combine(tempDir, ".cubex", "webview-profile")));
            }
        }

        [Fact]
        public void DesktopOpensThePreviewWhenTheBridgeNeverAnswers()
        {
            Program.Main(new string[0]);

            // With nothing listening on the port, the preview page is expected as a file URI.
            Assert.Equal(new string[] { new Uri(Path.Combine(AppContext.BaseDirectory, "preview.html")).AbsoluteUri }, Recorded("xdg-open"));
        }

        // Answers every request with 200 until the listener is closed.
        private static void Answer(IAsyncResult result)
        {
            HttpListener listener = (HttpListener)result.AsyncState;
            try
            {
                // Closing the response sends the default 200, then the listener is rearmed; once
                // it is closed, the exceptions end the loop.
                listener.EndGetContext(result).Response.Close();
                listener.BeginGetContext(Answer, listener);
            }
            catch (ObjectDisposedException) { }
            catch (HttpListenerException) { }
        }
    }
}

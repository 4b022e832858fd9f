/*
 * Starts the launcher as a child process with its own data folder and a sign-in account passed
 * through the environment, then drives it. Do writes one command line to its standard input, and
 * Expect polls the collected standard output for a screen holding given text. Screens are blocks
 * of lines divided by blank lines, and _seen marks where the last matched screen starts, so each
 * Expect searches from there on. SignedIn and FirstStartDone chain these calls through the
 * permission prompt, sign-in and the help page.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TSComm.Tests
{
    /// <summary>The app started with the README's start command, driven through its text screen as a person would.</summary>
    sealed class AppSession : IDisposable
    {
        public const string Email = "surveyor@example.com";
        public const string Password = "secret";

        readonly Process _process;
        readonly StringBuilder _output = new StringBuilder();
        int _seen;

        /// <summary>
        /// A null dataDir gives a fresh temporary folder, so the app makes a first start, while
        /// passing an earlier DataDir restarts it on the saved state. Settings are applied last, so
        /// they may replace ANDROID_DATA or STANDIN_ACCOUNTS.
        /// </summary>
        public AppSession(string dataDir = null, params (string Name, string Value)[] settings)
        {
            DataDir = dataDir ?? Directory.CreateTempSubdirectory("tscomm").FullName;
            var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Launcher.dll"))
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = DataDir,
            };
            start.Environment["ANDROID_DATA"] = DataDir;
            start.Environment["STANDIN_ACCOUNTS"] = Email + ":" + Password;
            foreach (var (name, value) in settings) start.Environment[name] = value;
            _process = Process.Start(start);
            // Lines arrive on another thread, so every read and write of _output takes its lock. A
            // blank output line becomes the \n\n that divides screens.
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
        }

        public string DataDir { get; }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }
        /// <summary>
        /// Downloads lives at files/Download under DataDir and is created if it is missing.
        /// </summary>
        public string Downloads => Directory.CreateDirectory(Path.Combine(DataDir, "files", "Download")).FullName;

        /// <summary>Allows the permissions, signs in and closes the first-start help page.</summary>
        public static AppSession SignedIn(params (string Name, string Value)[] settings)
        {
            var app = new AppSession(null, settings);
            app.Do("answer Allow");
            app.Do("type EntryEmail " + Email);
            app.Do("type EntryPassword " + Password);
            app.Do("tap Sign in");
            app.Expect("== Help ==");
            app.Do("back");
            app.Expect("== Total Station File Transfer ==");
            return app;
        }

        /// <summary>The data folder of a first start that signed in, then closed the app.</summary>
        public static string FirstStartDone()
        {
            using (var app = SignedIn())
            {
                app.Do("quit");
                app.Expect("(app closed)");
                return app.DataDir;
            }
        }

        public void Do(string command) => _process.StandardInput.WriteLine(command);

        /// <summary>The first screen, from the last one expected on, that holds text; fails the test after the given time.</summary>
        public string Expect(string text, int seconds = 20)
        {
            var until = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                string output;
                lock (_output) output = _output.ToString();
                var at = output.IndexOf(text, _seen, StringComparison.Ordinal);
                var end = at < 0 ? -1 : output.IndexOf("\n\n", at, StringComparison.Ordinal);
                if (end >= 0)
                {
                    var before = output.LastIndexOf("\n\n", at, StringComparison.Ordinal);
                    var start = _seen = before < 0 ? 0 : before + 2;
                    return output.Substring(start, end - start);
                }
                if (DateTime.Now > until) Assert.Fail("'" + text + "' not on the screen:\n" + output.Substring(_seen));
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree before the handle is released.
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }
    }
}

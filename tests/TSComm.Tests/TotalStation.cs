/*
 * Runs a stub total-station shell script as a child process listening on a port, so tests can
 * reach a simulated instrument over TCP. It lives until disposed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace TSComm.Tests
{
    /// <summary>stubs/total-station.sh on a free port: the instrument at the end of the Bluetooth link.</summary>
    sealed class TotalStation : IDisposable
    {
        readonly Process _process;

        public TotalStation(string mode, string path)
        {
            Port = FileTests.FreePort();
            // The script is looked up in each parent directory in turn, starting from the test
            // binaries' directory.
            var dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "total-station.sh"))) dir = Path.GetDirectoryName(dir);
            _process = Process.Start(new ProcessStartInfo("bash", $"{Path.Combine(dir, "stubs", "total-station.sh")} {Port} {mode} {path}"));
            // The pause gives the script time to start listening before any test connects.
            Thread.Sleep(500);
        }

        public int Port { get; }

        /// <summary>An ANDROID_BT_DEVICES entry for this instrument.</summary>
        public string Device(string name, string mac) => $"{name}={mac}@127.0.0.1:{Port}";

        public void Dispose()
        {
            // Kill(true) ends the whole process tree, including anything bash started.
            if (!_process.HasExited) _process.Kill(true);
            _process.Dispose();
        }
    }
}

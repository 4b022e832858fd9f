/*
 * Checks the app's Bluetooth side against TotalStation objects that either send one file or
 * receive into a folder. Each station is listed to the app through ANDROID_BT_DEVICES under a name
 * and the address in Mac. Each test signs in through AppSession and connects from the connection
 * page or by a tag. It then reads the text screen for list entries, the connected icon and the
 * receive button's label. Some tests restart on the same data folder to see which device the app
 * remembers.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace TSComm.Tests
{
    public class BluetoothTests
    {
        const string Mac = "00:11:22:33:44:55";

        /// <summary>
        /// Signs in with the station listed, opens the connection page by its icon, waits for the
        /// device as entry 0 and selects it. The connected icon shows the link is up before the
        /// test goes on.
        /// </summary>
        static AppSession Connected(TotalStation station, string name, params (string, string)[] settings)
        {
            var app = AppSession.SignedIn(settings.Append(("ANDROID_BT_DEVICES", station.Device(name, Mac))).ToArray());
            app.Do("tap BtConnectedImage");
            app.Expect("0. " + name);
            app.Do("select listView 0");
            app.Expect("BtConnected.png");
            return app;
        }

        [Fact]
        public void ConnectionPageScansConnectsShortensTheNameAndTheNextStartReconnects()
        {
            using (var station = new TotalStation("receive", Path.GetTempPath()))
            {
                // The second entry points at a port nothing listens on, so connecting to it fails.
                var devices = station.Device("Brimeto:1234567-Surveyor", Mac) + ";Dead=00:11:22:33:44:66@127.0.0.1:" + FileTests.FreePort();
                string dataDir;
                using (var app = AppSession.SignedIn(("ANDROID_BT_DEVICES", devices)))
                {
                    dataDir = app.DataDir;
                    app.Do("tap btnReceive");
                    var screen = app.Expect("button SearchButton: Scan");
                    Assert.Contains("[Available devices]\n  0. Brimeto:1234567-Surveyor\n  1. Dead", screen);
                    // Choosing that entry and scanning again must leave the page and its list in
                    // place.
                    app.Do("select listView 1");
                    app.Do("tap Scan");
                    Assert.Contains("1. Dead", app.Expect("button SearchButton: Scan"));
                    app.Do("select listView 0");
                    screen = app.Expect("BtConnected.png");
                    // The 24-character name keeps its first 20 characters and gains two dots on
                    // the button.
                    Assert.Contains("button btnReceive: Add from Brimeto:1234567-Surv..", screen);
                    app.Do("quit");
                }
                // Restarting on the same folder reconnects without a tap, and the page lists that
                // device under Last device, ahead of the scanned ones.
                using (var app = new AppSession(dataDir, ("ANDROID_BT_DEVICES", devices)))
                {
                    app.Expect("button btnReceive: Add from Brimeto:1234567-Surv..");
                    app.Do("tap BtConnectedImage");
                    Assert.Contains("[Last device]\n  0. Brimeto:1234567-Surveyor\n  [Available devices]\n  1. Dead", app.Expect("button SearchButton: Scan"));
                }
            }
        }

        [Fact]
        public void WithoutBluetoothTheConnectionPageAlertsAndTheAppCloses()
        {
            using (var app = AppSession.SignedIn(("ANDROID_BLUETOOTH", "none")))
            {
                app.Do("tap btnReceive");
                app.Expect("Bluetooth is not available on this device.");
                app.Do("answer OK");
                app.Expect("(app closed)");
            }
        }

        [Fact]
        public void ReceivedFileIsNamedRefusingEmptyTakenAndOverlongNames()
        {
            var sent = Path.Combine(Directory.CreateTempSubdirectory().FullName, "job.csv");
            File.WriteAllText(sent, string.Join("\n", Enumerable.Range(1, 500).Select(i => $"P{i},{i * 1.5},{i * 2.5},100.0")));
            using (var station = new TotalStation("send", sent))
            using (var app = Connected(station, "TS"))
            {
                File.WriteAllText(Path.Combine(app.Downloads, "taken.csv"), "x");
                app.Do("tap btnReceive");
                // The rename field comes up filled with a name starting with job_ and with a
                // transparent background.
                var screen = app.Expect("entry entryFileName: job_");
                Assert.Contains("  background: #00000000", screen);
                // 21 is the length of "entry entryFileName: ", so received holds the proposed name
                // alone.
                var received = screen.Split('\n').First(l => l.StartsWith("entry entryFileName")).Substring(21);
                app.Do("type entryFileName");
                app.Do("tap btnRenameOK");
                app.Expect("Please enter a file name.");
                app.Do("answer OK");
                app.Do("type entryFileName taken.csv");
                app.Do("tap btnRenameOK");
                app.Expect("A file with this name already exists.");
                app.Do("answer OK");
                // 129 characters are refused outright, so the field keeps the proposed name. The
                // newline in the expected text makes sure nothing was appended to that name.
                app.Do("type entryFileName " + new string('a', 129));
                app.Expect("entry entryFileName: " + received + "\n");
                app.Do("type entryFileName mine.csv");
                app.Do("tap btnRenameOK");
                app.Expect("0. mine.csv");
                Assert.Equal(File.ReadAllBytes(sent), File.ReadAllBytes(Path.Combine(app.Downloads, "mine.csv")));
            }
        }

        [Fact]
        public void SendDeliversCsvByteForByteAndRefusesOtherTypes()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            using (var station = new TotalStation("receive", folder))
            using (var app = AppSession.SignedIn(("ANDROID_BT_DEVICES", station.Device("TS", Mac))))
            {
                // The byte cast wraps modulo 256; for example, i = 37 gives 259 and so byte 3. The
                // 6000 bytes therefore run through all 256 values, control bytes included.
                var data = Enumerable.Range(0, 6000).Select(i => (byte)(i * 7)).ToArray();
                File.WriteAllBytes(Path.Combine(app.Downloads, "points.csv"), data);
                File.WriteAllText(Path.Combine(app.Downloads, "manual.pdf"), "%PDF");
                // Dating the PDF a minute back puts points.csv first in the newest-first list.
                File.SetLastWriteTime(Path.Combine(app.Downloads, "manual.pdf"), DateTime.Now.AddMinutes(-1));
                app.Do("refresh listView");
                app.Do("select listView 0");
                // Sending before any link is up first opens the device list. Choosing TS connects,
                // and later Send entries name it.
                app.Do("answer Send to Totalstation");
                app.Expect("0. TS");
                app.Do("select listView 0");
                app.Expect("Add from TS");
                app.Do("select listView 1");
                app.Do("answer Send to TS");
                app.Expect("Only .txt and .csv files can be sent.");
                app.Do("answer OK");
                app.Do("select listView 0");
                app.Do("answer Send to TS");
                app.Do("answer OK");
                app.Expect("label labelProgress: Sending points.csv...");
                var arrived = Path.Combine(folder, "points.csv");
                // Polls up to 100 times at 200 ms, 20 seconds in all, until the whole file has
                // arrived.
                for (var i = 0; i < 100 && !(File.Exists(arrived) && File.ReadAllBytes(arrived).SequenceEqual(data)); i++) System.Threading.Thread.Sleep(200);
                Assert.Equal(data, File.ReadAllBytes(arrived));
            }
        }

        [Fact]
        public void CancelStopsATransferAndTheListIsUsableAgain()
        {
            var sent = Path.Combine(Directory.CreateTempSubdirectory().FullName, "big.csv");
            // 1 << 18 gives a file of 262144 zero bytes.
            File.WriteAllBytes(sent, new byte[1 << 18]);
            using (var station = new TotalStation("send", sent))
            using (var app = Connected(station, "TS"))
            {
                File.WriteAllText(Path.Combine(app.Downloads, "a.txt"), "1");
                app.Do("refresh listView");
                app.Do("tap btnReceive");
                app.Expect("label labelProgress: Waiting for TS...");
                // After Cancel, the list takes a tap again and no progress label is left.
                // Downloads holds only a.txt, so nothing of the cancelled file was kept.
                app.Do("tap btnCancel");
                app.Do("select listView 0");
                Assert.DoesNotContain("labelProgress", app.Expect("-- dialog: a.txt [Send to TS] [Share] [Delete] [Cancel]"));
                Assert.Single(Directory.GetFiles(app.Downloads));
            }
        }

        [Fact]
        public void LostConnectionAlertsAndResetsIconAndButton()
        {
            // The station is not in a using block because the test disposes it itself to cut the
            // link.
            var station = new TotalStation("receive", Path.GetTempPath());
            using (var app = Connected(station, "TS"))
            {
                station.Dispose();
                var screen = app.Expect("The connection to the total station was lost.");
                Assert.Contains("image-button BtConnectedImage: BtNotConnected.png", screen);
                Assert.Contains("button btnReceive: Add from Totalstation", screen);
            }
        }

        [Fact]
        public void NfcTagConnectsToTheDeviceItNamesAndIsRemembered()
        {
            var silent = new TcpListener(IPAddress.Loopback, 0);   // an instrument that takes the link and says nothing
            silent.Start();
            // The entry has the form name=address@endpoint, the same form as the dead entry in the
            // first test.
            var devices = ("ANDROID_BT_DEVICES", "TS=" + Mac + "@" + silent.LocalEndpoint);
            string dataDir;
            using (var app = AppSession.SignedIn(devices))   // after the help page, tags are still read
            {
                dataDir = app.DataDir;
                // Neither of these first two tags brings up a question: the count below finds only
                // the two that follow them.
                app.Do("nfc 1,Unknown Maker,a,b " + Mac);
                app.Do("nfc 12345678,Brimeto,a " + Mac);
                app.Do("nfc 12345678,Bellerio Geo,a,b " + Mac);
                app.Expect("Connect to Belle:2345678?");
                app.Do("answer Cancel");
                app.Do("nfc 123,Brimeto Survey,a,b " + Mac);
                app.Expect("Connect to Brimeto:123?");
                Assert.Equal(2, app.Output.Split("-- dialog: Info: Connect to").Length - 1);
                app.Do("answer OK");
                // OK connects to the device the tag names, as the icon and the button label show.
                Assert.Contains("BtConnected.png", app.Expect("button btnReceive: Add from Brimeto:123"));
                app.Do("tap Help");                 // a page over the list leaves the link up
                app.Expect("== Help ==");
                app.Do("back");
                app.Do("tap btnReceive");
                app.Expect("Waiting for Brimeto:123...");
                app.Do("nfc 123,Brimeto Survey,a,b " + Mac);   // not read while a transfer waits, then read once
                app.Do("tap btnCancel");
                app.Do("nfc 123,Brimeto Survey,a,b " + Mac);
                // The screen with the new question holds a single dialog line, so the tag given
                // during the wait raised none.
                Assert.Single(app.Expect("Connect to Brimeto:123?").Split('\n'), l => l.StartsWith("-- dialog"));
                app.Do("quit");
            }
            using (var app = new AppSession(dataDir, devices))
                app.Expect("button btnReceive: Add from Brimeto:123");
            // The listener is stopped only after both app runs are over.
            silent.Stop();
        }
    }
}

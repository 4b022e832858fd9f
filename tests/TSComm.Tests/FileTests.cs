/*
 * Covers what the app does with files in Downloads and with the feedback form. Share and Delete
 * are reached through the dialog that a list entry opens. Feedback is mailed over SMTP to a local
 * aiosmtpd server run under python3, whose printed messages are read after it is killed. Failures
 * are produced by setting ANDROID_NETWORK off or by pointing at a port nothing listens on.
 * FreePort also serves BluetoothTests.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace TSComm.Tests
{
    public class FileTests
    {
        [Fact]
        public void ShareShowsTheChooserWithTheFile()
        {
            using (var app = AppSession.SignedIn())
            {
                var file = Path.Combine(app.Downloads, "points.csv");
                File.WriteAllText(file, "1,2,3");
                app.Do("refresh listView");
                app.Do("select listView 0");
                app.Do("answer Share");
                // The chooser line carries the SEND action and a file URI built from the full
                // path.
                app.Expect("-- dialog: Share: android.intent.action.SEND file://" + file);
            }
        }

        [Fact]
        public void DeleteAsksFirstAndShowsTheEmptyListMessageAfterTheLastFile()
        {
            using (var app = AppSession.SignedIn())
            {
                var file = Path.Combine(app.Downloads, "points.csv");
                File.WriteAllText(file, "1,2,3");
                app.Do("refresh listView");
                app.Do("select listView 0");
                app.Do("answer Delete");
                // Delete asks first; Cancel keeps the file, and the entry can be chosen again.
                app.Expect("points.csv: Delete this file? [Cancel] [OK]");
                app.Do("answer Cancel");
                app.Do("select listView 0");
                app.Do("answer Delete");
                app.Do("answer OK");
                app.Expect("label InitMsg: No files yet.");
                Assert.False(File.Exists(file));
            }
        }

        /// <summary>
        /// Fills every field except the type picker, so Send is refused until PickerTS is picked.
        /// </summary>
        static void FillFeedback(AppSession app)
        {
            app.Do("tap Feedback");
            app.Do("type EntryName Joe Surveyor");
            app.Do("type EntryCompany ACME Survey");
            app.Do("type EntryTS S7");
            app.Do("type EditorReqest Please support GSI files.");
        }

        [Fact]
        public void FeedbackNeedsEveryFieldThenMailsTheSignedInEmail()
        {
            var port = FreePort();
            // -u keeps python3's output unbuffered, -n skips setuid, and -l sets the address to
            // listen on. The server prints each message it accepts.
            var server = Process.Start(new ProcessStartInfo("/usr/bin/python3", "-u -m aiosmtpd -n -l 127.0.0.1:" + port) { RedirectStandardOutput = true });
            try
            {
                using (var app = AppSession.SignedIn(("TSCOMM_SMTP", "127.0.0.1:" + port)))
                {
                    FillFeedback(app);
                    app.Do("tap Send");
                    app.Expect("Please fill in every field and choose a type.");
                    app.Do("answer OK");
                    // Type index 2 puts Bug report in the mail's subject.
                    app.Do("pick PickerTS 2");
                    app.Do("tap Send");
                    app.Expect("Thank you. Your feedback has been sent.");
                    app.Do("answer OK");
                    app.Expect("== Total Station File Transfer ==");
                }
            }
            finally
            {
                server.Kill();
            }
            // The output is read after Kill in the finally block, so the stream ends and ReadToEnd
            // returns. Exactly one MESSAGE FOLLOWS means exactly one mail was sent.
            var mail = server.StandardOutput.ReadToEnd();
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(mail, "MESSAGE FOLLOWS"));
            foreach (var text in new[] { "To: " + AppSession.Email, "Subject: Total Station File Transfer Feedback: Bug report", "Name: Joe Surveyor", "Company: ACME Survey", "Total station: S7", "Please support GSI files." })
                Assert.Contains(text, mail);
        }

        [Fact]
        public void FeedbackSaysWhenThereIsNoNetworkOrTheServerFails()
        {
            using (var app = AppSession.SignedIn(("ANDROID_NETWORK", "off")))
            {
                FillFeedback(app);
                app.Do("pick PickerTS 0");
                app.Do("tap Send");
                app.Expect("No network connection.");
            }
            using (var app = AppSession.SignedIn(("TSCOMM_SMTP", "127.0.0.1:" + FreePort())))
            {
                FillFeedback(app);
                app.Do("pick PickerTS 0");
                app.Do("tap Send");
                // The refusal message must appear while the Feedback page is still shown.
                Assert.Contains("== Feedback ==", app.Expect("Connection refused"));
            }
        }

        /// <summary>
        /// Port 0 lets the system choose a free loopback port. The listener is stopped again before
        /// returning, so connecting to that port is refused.
        /// </summary>
        internal static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}

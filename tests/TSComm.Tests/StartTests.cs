/*
 * Walks through the start of the app: the permission and Bluetooth prompts, sign-in with its
 * refusals and the thirty-day rule, and the main screen's menu, help, file list, About page and
 * custom-drawn controls. Each test starts the app through AppSession, either fresh or on a data
 * folder left by an earlier run, and reads the text screens it prints. The thirty-day rule is
 * tested by rewriting TIDLoginTime in shared_prefs/TSComm.txt between starts.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace TSComm.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartAsksPermissionSignsInAndShowsHelpThenNotAgain()
        {
            // Restarting on the folder from a finished first start must show the main screen with
            // its menu and no dialog.
            using (var app = new AppSession(AppSession.FirstStartDone()))
            {
                var screen = app.Expect("== Total Station File Transfer ==");
                Assert.Contains("menu: Bluetooth Connection | Help | Feedback | Sign out | About", screen);
                Assert.DoesNotContain("dialog", screen);
            }
            // A fresh folder, so the permission is asked for again here.
            using (var app = new AppSession())
            {
                app.Do("answer Deny");
                app.Do("answer Deny");      // denied for good: the app goes on without
                app.Expect("== Sign in ==");
            }
        }

        [Fact]
        public void DisabledBluetoothIsAskedForUntilAllowed()
        {
            using (var app = new AppSession(null, ("ANDROID_BLUETOOTH", "off")))
            {
                app.Do("answer Deny");
                app.Do("answer Allow");
                // With ANDROID_BLUETOOTH off, the prompt comes back after Deny. The screen after
                // the echoed first Allow still holds exactly one dialog, and only the second Allow
                // reaches Sign in with none.
                Assert.Single(app.Expect("> answer Allow").Split('\n'), l => l.StartsWith("-- dialog"));
                app.Do("answer Allow");
                Assert.DoesNotContain("dialog", app.Expect("== Sign in =="));
                app.Do("type EntryEmail nobody@example.com");
                app.Do("type EntryPassword " + AppSession.Password);
                app.Do("tap LoginButton");
                // An unknown email gives exactly one dialog, the error, with no prompt left
                // beneath it.
                Assert.Single(app.Expect("No account exists").Split('\n'), l => l.StartsWith("-- dialog"));
                app.Do("answer OK");
                app.Do("type EntryEmail " + AppSession.Email);
                // The password typed earlier stays in its field, so only the email is retyped.
                app.Do("tap LoginButton");
                app.Expect("== Help ==");
                app.Do("back");
                app.Expect("list listView:");
            }
        }

        [Fact]
        public void SignInRefusesEmptyEmailAndWrongPasswordThenMenuSignsOutAndIn()
        {
            using (var app = new AppSession())
            {
                app.Do("answer Allow");
                // With both fields empty, the missing email is the one reported.
                app.Do("tap LoginButton");
                app.Expect("Please enter your Email address.");
                app.Do("answer OK");
                app.Do("type EntryEmail " + AppSession.Email);
                app.Do("type EntryPassword wrong");
                app.Do("tap LoginButton");
                app.Expect("The password is wrong.");
                app.Do("answer OK");
                // Back after the error returns to the sign-in page with the email still filled, so
                // only the password is retyped.
                app.Do("back");
                app.Expect("== Sign in ==");
                app.Do("type EntryPassword " + AppSession.Password);
                app.Do("tap LoginButton");
                app.Expect("== Help ==");
                app.Do("back");
                app.Expect("Sign out");
                app.Do("tap Sign out");
                // After signing out, the menu offers Sign in in place of Sign out.
                app.Expect("| Sign in |");
                app.Do("tap Sign in");
                app.Do("type EntryEmail " + AppSession.Email);
                app.Do("type EntryPassword " + AppSession.Password);
                app.Do("tap LoginButton");
                app.Expect("| Sign out |");
            }
        }

        [Fact]
        public void SignInIsAskedAgainOnlyAfterThirtyDays()
        {
            var dataDir = AppSession.FirstStartDone();
            var prefs = Path.Combine(dataDir, "shared_prefs", "TSComm.txt");
            foreach (var (days, signIn) in new[] { (29, false), (31, true) })
            {
                // Drops any TIDLoginTime line and appends one holding the tick count of a time
                // that many days back. 29 days must keep the session, while 31 must ask for
                // sign-in again.
                File.WriteAllLines(prefs, File.ReadAllLines(prefs).Where(l => !l.StartsWith("TIDLoginTime="))
                    .Append("TIDLoginTime=" + DateTime.Now.AddDays(-days).Ticks));
                using (var app = new AppSession(dataDir))
                {
                    // Expect("==") returns the first headed screen, which is either the sign-in
                    // page or the main screen.
                    Assert.Equal(signIn, app.Expect("==").Contains("== Sign in =="));
                    app.Do("quit");
                }
            }
        }

        [Fact]
        public void HelpOpensFromMenuAndIcons()
        {
            using (var app = AppSession.SignedIn())
            {
                app.Do("tap Help");
                Assert.Contains("web HelpWebView: Total Station File Transfer Help", app.Expect("== Help =="));
                app.Do("back");
                app.Do("tap HelpImage");
                app.Expect("== Help ==");
                app.Do("back");
                app.Do("tap Bluetooth Connection");
                app.Expect("button SearchButton");
                app.Do("tap HelpImage");
                app.Expect("web HelpWebView: Total Station File Transfer Help");
            }
        }

        [Fact]
        public void FileListShowsNewestFirstRefreshesAndSaysWhenEmpty()
        {
            using (var app = AppSession.SignedIn())
            {
                Assert.Contains("label InitMsg: No files yet.", app.Expect("list listView:"));
                File.WriteAllText(Path.Combine(app.Downloads, "old.txt"), "1");
                // Dating old.txt a day back makes new.csv entry 0 in the newest-first list.
                File.SetLastWriteTime(Path.Combine(app.Downloads, "old.txt"), DateTime.Now.AddDays(-1));
                File.WriteAllText(Path.Combine(app.Downloads, "new.csv"), "2");
                app.Do("refresh listView");
                var screen = app.Expect("1. old.txt");
                Assert.Contains("0. new.csv", screen);
                Assert.DoesNotContain("InitMsg", screen);
            }
        }

        [Fact]
        public void AboutShowsManifestVersionAndOpensLinks()
        {
            using (var app = AppSession.SignedIn())
            {
                app.Do("tap About");
                var screen = app.Expect("== About ==");
                Assert.Contains("label: Version 1.4.0", screen);
                Assert.Contains("label: Build 12", screen);
                Assert.Contains("label: Copyright", screen);
                app.Do("tap Support");
                // Support and Privacy open outside the app, while License shows inside the app's
                // help web view.
                app.Expect("opened https://www.vendor.example/support/");
                app.Do("tap Privacy");
                app.Expect("opened https://www.vendor.example/english/privacy.html");
                app.Do("tap License");
                app.Expect("web HelpWebView: End User License Agreement");
            }
        }

        [Fact]
        public void CustomRenderersDrawRaisedAndFlatButtonsAndSetEntryAndWebView()
        {
            using (var app = AppSession.SignedIn())
            {
                var screen = app.Expect("button btnReceive");
                // The raised button is drawn as a rounded shadow 8 pixels lower, then the filled
                // face, its text and an outline. The flat DeviceButton is a square rectangle with
                // shadowed text.
                Assert.Contains("button btnReceive: Add from Totalstation\n  drawn: roundrect(0,8,720,92) shadow #96000000; roundrect(0,0,720,88) #FF3F51B5; text \"Add from Totalstation\" #FFFFFFFF; roundrect(0,0,720,88) outline #FF3F51B5", screen);
                Assert.Contains("button DeviceButton: Local\n  drawn: rect(0,0,720,96) #FF002984; text \"Local\" #FFFFFFFF shadowed; rect(0,0,720,96) outline #FF002984", screen);
                app.Do("tap Help");
                // The help web view has zoom on with the zoom buttons hidden, and it fits the page
                // to the width.
                Assert.Contains("zoom on, zoom buttons hidden, page fits width", app.Expect("== Help =="));
            }
        }
    }
}

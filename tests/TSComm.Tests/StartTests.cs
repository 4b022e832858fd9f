using System.IO;
using Xunit;

namespace TSComm.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartAsksPermissionSignsInAndShowsHelpThenNotAgain()
        {
            string dataDir;
            using (var app = AppSession.SignedIn())
            {
                dataDir = app.DataDir;
                app.Do("quit");
            }
            using (var app = new AppSession(dataDir))
            {
                var screen = app.Expect("== Total Station File Transfer ==");
                Assert.Contains("menu: Bluetooth Connection | Help | Feedback | Sign out | About", screen);
                Assert.DoesNotContain("dialog", screen);
            }
        }
    }
}

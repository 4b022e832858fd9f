// Stand-in for Trimble.WebUI, the sign-in library (not served): it accepts the accounts listed in
// STANDIN_ACCOUNTS (EMAIL:PASSWORD;...) and refuses any other email or a wrong password with a message.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;

namespace Trimble.WebUI
{
    public static class WebUIHelper
    {
        static readonly HashSet<string> Sessions = new HashSet<string>();

        /// <summary>Hands a browser sign-in's result back; the stand-in signs in without a browser.</summary>
        public static void SetResult(int requestCode, Result resultCode, Intent data) { }

        /// <summary>Returns the new session's token; throws UnauthorizedAccessException with the reason.</summary>
        public static async Task<string> SignInAsync(string email, string password)
        {
            await Task.Delay(200);
            var account = (Environment.GetEnvironmentVariable("STANDIN_ACCOUNTS") ?? string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(a => a.Split(new[] { ':' }, 2))
                .FirstOrDefault(a => string.Equals(a[0], email, StringComparison.OrdinalIgnoreCase));
            if (account == null) throw new UnauthorizedAccessException("No account exists for " + email + ".");
            if (account[1] != password) throw new UnauthorizedAccessException("The password is wrong.");
            var token = Guid.NewGuid().ToString("N");
            lock (Sessions) Sessions.Add(token);
            return token;
        }

        public static async Task SignOutAsync(string token)
        {
            await Task.Delay(100);
            lock (Sessions) Sessions.Remove(token);
        }
    }

    public class OpenUrlActivity : Activity { }
}

/*
 * Signs in to an identity service through WebUIHelper and keeps the returned session string in the
 * shared preferences under TIDSession. Whether that key holds a value is what counts as signed in.
 * Login signs in with credentials, while WebLogin shows TIDLoginPage and checks the key once the
 * page is popped. Logout removes the key but remembers the session, so a later WebLogout can end
 * it at the service; WebLogout does nothing unless Logout ran first.
 */
using System;
using System.Threading.Tasks;
using TSComm.Android;
using Trimble.WebUI;
using Xamarin.Forms;

[assembly: Dependency(typeof(IBrimetoID_Android))]
namespace TSComm.Android
{
    public class IBrimetoID_Android : IBrimetoID
    {
        private const string SESSION = "TIDSession";
        /// <summary>
        /// Set by Logout and cleared by WebLogout. It lives only in this instance, not in the
        /// preferences.
        /// </summary>
        string _endedSession;

        // null on success, else the message
        public async Task<string> Login(string email, string password)
        {
            try
            {
                // Only UnauthorizedAccessException becomes a returned message; any other exception
                // reaches the caller.
                string session = await WebUIHelper.SignInAsync(email, password);
                IUserconfig_Android.GetPreferences().Edit().PutString(SESSION, session).Apply();
                return null;
            }
            catch (UnauthorizedAccessException ex)
            {
                return ex.Message;
            }
        }

        // shows the sign-in page and completes when it is popped: null when signed in
        public async Task<string> WebLogin()
        {
            // The cast throws if the main page is not a NavigationPage.
            var navigation = (NavigationPage)Application.Current.MainPage;
            var page = new TIDLoginPage();
            var popped = new TaskCompletionSource<bool>();
            EventHandler<NavigationEventArgs> onPopped = (sender, e) =>
            {
                // Pops of other pages are ignored, so only closing this login page completes the
                // wait.
                if (e.Page == page)
                {
                    popped.TrySetResult(true);
                }
            };
            navigation.Popped += onPopped;
            await navigation.PushAsync(page);
            await popped.Task;
            navigation.Popped -= onPopped;

            // The method stores no session itself; the result depends only on whether TIDSession
            // holds a value after the page closes.
            return IUserconfig_Android.GetPreferences().GetString(SESSION, null) != null ? null : "Not signed in.";
        }

        // drops the kept session
        public void Logout()
        {
            // Read before the key is removed so that WebLogout still has the session to end.
            _endedSession = IUserconfig_Android.GetPreferences().GetString(SESSION, null);
            IUserconfig_Android.GetPreferences().Edit().Remove(SESSION).Apply();
        }

        // ends the session at the service
        public async Task WebLogout()
        {
            if (_endedSession != null)
            {
                await WebUIHelper.SignOutAsync(_endedSession);
                _endedSession = null;
            }
        }
    }
}

/*
 * Gates entry to the app. Each time the splash screen resumes, it asks for any missing runtime
 * permissions and asks for Bluetooth to be turned on, and it starts MainActivity only once neither
 * prompt is needed. Returning from either system dialog resumes the activity again, so OnResume
 * re-runs the checks until they pass. Activity results are passed on to listeners through
 * ActivityResultEvent.
 */
using System;

using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;

using Xamarin.Essentials;

namespace TSComm.Android
{
    [Activity(Theme = "@style/Theme.Splash", MainLauncher = true, NoHistory = true, ScreenOrientation = ScreenOrientation.Portrait)]
    public class SplashActivity : Activity
    {
        /// <summary>
        /// Request codes come back with each result, so the callbacks can tell the two prompts
        /// apart.
        /// </summary>
        private const int RequestCriticalPermissionsRequest = 0;
        private const int RequestEnableBluetooth = 1;

        /// <summary>
        /// Set on the first permission request and kept for the activity's lifetime, so later
        /// resumes ask again only for permissions whose rationale Android still offers.
        /// </summary>
        private bool permissionsRequested;

        internal event EventHandler<ActivityResultEventArgs> ActivityResultEvent;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Xamarin.Essentials needs the current activity before its APIs are used.
            Platform.Init(this, bundle);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Any prompt launched in this pass clears it; MainActivity starts only when nothing
            // was prompted.
            bool startMain = true;

            // Get required permissions at runtime
            if(Build.VERSION.SdkInt >= BuildVersionCodes.M)
            {
                // Runtime permission checks apply only from Android 6.0 (API 23); older versions
                // grant manifest permissions at install.
                string[] permissions = {
                    global::Android.Manifest.Permission.ReadExternalStorage,
                    global::Android.Manifest.Permission.WriteExternalStorage,
                    global::Android.Manifest.Permission.Internet,
                    global::Android.Manifest.Permission.AccessFineLocation,
                    global::Android.Manifest.Permission.Bluetooth
                };
                foreach (string perm in permissions)
                {
                    // After a request, a permission with no rationale to show is denied for good:
                    // asking again would return at once, so it no longer holds the main screen back.
                    if (CheckSelfPermission(perm) != Permission.Granted && (!permissionsRequested || ShouldShowRequestPermissionRationale(perm)))
                    {
                        startMain = false;
                        permissionsRequested = true;
                        // The whole list is requested in one call rather than just the missing
                        // entry, and the loop stops at the first permission that triggers a
                        // request.
                        RequestPermissions(permissions, RequestCriticalPermissionsRequest);
                        break;
                    }
                };
            };

            // Prompt user to turn on Bluetooth
            BluetoothAdapter bluetoothAdapter = BluetoothAdapter.DefaultAdapter;
            // A null adapter means the device has no Bluetooth, which does not hold back the main
            // screen; if the user declines the prompt, the next resume shows it again.
            if (bluetoothAdapter != null && !bluetoothAdapter.IsEnabled)
            {
                startMain = false;
                Intent enableBluetooth = new Intent(BluetoothAdapter.ActionRequestEnable);
                StartActivityForResult(enableBluetooth, RequestEnableBluetooth);
            };

            if (startMain)
            {
                StartActivity(typeof(MainActivity));
            };
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            // Forwarded so Xamarin.Essentials permission requests receive their results.
            Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            if (resultCode == Result.Ok)
            {
                switch (requestCode)
                {
                    case RequestCriticalPermissionsRequest:
                        if (resultCode != Result.Ok)
                        {
                            throw new Exception("Failed to get critical permissions!");
                        }
                        break;
                    case RequestEnableBluetooth:
                        if (resultCode != Result.Ok)
                        {
                            throw new Exception("Failed to Enable Blurtooth!");
                        }
                        break;
                }
            }
            // Raised for every result, whatever its code or outcome, carrying the request code,
            // result and returned intent.
            OnActivityResultEvent(new ActivityResultEventArgs { IntentData = data, RequestCode = requestCode, Result = resultCode });
        }

        protected virtual void OnActivityResultEvent(ActivityResultEventArgs e)
        {
            ActivityResultEvent?.Invoke(this, e);
        }

        /// <summary>
        /// Payload of ActivityResultEvent.
        /// </summary>
        public class ActivityResultEventArgs : EventArgs
        {
            public int RequestCode { get; set; }
            public Intent IntentData { get; set; }
            public Result Result { get; set; }
        }
    }
}

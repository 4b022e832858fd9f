/*
 * Hosts the Xamarin.Forms app in an Android activity and connects it to the NFC plugin, a native
 * progress dialog and activity results. OnCreate initialises NFC (when supported) and Forms, then
 * loads App. OnStart subscribes to a MessagingCenter message that shows or hides the progress
 * dialog, and OnStop removes that subscription. NFC listening runs from OnResume until OnStop, and
 * new intents are passed to the plugin. A second activity registers a browsable URL scheme handled
 * by OpenUrlActivity.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using Java.Interop;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
using Plugin.NFC;
using TSComm.Android;
using Android.Util;
using Trimble.WebUI;


namespace TSComm.Android
{
    [Activity(Label = "Total Station File Transfer", Theme = "@style/MyCustomTheme", Icon = "@drawable/DummyIcon", ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenSize,WindowSoftInputMode = SoftInput.AdjustPan)]
    public class MainActivity : FormsApplicationActivity
    {      
        protected override void OnCreate(Bundle bundle)
        {
            try
            {
                Log.Info("OnCreate", "Start");

                base.OnCreate(bundle);

                // The NFC plugin is initialised only on devices that report NFC support, and every
                // later CrossNFC call is guarded by the same check.
                if (CrossNFC.IsSupported)
                {
                    CrossNFC.Init(this);
                }

                Forms.Init(this, bundle);

                // Portrait is forced here, and because the attribute declares orientation and
                // screen-size changes, rotation does not recreate the activity.
                RequestedOrientation = ScreenOrientation.Portrait;
                LoadApplication(new App());
            }
            catch (Exception ex)
            {
                throw;
            }
        }
       
        protected override void OnStart()
        {
            try
            {
                // The bool in the message chooses between showing and dismissing the dialog; the
                // subscription lasts only from OnStart to OnStop.
                MessagingCenter.Subscribe<ContentPage, bool>(this, App.ProgressDialogMessage, OnReceiveProgressDialog);
                base.OnStart();
            }
            catch (Exception ex)
            {
                
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (CrossNFC.IsSupported)
            {
                // Listening started here is paired with StopListening in OnStop.
                CrossNFC.Current.StartListening();
            }
        }

        /// <summary>
        /// Registers a handler for the next activity result only; a null handler is rejected.
        /// </summary>
        public void ConfigureActivityResultCallback(Action<int, Result, Intent> callback)
        {
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));
            _activityResultCallback = callback;
        }

        protected override void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            if (_activityResultCallback != null)
            {
                _activityResultCallback(requestCode, resultCode, data);
                // The handler is cleared after one call, so a caller must register again before
                // each activity it launches.
                _activityResultCallback = null;
            }

            // WebUIHelper receives every result, whether or not a handler was registered.
            WebUIHelper.SetResult(requestCode, resultCode, data);
        }

        private Action<int, Result, Intent> _activityResultCallback;

        protected override void OnStop()
        {
            try
            {
                MessagingCenter.Unsubscribe<ContentPage, bool>(this, App.ProgressDialogMessage);
                // Clearing KeepScreenOn lets the screen sleep again once the activity is no longer
                // visible.
                Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
                base.OnStop();

                if (CrossNFC.IsSupported)
                {
                    CrossNFC.Current.StopListening();
                }
            }
            catch (Exception ex)
            {
                
            }
        }

        protected override void OnDestroy()
        {
            try
            {
                progressDialog?.Dismiss();
                base.OnDestroy();
            }
            catch (Exception ex)
            {
                
            }
        }

        private void OnReceiveProgressDialog(ContentPage page, bool isVisible)
        {
            // The dialog text falls back to an empty string when App.ConnectDeviceMsg is null or
            // empty.
            string confirmation = string.Empty;
            if (!string.IsNullOrEmpty(App.ConnectDeviceMsg))
            {
                confirmation = App.ConnectDeviceMsg;
            }
            if (isVisible)
            {
                ShowProgressDialog(confirmation, null);
            }
            else
            {
                progressDialog?.Dismiss();
            }
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            if (CrossNFC.IsSupported)
            {
                // Intents delivered to the running activity are forwarded so the plugin can read
                // tags scanned while the app is open.
                CrossNFC.OnNewIntent(intent);
            }
        }


        private ProgressDialog progressDialog;

        void ShowProgressDialog(string message, EventHandler<DialogClickEventArgs> handler)
        {
            // Any existing dialog is dismissed first, so only one is tracked; it cannot be
            // cancelled by touch or back and closes only on a false message or in OnDestroy.
            progressDialog?.Dismiss();
            progressDialog = new ProgressDialog(this);
            progressDialog.SetMessage(message);
            progressDialog.SetCanceledOnTouchOutside(false);
            progressDialog.SetCancelable(false);
            progressDialog.Show();
        }

    }

    
    [Activity]
    [IntentFilter(new[] { Intent.ActionView },Categories = new[] { Intent.CategoryDefault,Intent.CategoryBrowsable },DataScheme = "totalstationfiletransfer", DataHost = "localhost")]
    public class EndUrlActivity : OpenUrlActivity
    {
        public EndUrlActivity()
        {

        }
    }
}

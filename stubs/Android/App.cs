// Stand-in for Android.App and Android.Manifest of Mono.Android: activities whose lifecycle the
// phone (StandIn.Phone) drives, their windows, and the progress dialog shown on the screen.
using System;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using StandIn;

namespace Android.App
{
    public enum Result { Canceled = 0, Ok = -1 }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Theme { get; set; }
        public string Icon { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) { }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
    }

    public class Activity : Context
    {
        public Window Window { get; } = new Window();
        public ScreenOrientation RequestedOrientation { get; set; }
        public Intent Intent { get; internal set; }
        internal int Prompts;

        protected virtual void OnCreate(Bundle savedInstanceState) { }
        protected virtual void OnStart() { }
        protected virtual void OnResume() { }
        protected virtual void OnPause() { }
        protected virtual void OnStop() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnNewIntent(Intent intent) { }
        protected virtual void OnActivityResult(int requestCode, Result resultCode, Intent data) { }
        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults) { }
        public virtual void OnBackPressed() => Finish();

        internal void Create(Bundle bundle) => OnCreate(bundle);
        internal void Start() => OnStart();
        internal void Resume() => OnResume();
        internal void Pause() => OnPause();
        internal void Stop() => OnStop();
        internal void Destroy() => OnDestroy();
        internal void NewIntent(Intent intent) => OnNewIntent(intent);
        internal void ActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);

        public void Finish() => Phone.Finish(this);

        public Permission CheckSelfPermission(string permission) => Phone.IsGranted(permission) ? Permission.Granted : Permission.Denied;

        public void RequestPermissions(string[] permissions, int requestCode) => Phone.RequestPermissions(this, permissions, requestCode);

        /// <summary>True after one denial, until the permission is granted or denied for good.</summary>
        public bool ShouldShowRequestPermissionRationale(string permission) => !Phone.IsGranted(permission) && Phone.Denials(permission) == 1;

        public void StartActivityForResult(Intent intent, int requestCode) => Phone.StartActivity(this, intent, requestCode);
    }

    public class ProgressDialog : Java.Lang.Object
    {
        string _message;
        Dialog _shown;

        public ProgressDialog(Context context) { }
        public void SetMessage(string message) => _message = message;
        /// <summary>
        /// Both this flag and the one below are ignored in this stub, so the dialog stays until
        /// Dismiss is called, unlike Android, where they decide whether an outside tap or the back
        /// key closes it.
        /// </summary>
        public void SetCanceledOnTouchOutside(bool cancel) { }
        public void SetCancelable(bool flag) { }
        public void Show() => _shown = Phone.ShowDialog(null, _message, new string[0], null);
        public void Dismiss() => Phone.Dismiss(_shown);
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string Internet = "android.permission.INTERNET";
            public const string AccessFineLocation = "android.permission.ACCESS_FINE_LOCATION";
            public const string Bluetooth = "android.permission.BLUETOOTH";
        }
    }
}

namespace Android.Views
{
    [Flags]
    public enum WindowManagerFlags { KeepScreenOn = 0x80 }

    public enum SoftInput { AdjustPan = 0x20 }

    public enum LayerType { Software = 1 }

    public class Window : Java.Lang.Object
    {
        internal WindowManagerFlags Flags;
        public void AddFlags(WindowManagerFlags flags) => Flags |= flags;
        public void ClearFlags(WindowManagerFlags flags) => Flags &= ~flags;
    }

    public class View : Java.Lang.Object
    {
        public View(Context context) { Context = context; }

        public Context Context { get; }
        public bool Pressed { get; set; }
        public int Width { get; internal set; }
        public int Height { get; internal set; }
        public Android.Graphics.Drawables.Drawable Background { get; set; }

        public void SetLayerType(LayerType layerType, Android.Graphics.Paint paint) { }
        /// <summary>
        /// Does nothing in this stub, unlike Android, where it schedules a redraw of the view; here
        /// a view is drawn only when Draw is called.
        /// </summary>
        public void Invalidate() { }
        public virtual void Draw(Android.Graphics.Canvas canvas) { }
    }

    public class ViewGroup : View
    {
        public ViewGroup(Context context) : base(context) { }

        protected virtual bool DrawChild(Android.Graphics.Canvas canvas, View child, long drawingTime)
        {
            child.Draw(canvas);
            return true;
        }
        public virtual void ChildDrawableStateChanged(View child) { }

        internal View Child;

        /// <summary>
        /// Only the single Child field is drawn here, unlike an Android ViewGroup, which draws each
        /// of its children in turn.
        /// </summary>
        public override void Draw(Android.Graphics.Canvas canvas)
        {
            if (Child != null) DrawChild(canvas, Child, System.Environment.TickCount);
        }
    }
}

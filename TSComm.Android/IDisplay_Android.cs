/*
 * Keeps the screen awake by setting or clearing the activity window's KeepScreenOn flag, and
 * reports the screen width in density-independent pixels.
 */
using Android.App;
using Android.Views;
using TSComm.Android;
using Xamarin.Forms;

[assembly: Dependency(typeof(IDisplay_Android))]
namespace TSComm.Android
{
    public class IDisplay_Android : IDisplay
    {
        public void DisableSleepMode()
        {
            ((Activity)Xamarin.Forms.Forms.Context).Window.AddFlags(WindowManagerFlags.KeepScreenOn);
        }

        public void EnableSleepMode()
        {
            ((Activity)Xamarin.Forms.Forms.Context).Window.ClearFlags(WindowManagerFlags.KeepScreenOn);
        }

        // in dp
        public int GetWidth()
        {
            var metrics = Xamarin.Forms.Forms.Context.Resources.DisplayMetrics;
            // Truncates the result: 1080 px at density 3.0 gives 360.
            return (int)(metrics.WidthPixels / metrics.Density);
        }
    }
}

/*
 * Two Android renderers are registered for the shared custom controls. The entry renderer replaces
 * the native background with a transparent drawable once the control exists. The web view renderer
 * allows built-in zoom without showing the on-screen zoom buttons, and loads pages zoomed out to
 * fit a wide viewport.
 */
using Android.Content;
using Android.Graphics.Drawables;
using TSComm;

using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(CustomEntry), typeof(TSComm.Android.CustomEntryRenderer))]
[assembly: ExportRenderer(typeof(CustomWebWiew), typeof(TSComm.Android.CustomWebViewRenderer))]
namespace TSComm.Android
{
    public class CustomEntryRenderer : EntryRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);

            // Control can be null when OnElementChanged runs without a native view, so the
            // settings are applied only when one is present.
            if (Control != null)
            {
                GradientDrawable gd = new GradientDrawable();
                gd.SetColor(global::Android.Graphics.Color.Transparent);
                Control.Background = gd;
            }
            
        }
    }

    public class CustomWebViewRenderer : WebViewRenderer
    {
        protected override void OnElementChanged(ElementChangedEventArgs<WebView> e)
        {
            base.OnElementChanged(e);

            if (Control != null)
            {
                Control.Settings.BuiltInZoomControls = true;
                // Pinch zoom stays enabled through BuiltInZoomControls while the zoom buttons are
                // hidden.
                Control.Settings.DisplayZoomControls = false;
                Control.Settings.LoadWithOverviewMode = true;
                Control.Settings.UseWideViewPort = true;

            }
        }
    }
}

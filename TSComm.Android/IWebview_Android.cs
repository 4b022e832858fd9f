/*
 * Reads an HTML file from the APK assets into an HtmlWebViewSource whose base URL is the asset
 * root, so relative links resolve to other assets.
 */
using System.IO;
using TSComm.Android;
using Xamarin.Forms;

[assembly: Dependency(typeof(IWebview_Android))]
namespace TSComm.Android
{
    public class IWebview_Android : IWebview
    {
        // the help files are in Assets
        public WebViewSource GetSource(string url)
        {
            using (var reader = new StreamReader(Xamarin.Forms.Forms.Context.Assets.Open(url)))
            {
                return new HtmlWebViewSource { Html = reader.ReadToEnd(), BaseUrl = "file:///android_asset/" };
            }
        }
    }
}

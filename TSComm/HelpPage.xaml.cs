/*
 * Help screen that shows a page in a web view. The page name (default "index.html") is turned into
 * a web view source by the platform's IWebview service.
 */
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace TSComm
{
	public partial class HelpPage : ContentPage
	{
		public HelpPage(string url = "index.html")
		{
			InitializeComponent();
			IWebview webview = DependencyService.Get<IWebview>();
			HelpWebView.Source = webview.GetSource(url);
		}

		protected override void OnSizeAllocated(double width, double height)
		{
			base.OnSizeAllocated(width, height);
		}
	}
}

/*
 * Sets the application root to a navigation stack that starts at the download list, and keeps
 * app-wide state in static properties that any page can read or set. Resume notifications are
 * forwarded through a static delegate that pages can hook. The file also holds an Entry behavior
 * that caps text length, a Bluetooth device item and a titled collection of them, a list cell
 * bound to that item, and two empty subclasses of Entry and WebView.
 */
using System;
using System.Linq;
using Xamarin.Forms;
using TSComm.Resx;

namespace TSComm
{
    public class App : Application
    {
        public static readonly string ProgramName = Resx.String.Word_TotalStationFileTransfer;
        public static readonly string ProgressDialogMessage = "PROGRESS_DIALOG";

        public static string ConnectDeviceMsg { get; set; }
        public static bool IsInitConnect { get; set; }
        public static string DeviceName { get; set; }
        /// <summary>
        /// A settable delegate property, not an event: assigning with = replaces every earlier
        /// handler, while += chains them; it stays null until something assigns it.
        /// </summary>
        public static EventHandler<EventArgs> OnResumeEvent { get; set; }
        public App()
        {
            // Reset on each App construction, so connection state never carries over from a
            // previous instance.
            IsInitConnect = false;
            // The root page of your application
            MainPage = new NavigationPage(new DownloadListPage());         
        }

        protected override void OnStart()
        {
            // Handle when your app starts

            base.OnStart();
        }

        protected override void OnSleep()
        {
            // Handle when your app sleeps
            base.OnSleep();
        }

        protected override void OnResume()
        {
            // Invoked before base.OnResume, with this App as sender; the ?. skips the call when
            // nothing is assigned.
            OnResumeEvent?.Invoke(this, new EventArgs());

            base.OnResume();
        }
    }

    class MaxLengthBehavior : Behavior<Entry>
    {
        public int MaxLength { get; set; } = 128;

        protected override void OnAttachedTo(Entry c)
        {
            c.TextChanged += TextChanged;
        }

        protected override void OnDetachingFrom(Entry c)
        {
            c.TextChanged -= TextChanged;
        }
        /// <summary>
        /// Rejects over-long input by restoring text. With MaxLength 128, pasting 200 characters
        /// into a 10-character entry restores the 10. If the old text was also too long, for
        /// example 150, it is cut to its first 128. The Text assignment raises TextChanged again,
        /// but the new value then passes the first check.
        /// </summary>
        internal void TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e.NewTextValue?.Length <= MaxLength)
            {
                return;
            }
            else if (e.OldTextValue?.Length <= MaxLength)
            {
                ((Entry)sender).Text = e.OldTextValue;
                return;
            }

            ((Entry)sender).Text = new string((e.OldTextValue ?? string.Empty).ToCharArray().Take(MaxLength).ToArray());
        }
    }


    /// <summary>
    /// These classes is implementation for Bluetooth Device infomation
    ///    I referred to Xamarin.Forms sample and changed.
    /// 
    /// </summary>
    /// <remarks>https://forums.xamarin.com/discussion/36945/how-to-create-grouped-or-sectioned-list-view
    /// </remarks>
    public class bluetoothInfo
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public string Icon { get; set; }
    }

    /// <summary>
    /// Title can only be set through the constructor, so each collection keeps the heading it was
    /// created with.
    /// </summary>
    public class BluetoothDeviceCollection : System.Collections.ObjectModel.ObservableCollection<bluetoothInfo>
    {
        public string Title { get; private set; }
        public BluetoothDeviceCollection(string title)
        {
            Title = title;
        }
    }

    public class cell : ViewCell
    {
        public cell()
        {
            var titleLbl = new Xamarin.Forms.Label
            {
                TextColor = Xamarin.Forms.Color.Blue,
                FontSize = Xamarin.Forms.Device.GetNamedSize(Xamarin.Forms.NamedSize.Default, typeof(Xamarin.Forms.Label)),
                VerticalOptions = Xamarin.Forms.LayoutOptions.Center
            };
            // The binding paths are strings that must match bluetoothInfo property names; renaming
            // Name or Icon breaks the display without a compile error.
            titleLbl.SetBinding(Xamarin.Forms.Label.TextProperty, "Name");

            var iconsource = new Xamarin.Forms.Image();
            iconsource.HorizontalOptions = LayoutOptions.Start;
            iconsource.SetBinding(Xamarin.Forms.Image.SourceProperty, "Icon");

            View = new Xamarin.Forms.StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = 5,
                Children = {
                    iconsource,
                    titleLbl,
                }
            };
        }
    }
    /// <summary>
    /// Entry for General Use
    /// </summary>
    public class CustomEntry : Entry
    {
        public CustomEntry()
        { }
    }

    /// <summary>
    /// WebView for General Use
    /// </summary>
    public class CustomWebWiew : WebView
    {
        public CustomWebWiew()
        { }
    }

}

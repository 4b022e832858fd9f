using Xamarin.Forms;

namespace TSComm
{

    class AboutPage : ContentPage
    {
        /// <summary>
        /// Set once in the constructor and read only by OnLabelClicked when the support label is
        /// tapped.
        /// </summary>
        private readonly string _suppotURL;
        /// <summary>
        /// Read only by OnLabelPrivacyClicked, which parses it into a Uri on every tap, so a
        /// malformed value only surfaces there and is caught.
        /// </summary>
        private readonly string _privacyURL;

        public AboutPage()
        {
            _suppotURL = "https://www.vendor.example/support/";
            _privacyURL = "https://www.vendor.example/english/privacy.html";

            Title = Resx.String.Word_About;
            // DependencyService needs the platform project to register an IUserconfig
            // implementation; if none is registered, Get yields null and the getVersion call below
            // throws, so the page is never built.
            IUserconfig userconfig = DependencyService.Get<IUserconfig>();
            string version = userconfig.getVersion();
            // Both strings are appended to resource prefixes with no separator added, so any
            // spacing or punctuation has to come from the Word_Version and Word_build resources.
            string build = userconfig.getBuildVersion();

            // Icon
            var iconsource = new Image() { Aspect = Aspect.AspectFit, Source = "iconMedium.png" };
            // lbl_title_
            var lbl_title_ = new Label
            {
                Text = App.ProgramName,
                TextColor = Xamarin.Forms.Color.Black,
                FontSize = Device.GetNamedSize(Xamarin.Forms.NamedSize.Large, typeof(Xamarin.Forms.Label)),
                FontAttributes = FontAttributes.Bold,
                VerticalOptions = Xamarin.Forms.LayoutOptions.CenterAndExpand,
            };
            // Stacks the icon above the title; the 12-unit left padding applies only to this
            // header, not to the lines below it.
            var stack = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Padding = new Thickness(12, 0, 0, 0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Children =
                {
                    iconsource,
                    lbl_title_,
                }
            };

            // Version
            var version_ = new Label
            {
                Text = Resx.String.Word_Version + version,
                TextColor = Xamarin.Forms.Color.Black,
                FontSize = Device.GetNamedSize(Xamarin.Forms.NamedSize.Large, typeof(Xamarin.Forms.Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };

            // build
            var build_ = new Label
            {
                Text = Resx.String.Word_build + build,
                TextColor = Xamarin.Forms.Color.Black,
                FontSize = Device.GetNamedSize(Xamarin.Forms.NamedSize.Default, typeof(Xamarin.Forms.Label)),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };

            // Copyright
            var lbl_copyright1_ = new Label
            {
                Text = Resx.String.Msg_Copytright1,
                TextColor = Xamarin.Forms.Color.Black,
                FontSize = Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Label)),
                FontAttributes = FontAttributes.Bold,
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };

            var lbl_copyright2_ = new Label
            {
                Text = Resx.String.Msg_Copytright2,
                TextColor = Xamarin.Forms.Color.Black,
                FontSize = Device.GetNamedSize(Xamarin.Forms.NamedSize.Medium, typeof(Xamarin.Forms.Label)),
                FontAttributes = FontAttributes.Bold,
                HorizontalOptions = LayoutOptions.CenterAndExpand,
            };

            //Support
            var lbl_support_ = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = Resx.String.Msg_Support,
                TextColor = Xamarin.Forms.Color.Blue,
                FontSize = Device.GetNamedSize(Xamarin.Forms.NamedSize.Large, typeof(Xamarin.Forms.Label)),
                FontAttributes = FontAttributes.Bold,
            };
            var tap_support_ = new TapGestureRecognizer();
            // The Tapped lambda discards sender and args and calls a parameterless handler, so the
            // handler cannot tell which label fired; each link therefore needs its own recognizer
            // and handler.
            tap_support_.Tapped += (sender, e) => OnLabelClicked();
            lbl_support_.GestureRecognizers.Add(tap_support_);

            // Lisence Agreement
            var lbl_licence_ = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = Resx.String.Word_LicenseAgreement,
                TextColor = Xamarin.Forms.Color.Blue,
                FontSize = Device.GetNamedSize(Xamarin.Forms.NamedSize.Large, typeof(Xamarin.Forms.Label)),
                FontAttributes = FontAttributes.Bold,
            };
            var tap_licence_ = new TapGestureRecognizer();
            tap_licence_.Tapped += (sender, e) => OnLabelLicenseClicked();
            lbl_licence_.GestureRecognizers.Add(tap_licence_);

            // Privacy Policy
            var lbl_privacy_ = new Label
            {
                HorizontalOptions = LayoutOptions.CenterAndExpand,
                Text = Resx.String.Word_PrivacyPolicy,
                TextColor = Xamarin.Forms.Color.Blue,
                FontSize = Device.GetNamedSize(Xamarin.Forms.NamedSize.Large, typeof(Xamarin.Forms.Label)),
                FontAttributes = FontAttributes.Bold,
            };
            var tap_privacy_ = new TapGestureRecognizer();
            tap_privacy_.Tapped += (sender, e) => OnLabelPrivacyClicked();
            lbl_privacy_.GestureRecognizers.Add(tap_privacy_);

            // EndAndExpand here, together with FillAndExpand on the outer stack, pushes this
            // horizontal row of links to the bottom of the page, with 8 units of padding below it.
            var linkStack = new StackLayout
            {
                Padding = new Thickness(0, 0, 0, 8),
                Orientation = StackOrientation.Horizontal,
                VerticalOptions = Xamarin.Forms.LayoutOptions.EndAndExpand,
                BackgroundColor = Xamarin.Forms.Color.White,
                Children =
                {
                    lbl_support_,
                    lbl_licence_,
                    lbl_privacy_,
                }
            };

            // Children are laid out top to bottom in the order listed, so reordering this list
            // reorders the screen.
            var stack_ = new StackLayout
            {
                VerticalOptions = Xamarin.Forms.LayoutOptions.FillAndExpand,
                Padding = new Thickness(0, 20, 0, 0),
                BackgroundColor = Xamarin.Forms.Color.White,
                Children =
                {
                    stack,
                    version_,
                    build_,
                    lbl_copyright1_,
                    lbl_copyright2_,
                    linkStack,
                }
            };
            Content = stack_;
        }

        /// <summary>
        /// Click the Support Link
        /// </summary>
        private void OnLabelClicked()
        {
            try
            {
                // Device.OpenUri hands the address to the operating system to open outside the
                // app; a UriFormatException from the Uri constructor or any platform error is
                // caught and ignored.
                Device.OpenUri(new System.Uri(_suppotURL));
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Click the License Link
        /// </summary>
        private async void OnLabelLicenseClicked()
        {
            try
            {
                // PushAsync needs this page to sit inside a NavigationPage, which App provides as
                // its root. Because the method is async void, this try/catch is the only place a
                // failed push is caught.
                await Navigation.PushAsync(new HelpPage("EURA.html"));
            }
            catch (System.Exception)
            {
            }
        }

        /// <summary>
        /// Click the Privacy Link
        /// </summary>
        private void OnLabelPrivacyClicked()
        {
            try
            {
                // Works like the support link: the privacy address is parsed and opened
                // externally, and any exception is discarded.
                Device.OpenUri(new System.Uri(_privacyURL));
            }
            catch (System.Exception)
            {
            }
        }
    }
}

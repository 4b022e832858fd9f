/*
 * Sign-in form that checks that email and password are filled, then logs in through the platform
 * IBrimetoID service. On success it stores the email and the local sign-in time in the user
 * configuration and pops the page. Two links open the sign-up and password-reset pages in the
 * browser. Back-button presses are consumed.
 */
using System;
using Xamarin.Forms;
using String = TSComm.Resx.String;

namespace TSComm
{
	public partial class TIDLoginPage : ContentPage
	{
		private readonly string _newAccountURL = "https://identity.example/signup?lang=en_US";
		private readonly string _forgetURL = "https://identity.example/forgotpassword?lang=en_US";
		public TIDLoginPage()
		{
			InitializeComponent();
		}

		async void OnButtonLogin(object sender, EventArgs e)
		{
			if (string.IsNullOrWhiteSpace(EntryEmail.Text))
			{
				await DisplayAlert(String.Word_Info, "Please enter your Email address.", String.Word_OK);
				return;
			}
			if (string.IsNullOrWhiteSpace(EntryPassword.Text))
			{
				await DisplayAlert(String.Word_Info, "Please enter your password.", String.Word_OK);
				return;
			}
			// Login returns an error text, or null or empty on success. Any text is shown, and the
			// user stays on the page to retry.
			var error = await DependencyService.Get<IBrimetoID>().Login(EntryEmail.Text, EntryPassword.Text);
			if (!string.IsNullOrEmpty(error))
			{
				await DisplayAlert(String.Word_Info, error, String.Word_OK);
				return;
			}
			var user = DependencyService.Get<IUserconfig>();
			user.saveTIDEmailConfig(EntryEmail.Text);
			user.SetTIDLoginTime(DateTime.Now);

			await Navigation.PopAsync();
		}

		void OnLabelTappedForgetPassword(object sender, EventArgs e)
		{
			try
			{
				// Any exception from building or opening the link is swallowed, so the tap then
				// simply has no effect.
				Device.OpenUri(new Uri(_forgetURL));
			}
			catch (Exception)
			{
			}

		}

		void OnLabelTappedNewAccount(object sender, EventArgs e)
		{
			try
			{
				Device.OpenUri(new Uri(_newAccountURL));
			}
			catch (Exception)
			{
			}

		}

		protected override bool OnBackButtonPressed()
		{
			// Returning true marks the press as handled, so the hardware back button does not
			// close this page.
			return true;
		}
	}
}

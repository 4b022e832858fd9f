/*
 * Feedback form. One field is prefilled from the saved config name. Sending requires every field
 * and a picker choice, plus an internet connection. The feedback is then emailed through the
 * ISendEmail service along with the email address stored at sign-in. During the send,
 * App.ConnectDeviceMsg holds the progress text and a MessagingCenter message shows the progress
 * dialog. Both are reset afterwards. Success confirms and pops the page; an error is shown and the
 * form kept.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using String = TSComm.Resx.String;

namespace TSComm
{
	public partial class UserRequestPage : ContentPage
	{
		private readonly string _suppotURL = "https://support.example/";
		public UserRequestPage()
		{
			InitializeComponent();
			Title = String.Word_Feedback;
			var config = DependencyService.Get<IUserconfig>().getConfig();
            if (!string.IsNullOrEmpty(config.Name))
            {
				EntryTS.Text = config.Name;
			}
		}

		async void OnButtonSend(object sender, EventArgs e)
        {
			// Null or empty text fails the check, but whitespace-only text passes. SelectedIndex
			// is -1 when nothing is picked.
			if (string.IsNullOrEmpty(EntryName.Text) || string.IsNullOrEmpty(EntryCompany.Text) || string.IsNullOrEmpty(EntryTS.Text) || string.IsNullOrEmpty(EditorReqest.Text) || PickerTS.SelectedIndex < 0)
			{
				await DisplayAlert(String.Word_Info, String.Msg_FeedbackDataEmpty, String.Word_OK);
			}
			else
			{
				//send Email to someone
				var mail = DependencyService.Get<ISendEmail>();
				if (!mail.IsConnectedToInternet())
				{
					await DisplayAlert(String.Word_Info, String.Msg_NetworkNotConnect, String.Word_OK);
					return;
				}

				// The picker's displayed text, not its index, is sent as the request type.
				var type = PickerTS.Items[PickerTS.SelectedIndex];
				var destEmail = DependencyService.Get<IUserconfig>().getTIDEmailConfig();
				App.ConnectDeviceMsg = string.Format(String.Msg_Sending, String.Word_Feedback);
				MessagingCenter.Send<ContentPage, bool>(this, App.ProgressDialogMessage, true);
				var result = await mail.SendUserFeedbackbyMailkit(destEmail, EntryName.Text, EntryCompany.Text, type, EntryTS.Text, EditorReqest.Text);
				// The dialog is turned off before the result is examined, so it closes for both
				// success and error.
				MessagingCenter.Send<ContentPage, bool>(this, App.ProgressDialogMessage, false);
				App.ConnectDeviceMsg = string.Empty;
				// A non-empty result is an error message; null or empty means the mail was sent.
				if (!string.IsNullOrEmpty(result))
				{
					await DisplayAlert(String.Word_Info, result, String.Word_OK);
				}
				else
				{
					await DisplayAlert(String.Word_Info, String.Msg_FeedbackOK, String.Word_OK);
					await Navigation.PopAsync();
				}

			}
			
		}

		void OnSupportClicked(object sender, EventArgs args)
		{
			try
			{
				Device.OpenUri(new Uri(_suppotURL));
			}
			catch (Exception)
			{
			}	
		}
	}
}

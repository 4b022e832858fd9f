/*
 * Email helpers. EmailSend offers a file through the system share chooser. IsConnectedToInternet
 * checks the active network. SendUserFeedbackbyMailkit builds a plain-text message with MimeKit
 * and sends it over SMTP with MailKit. The send returns errors as text instead of throwing, so
 * callers only test the result for null.
 */
using System;
using System.Threading.Tasks;
using Android.Content;
using Android.Net;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using TSComm.Android;
using Xamarin.Forms;

[assembly: Dependency(typeof(ISendEmail_Android))]
namespace TSComm.Android
{
    public class ISendEmail_Android : ISendEmail
    {
        // feedback mail server HOST:PORT
        private const string SMTP_SETTING = "TSCOMM_SMTP";
        /// <summary>
        /// Used when the environment variable is unset; the part before ':' is the host and the
        /// part after it is the port, here 25.
        /// </summary>
        private const string SMTP_DEFAULT = "smtp.vendor.example:25";

        // share chooser with the file
        public void EmailSend(string filePath)
        {
            var intent = new Intent(Intent.ActionSend);
            // A wildcard type lets any app that accepts a stream appear in the chooser.
            intent.SetType("*/*");
            intent.PutExtra(Intent.ExtraStream, global::Android.Net.Uri.Parse("file://" + filePath));
            Xamarin.Forms.Forms.Context.StartActivity(Intent.CreateChooser(intent, TSComm.Resx.String.Word_Share));
        }

        public bool IsConnectedToInternet()
        {
            var manager = (ConnectivityManager)Xamarin.Forms.Forms.Context.GetSystemService(Context.ConnectivityService);
            // ActiveNetworkInfo is null when no network is active, which counts as offline.
            return manager.ActiveNetworkInfo != null && manager.ActiveNetworkInfo.IsConnected;
        }

        // returns null on success, else the error's message
        public async Task<string> SendUserFeedbackbyMailkit(string destEmail, string name, string company, string type, string totalStation, string request)
        {
            try
            {
                var message = new MimeMessage();
                // The same address is both sender and recipient.
                message.From.Add(MailboxAddress.Parse(destEmail));
                message.To.Add(MailboxAddress.Parse(destEmail));
                message.Subject = App.ProgramName + " " + TSComm.Resx.String.Word_Feedback + ": " + type;
                message.Body = new TextPart("plain")
                {
                    Text = "Name: " + name + "\nCompany: " + company + "\nTotal station: " + totalStation + "\n\n" + request
                };

                // A setting without ':' makes server[1] throw, and the catch returns that message;
                // a non-numeric port fails the same way in int.Parse.
                string[] server = (System.Environment.GetEnvironmentVariable(SMTP_SETTING) ?? SMTP_DEFAULT).Split(':');
                using (var client = new SmtpClient())
                {
                    // With Auto, MailKit chooses SSL or STARTTLS from the port and what the server
                    // offers.
                    await client.ConnectAsync(server[0], int.Parse(server[1]), SecureSocketOptions.Auto);
                    await client.SendAsync(message);
                    // Passing true sends QUIT before closing the connection.
                    await client.DisconnectAsync(true);
                }
                return null;
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}

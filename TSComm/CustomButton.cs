/*
 * Xamarin.Forms button that also carries a settable ButtonStyle value.
 */
using Xamarin.Forms;

namespace TSComm
{
    public class CustomButton : Button
    {
        public ButtonStyle ButtonStyle { get; set; }
    }
}

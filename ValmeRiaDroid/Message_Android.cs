using Android.Widget;
using ValmeRia.Droid;
using ValmeRia.Services;
using Xamarin.Forms;

[assembly: Dependency(typeof(Message_Android))]
namespace ValmeRia.Droid
{
    /// <summary>
    /// Android implementation of IMessage: shows the message as a toast.
    /// </summary>
    public class Message_Android : IMessage
    {
        public void LongAlert(string message)
        {
            Toast.MakeText(Android.App.Application.Context, message, ToastLength.Long).Show();
        }

        public void ShortAlert(string message)
        {
            Toast.MakeText(Android.App.Application.Context, message, ToastLength.Short).Show();
        }
    }
}

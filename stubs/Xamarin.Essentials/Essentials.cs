// Stand-in for the Android build of Xamarin.Essentials: the members the app calls. Share, Browser
// and the dialer hand intents to the phone stand-in (stubs/Android) through Platform.StartActivity.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Mono.Android")]

namespace Xamarin.Essentials
{
    public static class Platform
    {
        // Set by the phone: starts an activity for (action, data, type, extras).
        internal static Action<string, string, string, IDictionary<string, string>> StartActivity;

        /// <summary>
        /// Does nothing here, while Xamarin.Essentials uses Init to track the current activity.
        /// </summary>
        public static void Init(object activity, object bundle)
        {
        }

        public static void OnRequestPermissionsResult(int requestCode, string[] permissions, object grantResults)
        {
        }
    }

    public static class ColorConverters
    {
        // "#RGB", "#ARGB", "#RRGGBB" or "#AARRGGBB"; alpha defaults to FF.
        public static System.Drawing.Color FromHex(string hex)
        {
            hex = hex.TrimStart('#');
            if (hex.Length <= 4)
            {
                var doubled = "";
                foreach (var c in hex)
                    doubled += new string(c, 2);
                hex = doubled;
            }
            if (hex.Length == 6)
                hex = "FF" + hex;
            return System.Drawing.Color.FromArgb(Convert.ToInt32(hex, 16));
        }
    }

    public class ShareRequestBase
    {
        public string Title { get; set; }
    }

    public class ShareTextRequest : ShareRequestBase
    {
        public string Text { get; set; }
    }

    public static class Share
    {
        public static Task RequestAsync(ShareTextRequest request)
        {
            var extras = new Dictionary<string, string> { ["android.intent.extra.TEXT"] = request.Text };
            if (request.Title != null)
                extras["android.intent.extra.TITLE"] = request.Title;
            Platform.StartActivity("android.intent.action.SEND", null, "text/plain", extras);
            return Task.CompletedTask;
        }
    }

    public enum BrowserLaunchMode
    {
        SystemPreferred
    }

    public static class Browser
    {
        /// <summary>
        /// This always sends a plain VIEW intent, while on Android Xamarin.Essentials opens
        /// SystemPreferred in a Custom Tab.
        /// </summary>
        public static Task OpenAsync(string uri, BrowserLaunchMode launchMode)
        {
            Platform.StartActivity("android.intent.action.VIEW", new Uri(uri).AbsoluteUri, null, null);
            return Task.CompletedTask;
        }
    }

    public static class PhoneDialer
    {
        public static void Open(string number)
        {
            if (string.IsNullOrWhiteSpace(number))
                throw new ArgumentNullException(nameof(number));
            Platform.StartActivity("android.intent.action.DIAL", "tel:" + number, null, null);
        }
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
    }

    public static class DeviceInfo
    {
        /// <summary>
        /// Returns a fixed name here, while Xamarin.Essentials returns the device's own name.
        /// </summary>
        public static string Name => "Android phone";
    }
}

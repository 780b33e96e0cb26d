/*
 * Launches the Xamarin.Forms app and prepares push delivery. OnCreate sets the layouts,
 * initializes Essentials and Forms, loads App, checks Google Play Services, creates the
 * notification channel and starts FirebaseBootService, in that order. Permission results are
 * forwarded to Essentials.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Widget;
using Android.OS;
using Android.Util;
using Android.Content.Res;
using AndroidX.AppCompat.App;
using Android.Gms.Common;

using Xamarin.Forms.PlatformConfiguration.AndroidSpecific;
using Xamarin.Forms.Platform.Android;
using Xamarin.Essentials;

namespace ValmeRia.Droid
{
    /// <summary>
    /// Screen-size and orientation changes are handled in place, so rotation does not recreate the
    /// activity or reload App.
    /// </summary>
    [Activity(Label = "ValmeRia", MainLauncher = true,
              Icon = "@mipmap/icon",
              Theme = "@style/MainTheme",
              ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.Orientation)]

    public class MainActivity : FormsAppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The tab and toolbar layouts are assigned before base.OnCreate and LoadApplication.
            TabLayoutResource = Resource.Layout.Tabbar;
            ToolbarResource = Resource.Layout.Toolbar;

            base.OnCreate(savedInstanceState);

            // Both libraries are initialized before LoadApplication constructs App.
            Xamarin.Essentials.Platform.Init(this, savedInstanceState);
            global::Xamarin.Forms.Forms.Init(this, savedInstanceState);

            LoadApplication(new App());

            // This check runs after LoadApplication, so without Play Services the app has already
            // loaded when the exception propagates out of OnCreate.
            if (!IsPlayServiceAvailable())
            {
                throw new System.Exception("This device does not have Google Play Services and cannot receive push notifications.");
            }
            // On Android 8.0+ a notification posted to a channel that does not exist is not shown,
            // so this step comes before the service starts.
            CreateNotificationChannel();

            // start the boot service
            var serviceIntent = new Intent(this, typeof(FirebaseBootService));
            Android.App.Application.Context.StartService(serviceIntent);
        }



        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] global::Android.Content.PM.Permission[] grantResults)
        {
            // Essentials completes its pending permission requests from these results.
            Xamarin.Essentials.Platform.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        protected override void OnNewIntent(Intent intent)
        {
            if (intent.Extras != null)
            {
                string msg = intent.GetStringExtra("message");
            }
            base.OnNewIntent(intent);
        }

        /// <summary>
        /// Returns false when Play Services are missing or unusable, after logging either the
        /// resolvable error text or a not-supported note.
        /// </summary>
        bool IsPlayServiceAvailable()
        {
            int resultCode = GoogleApiAvailability.Instance.IsGooglePlayServicesAvailable(this);
            if (resultCode != ConnectionResult.Success)
            {
                if (GoogleApiAvailability.Instance.IsUserResolvableError(resultCode))
                    Log.Debug(AppConstants.DebugTag, GoogleApiAvailability.Instance.GetErrorString(resultCode));
                else
                {
                    Log.Debug(AppConstants.DebugTag, "This device is not supported");
                }
                return false;
            }
            return true;
        }

        void CreateNotificationChannel()
        {
            if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.O)
            {
                var channelName = AppConstants.NotificationChannelName;
                var channelDescription = string.Empty;
                // The channel name constant serves as both the id and the visible name. Creating a
                // channel whose id already exists does not duplicate it, so running this on every
                // launch still leaves one channel.
                var channel = new NotificationChannel(channelName, channelName, NotificationImportance.Default)
                {
                    Description = channelDescription
                };

                var notificationManager = (NotificationManager)GetSystemService(NotificationService);
                notificationManager.CreateNotificationChannel(channel);
            }
        }
    }
}

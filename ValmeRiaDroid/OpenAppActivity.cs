using System;
using Xamarin.Forms;
using ValmeRia.Droid;
using Android.Content;
using Java.IO;
using ValmeRia.Services;
using Android.App;
using Android.Net;
using Android.Content.PM;

[assembly: UsesPermission(Android.Manifest.Permission.Bluetooth)]
[assembly: Dependency(typeof(OpenAppActivity))]


namespace ValmeRia.Droid
{
    /// <summary>
    /// Used through the dependency service, not started as a screen; all launches go through the
    /// application context.
    /// </summary>
    public class OpenAppActivity : Android.App.Activity, IOpenAppService
    {

        /// <summary>
        /// stringUri is a package name; returns false only when starting the activity throws.
        /// </summary>
        public bool Launch(string stringUri)
        {
            try
            {
                Android.Content.Intent intent = Android.App.Application.Context.PackageManager.GetLaunchIntentForPackage(stringUri);

                //user can either pass whatsapp package name to launch whatsapp or any other installed package to launch that app

                string _textmsg = "https://api.whatsapp.com/send?phone=+10000000000&text=" + AppConstants.AppDisplayName;

                if (intent != null)
                {
                    // Any package name containing "whatsapp" gets a share action and text added to
                    // its launch intent.
                    int whatsAppIndex = stringUri.IndexOf("whatsapp");
                    if (whatsAppIndex >= 0)
                    {
                        intent.SetType("text/plain");
                        intent.PutExtra(Intent.ExtraText, AppConstants.AppDisplayName);
                        intent.SetAction(Intent.ActionSend);
                        intent.SetData(Android.Net.Uri.Parse(_textmsg));
                    }
                    // NewTask is required when starting an activity from a non-activity context.
                    intent.AddFlags(ActivityFlags.NewTask);
                    Android.App.Application.Context.StartActivity(intent);
                }
                else
                {
                    // if application not installed then this code navigates to the play store page of the given package
                    // user can also pass the any other non installed application's id
                    // it is better to user package name so that user will go to playstore
                    // and from there he may like to install that app or not
                    intent = new Intent(Intent.ActionView);
                    intent.AddFlags(ActivityFlags.NewTask);
                    // With no launch intent the package is treated as not installed and its store
                    // page opens; with no store app the start throws and false is returned.
                    intent.SetData(Android.Net.Uri.Parse("market://details?id=" + stringUri));
                    Android.App.Application.Context.StartActivity(intent);
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void LaunchFileManager()
        {
            Intent intent = new Intent(Intent.ActionView);
            intent.SetDataAndType(Android.Net.Uri.FromFile(Android.OS.Environment.DataDirectory.ParentFile), "application/pdf");
            intent.AddFlags(ActivityFlags.NewTask);
            intent.SetDataAndType(intent.Data, "*/*");
            String[] mimetypes = { "application/pdf" };
            intent.PutExtra(Intent.ExtraMimeTypes, mimetypes);
            Android.App.Application.Context.StartActivity(intent);
        }

        /// <summary>
        /// Failures to open the store page are swallowed and the caller gets no result.
        /// </summary>
        public void LaunchPlayStore(string stringUri)
        {
            try
            {
                Intent intent = new Intent(Intent.ActionView);
                intent.AddFlags(ActivityFlags.NewTask);
                intent.SetData(Android.Net.Uri.Parse("market://details?id=" + stringUri));
                Android.App.Application.Context.StartActivity(intent);
            }
            catch (Exception)
            {
                return;
            }
        }
    }

}

/*
 * Registers this device with an Azure Notification Hub using a template registration. The class
 * implements IAzureMessaging, and the assembly attribute makes it available through Xamarin.Forms
 * DependencyService. The caller supplies the FCM token and the tags that decide which pushes reach
 * the device.
 */
using ValmeRia.Services;
using System;
using WindowsAzure.Messaging;
using Android.App;
using Android.Content;
using Android.Graphics;
using AndroidX.Core.App;
using Firebase.Messaging;
using Android.Util;
using Android.Widget;

[assembly: Xamarin.Forms.Dependency(typeof(ValmeRia.Droid.AzureHelper))]
namespace ValmeRia.Droid
{
    public class AzureHelper : IAzureMessaging
    {
        public void SendRegistrationToServer(string token, string[] subscriptionTags)
        {

            try
            {

                NotificationHub hub = new NotificationHub(AppConstants.NotificationHubName, AppConstants.ListenConnectionString, Application.Context);

                // The token itself becomes the template registration id, unlike FirebaseService,
                // which uses the PNS handle returned by a native Register call.
                string templateId = token;
                // register for templates 
                TemplateRegistration tempReg = hub.RegisterTemplate(templateId, "defaultTemplate", AppConstants.FCMTemplateBody, subscriptionTags);


                Toast.MakeText(Application.Context, "Registration Success", ToastLength.Short).Show();
            }
            catch (Exception ex)
            {
                // A failure is only logged, and the success toast is skipped; the caller gets no
                // return value or exception.
                Log.Error(AppConstants.DebugTag, "Error registering device: " + ex.Message);
            }
        }


    }
}

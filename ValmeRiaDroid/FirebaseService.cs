/*
 * Handles FCM messages and token refreshes for the app. A message with a notification payload
 * returns immediately. For a data-only message, the fields are read with defaults, a local
 * notification that opens MainActivity is posted, and the same fields are passed to
 * App.AddMessage. Each new FCM token is registered with the Azure Notification Hub under the fixed
 * subscription tags, first natively and then as a template.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using AndroidX.Core.App;
using Android.Util;
using Firebase.Messaging;
using WindowsAzure.Messaging;

namespace ValmeRia.Droid
{
    [IntentFilter(new string[] { "com.google.firebase.MESSAGING_EVENT" })]
    [Service]
    public class FirebaseService : FirebaseMessagingService
    {
        private int notifId;


        // The locals start with defaults, so optional keys that are absent keep these values.
        public override void OnMessageReceived(RemoteMessage message)
        {
            base.OnMessageReceived(message);

            string body = string.Empty;
            string headlineId = string.Empty;
            string lfdocid = string.Empty;
            string url = "";
            string imageUrl = "";
            bool shareVisible = false;
            bool favVisible = false;
            bool fullTextVisible = false;
            string backColor = "#FFFFFF";
            string title = "JalvaNo Headlines";

            // No local notification is posted and nothing reaches App for these messages.
            if (message.GetNotification() != null)
            {
                //These is how most messages will be received
                body = message.GetNotification().Title;
                return;
            }
            else
            {
                // These seven keys are required, and a missing one throws from the indexer.
                // Convert.ToBoolean accepts "true" or "False" in any case, maps null to false, and
                // throws FormatException for text such as "1".
                body = message.Data["message"];
                headlineId = message.Data["id"];
                lfdocid = message.Data["lfdocid"];
                shareVisible = Convert.ToBoolean(message.Data["showshare"]);
                favVisible = Convert.ToBoolean(message.Data["showfav"]);
                fullTextVisible = Convert.ToBoolean(message.Data["showfulltext"]);
                backColor = message.Data["backcolor"];

                // The optional keys are checked with ContainsKey, so their absence leaves the
                // defaults in place.
                if (message.Data.ContainsKey("imageurl"))
                {
                    imageUrl = message.Data["imageurl"];
                    m_ImageUrl = imageUrl;
                }

                if (message.Data.ContainsKey("linkurl"))
                {
                    url = message.Data["linkurl"];
                }

                if (message.Data.ContainsKey("title"))
                {
                    string tle = message.Data["title"];
                    if (!String.IsNullOrEmpty(tle))
                    {
                        title = tle;
                    }
                }
            }

            Log.Debug("OnMessageReceived", message.Data["message"]);

            // The notification is posted before App is updated, so a failure in AddMessage cannot
            // prevent it.
            SendLocalNotification(body, title);

            try
            {
                SendMessageToMainPage(body, headlineId, lfdocid, backColor, shareVisible, favVisible, fullTextVisible, url, imageUrl);
            }
            catch (Exception)
            {
                // Any exception from App.AddMessage is swallowed, and the method ends quietly.
                return;
            }
        }

        string m_ImageUrl = "";

        // FCM calls this when it issues or rotates the token, so the hub registration follows each
        // new token.
        public override void OnNewToken(string token)
        {
            SendRegistrationToServer(token);
        }

        // Tapping the notification opens MainActivity with the body in the "message" extra;
        // ClearTop reuses an existing instance, which then receives the intent through
        // OnNewIntent.
        void SendLocalNotification(string body, string notificationTitle)
        {
            Intent intent = new Intent(this, typeof(MainActivity));
            intent.AddFlags(ActivityFlags.ClearTop);
            intent.PutExtra("message", body);
            // Request code 0 with OneShot: the pending intent can fire once. UpdateCurrent gives it
            // this message's extras in place of an earlier one's.
            PendingIntent pendingIntent = PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.OneShot | PendingIntentFlags.UpdateCurrent);

            NotificationCompat.BigTextStyle bigTextStyle = new NotificationCompat.BigTextStyle();
            bigTextStyle.BigText(body);

            NotificationCompat.Builder notificationBuilder = new NotificationCompat.Builder(this, AppConstants.NotificationChannelName)
                                        .SetSmallIcon(Resource.Drawable.notify)
                                        .SetLargeIcon(BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.notificationicon))
                                        .SetAutoCancel(true)
                                        .SetShowWhen(true)
                                        .SetContentTitle(notificationTitle)
                                        .SetStyle(bigTextStyle)
                                        .SetContentIntent(pendingIntent);

            if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.O)
            {
                notificationBuilder.SetChannelId(AppConstants.NotificationChannelName);
            }

            // Post the notification
            NotificationManager notificationManager = NotificationManager.FromContext(this);
            var epoch = new DateTime(2020, 1, 1);
            // Same id scheme as FirebaseIntentService: ticks since the epoch, truncated to 32
            // bits, so ids repeat about every 429.5 seconds.
            notifId = (int)(DateTime.Now.Ticks - epoch.Ticks);
            notificationManager.Notify(notifId, notificationBuilder.Build());
        }

        void SendMessageToMainPage(string body, string headlineId, string lfdocid, string backColor, bool shareVisible, bool favVisible, bool fullTextVisible, string docUrl, string imageUrl)
        {
            App.AddMessage(body, headlineId, lfdocid, backColor, shareVisible, favVisible, fullTextVisible, docUrl, imageUrl);
        }

        void SendRegistrationToServer(string token)
        {
            try
            {
                NotificationHub hub = new NotificationHub(AppConstants.NotificationHubName, AppConstants.ListenConnectionString, this);
                // register device with Azure Notification Hub using the token from FCM
                Registration registration = hub.Register(token, AppConstants.SubscriptionTags);
                // The template registration is keyed by the PNS handle that the native
                // registration returned.
                string templateId = registration.PNSHandle;
                // register for templates 
                TemplateRegistration tempReg = hub.RegisterTemplate(templateId, "defaultTemplate", AppConstants.FCMTemplateBody, AppConstants.SubscriptionTags);
            }
            catch (Exception ex)
            {
                // Registration errors are logged and dropped, so a failed token stays unregistered
                // until FCM calls OnNewToken again.
                Log.Error(AppConstants.DebugTag, "Error registering device: " + ex.Message);
            }
        }
    }
}

/*
 * Receives FCM messages and hands them to a background IntentService that posts local
 * notifications. FirebaseBootService copies the body, id, lfdocid and a marked title into a Bundle
 * on an intent with the messaging action, then calls FirebaseIntentService.RunIntentInService.
 * That static method acquires a shared partial wake lock, which is created once under LOCK, and
 * starts the service. OnHandleIntent dispatches on the intent's action and releases the wake lock
 * in its finally block, so every acquire is paired with a release. HandleMessage chooses the body
 * and title from the extras, and SendLocalNotification posts the result.
 */
using System;
using System.Text;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using AndroidX.Core.App;
using Android.Util;
using Firebase.Messaging;
using WindowsAzure.Messaging;

using Android.Runtime;

namespace ValmeRia.Droid
{
    /// <summary>
    /// The receiver attribute declares this type for boot-completed and FCM messaging broadcasts,
    /// while the message handling itself comes from the FirebaseMessagingService override below.
    /// </summary>
    [IntentFilter(new string[] { "android.intent.action.BOOT_COMPLETED" })]
    [IntentFilter(new string[] { "com.google.firebase.MESSAGING_EVENT" })]
    [BroadcastReceiver(Enabled = true, Exported = false)]
    public class FirebaseBootService : FirebaseMessagingService
    {
        // A notification payload supplies only the body. A data payload supplies four keys, and a
        // non-empty title gets a trailing " *": "Update" becomes "Update *", while an empty title
        // leaves notificationTitle as "".
        public override void OnMessageReceived(RemoteMessage message)
        {
            base.OnMessageReceived(message);

            string body = string.Empty;
            string headlineId = string.Empty;
            string lfdocid = string.Empty;
            string title = "";
            string notificationTitle = "";

            if (message.GetNotification() != null)
            {
                //These is how most messages will be received
                body = message.GetNotification().Body;
            }
            else
            {
                // The indexer throws if a key is absent, so a data-only message must carry
                // message, id, lfdocid and title.
                body = message.Data["message"];
                headlineId = message.Data["id"];
                lfdocid = message.Data["lfdocid"];
                title = message.Data["title"];

                if (!String.IsNullOrEmpty(title))
                {
                    notificationTitle = title + " *";
                }
            }

            // This action must equal the string that OnHandleIntent compares against, or the
            // message is ignored there, though the wake lock is still released.
            Intent intent = new Intent("com.google.firebase.MESSAGING_EVENT");
            Bundle b = new Bundle();
            b.PutString("message", body);
            b.PutString("id", headlineId);
            b.PutString("lfdocid", lfdocid);
            // HandleMessage uses this value only when it is non-empty; otherwise it falls back to
            // its own default title.
            b.PutString("title", notificationTitle);
            intent.PutExtras(b);

            // From here on the intent service owns the message; the wake lock taken inside is
            // released in OnHandleIntent.
            FirebaseIntentService.RunIntentInService(message, this, intent);
        }
    }


    /// <summary>
    /// IntentService runs OnHandleIntent on a worker thread, one intent at a time, so the messages
    /// queued by RunIntentInService are handled in order.
    /// </summary>
    [Service]
    public class FirebaseIntentService : IntentService
    {
        /// <summary>
        /// Static so that the static entry point and every service instance synchronize on the same
        /// object around the shared wake lock.
        /// </summary>
        private static object LOCK = new object();

        /// <summary>
        /// Holds the id of the latest notification posted by this instance; it is derived from the
        /// clock in SendLocalNotification.
        /// </summary>
        private int notifId;

        private static global::Android.OS.PowerManager.WakeLock sWakeLock;

        public static void RunIntentInService(RemoteMessage message, Context context, Intent intent)
        {
            // This captures any WakeLock that is needed to process the
            // intent.  It is important because we don't know the relationship
            // between the time when the Receiver method returns
            // and when the messaging service gets the actual intent.
            lock (LOCK)
            {
                // Created once and reused; every Acquire below must be matched by the Release in
                // OnHandleIntent, or by the one below when the service can't be started.
                if (sWakeLock == null)
                {
                    var pm = PowerManager.FromContext(context);
                    // A partial wake lock keeps the CPU running while the screen may turn off.
                    sWakeLock = pm.NewWakeLock(WakeLockFlags.Partial, "My WakeLock Tag");
                }
            }

            // Acquired before StartService so the device stays awake until the service handles the
            // intent; released here if the service can't be started.
            sWakeLock.Acquire();

            // Send the original intent.
            intent.SetClass(context, typeof(FirebaseIntentService));
            try
            {
                context.StartService(intent);
            }
            catch (Exception)
            {
                lock (LOCK)
                    sWakeLock.Release();
                // Rethrown after the release, so the caller still sees the failure and the lock
                // count stays balanced.
                throw;
            }
        }

        protected override void OnHandleIntent(Intent intent)
        {
            try
            {
                Context context = ApplicationContext;
                var action = intent.Action;

                // Actions other than these two fall through and do nothing, but the finally block
                // still releases the lock.
                if (action.Equals("com.google.android.c2dm.intent.REGISTRATION"))
                {
                    HandleRegistration(intent);
                }
                else if (action.Equals("com.google.firebase.MESSAGING_EVENT"))
                {
                    HandleMessage(intent);
                }

            }
            finally
            {
                lock (LOCK)
                {
                    // Now that we are done the lock is released.
                    //
                    // This will sleep in accordance with the normal
                    // system policy for when to sleep.
                    if (sWakeLock != null)
                        sWakeLock.Release();
                }
            }
        }

        void HandleRegistration(Intent intent)
        {
        }

        /// <summary>
        /// Builds an expanded-text notification with no content intent, so tapping it opens
        /// nothing, and posts it under a clock-based id.
        /// </summary>
        private void SendLocalNotification(string body, string notificationTitle)
        {
            NotificationCompat.BigTextStyle bigTextStyle = new NotificationCompat.BigTextStyle();
            bigTextStyle.BigText(body);

            NotificationCompat.Builder notificationBuilder = new NotificationCompat.Builder(this, AppConstants.NotificationChannelName)
                                        .SetSmallIcon(Resource.Drawable.notify)
                                        .SetLargeIcon(BitmapFactory.DecodeResource(this.Resources, Resource.Drawable.notificationicon))
                                        .SetAutoCancel(true)
                                        .SetShowWhen(true)
                                        .SetContentTitle(notificationTitle)
                                        .SetStyle(bigTextStyle);

            // Notification channels exist only from Android 8.0 (API 26, O).
            if (global::Android.OS.Build.VERSION.SdkInt >= global::Android.OS.BuildVersionCodes.O)
            {
                notificationBuilder.SetChannelId(AppConstants.NotificationChannelName);
            }

            // Post the notification
            NotificationManager notificationManager = NotificationManager.FromContext(this);
            var epoch = new DateTime(2020, 1, 1);
            // The id is the count of 100 ns ticks since the epoch above, cast to int. In the
            // default unchecked context only the low 32 bits are kept, so the id can be negative
            // and repeats every 2^32 ticks, about 429.5 seconds. A repeated id replaces the
            // earlier notification.
            notifId = (int)(DateTime.Now.Ticks - epoch.Ticks);
            notificationManager.Notify(notifId, notificationBuilder.Build());
        }

        string m_ImageUrl = "";
        void HandleMessage(Intent intent)
        {
            string body = string.Empty;
            string headlineId = string.Empty;
            string lfdocid = string.Empty;
            string url = "";
            string imageUrl = "";
            // This title is used unless a non-empty "title" extra arrives.
            string title = "JalvaNo Headlines";

            var extras = intent.Extras;
            // Bundle.GetString returns null for a missing key, so a missing or empty "message"
            // falls back to the "default" extra, which may itself be null.
            if (!String.IsNullOrEmpty(extras.GetString("message")))
            {
                body = extras.GetString("message");
            }
            else
            {
                body = extras.GetString("default");
            }

            if (extras.ContainsKey("imageurl"))
            {
                imageUrl = extras.GetString("imageurl");
                m_ImageUrl = imageUrl;
            }

            if (extras.ContainsKey("linkurl"))
            {
                url = extras.GetString("linkurl");
            }

            if (extras.ContainsKey("title"))
            {
                string tle = extras.GetString("title");
                if (!String.IsNullOrEmpty(tle))
                {
                    title = tle;
                }
            }

            // Only the body and title reach the notification.
            SendLocalNotification(body, title);
        }
    }
}

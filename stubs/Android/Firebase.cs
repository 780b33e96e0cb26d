// Stand-in for Firebase Cloud Messaging: the app's token (made on its first launch in the phone's
// home folder) and delivery of data messages to the app's messaging service.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;

namespace Firebase.Messaging
{
    public class FirebaseMessagingService : Service
    {
        internal const string MessagingEvent = "com.google.firebase.MESSAGING_EVENT";

        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }

        public virtual void OnNewToken(string token)
        {
        }

        // A messaging event's extras become the message; any other start does nothing.
        internal override void Start(Intent intent)
        {
            if (intent.Action == MessagingEvent && intent.Extras != null)
                OnMessageReceived(new RemoteMessage(intent.Extras));
        }
    }

    public class RemoteMessage
    {
        readonly Notification notification;

        internal RemoteMessage(Bundle extras)
        {
            Data = extras.Values.Where(e => !e.Key.StartsWith("gcm.")).ToDictionary(e => e.Key, e => e.Value as string);
            if (extras.ContainsKey("gcm.notification.body"))
                notification = new Notification { Title = extras.GetString("gcm.notification.title"), Body = extras.GetString("gcm.notification.body") };
        }

        public IDictionary<string, string> Data { get; }

        public Notification GetNotification() => notification;

        public class Notification
        {
            public string Title { get; internal set; }
            public string Body { get; internal set; }
        }
    }

    static class Fcm
    {
        static string token;
        static Type service;

        static string TokenFile => Path.Combine(Phone.Home, "app", "firebase-token");

        // The app's [Service] that filters messaging events; a token is made on its first launch.
        internal static void Start(Assembly app)
        {
            service = Phone.Types(app).FirstOrDefault(t => t.GetCustomAttribute<ServiceAttribute>() != null
                && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => f.Actions.Contains(FirebaseMessagingService.MessagingEvent)));
            if (File.Exists(TokenFile))
            {
                token = File.ReadAllText(TokenFile);
                return;
            }
            token = "fcm-" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.GetDirectoryName(TokenFile));
            File.WriteAllText(TokenFile, token);
            if (service != null)
                Looper.Background(() => ((FirebaseMessagingService)Activator.CreateInstance(service)).OnNewToken(token));
        }

        // A message for this phone's token goes to the app's messaging service.
        internal static void Deliver(string to, Dictionary<string, string> data)
        {
            if (to != token || service == null)
                return;
            var intent = new Intent(FirebaseMessagingService.MessagingEvent).SetClass(Application.Context, service);
            foreach (var field in data)
                intent.PutExtra(field.Key, field.Value);
            Application.Context.StartService(intent);
        }
    }
}

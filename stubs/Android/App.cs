// Stand-in for Mono.Android's Android.App: activities, services, notifications and the
// attributes of the manifest, as the app calls them.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Bluetooth = "android.permission.BLUETOOTH";
        }
    }
}

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public bool MainLauncher { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Enabled { get; set; }
        public bool Exported { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions) => Actions = actions;

        public string[] Actions { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class UsesPermissionAttribute : Attribute
    {
        /// <summary>
        /// This stub ignores the permission name, whereas Mono.Android's attribute keeps it as Name
        /// so it is written into the manifest.
        /// </summary>
        public UsesPermissionAttribute(string name)
        {
        }
    }

    public class Application : Context
    {
        public static Context Context { get; } = new Application();
    }

    public class Activity : Context
    {
        public Intent Intent { get; set; }

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
        }

        internal void Create(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        internal void NewIntent(Intent intent) => OnNewIntent(intent);
    }

    public class Service : Context
    {
        // Started by Context.StartService, on a worker thread.
        internal virtual void Start(Intent intent)
        {
        }
    }

    /// <summary>Handles its intents one at a time on a worker thread.</summary>
    public abstract class IntentService : Service
    {
        protected abstract void OnHandleIntent(Intent intent);

        internal override void Start(Intent intent)
        {
            lock (GetType())
                OnHandleIntent(intent);
        }
    }

    public class Notification
    {
        public string ChannelId { get; internal set; }
        /// <summary>
        /// Title and Text are properties only in this stub. Android's Notification holds the title
        /// and text in its extras bundle.
        /// </summary>
        public string Title { get; internal set; }
        public string Text { get; internal set; }
        public PendingIntent ContentIntent { get; internal set; }
    }

    public enum NotificationImportance
    {
        Default = 3
    }

    public class NotificationChannel
    {
        /// <summary>
        /// Only the id is kept. The name and importance are dropped, unlike Android, where the
        /// channel keeps both and the importance decides how its notifications interrupt.
        /// </summary>
        public NotificationChannel(string id, string name, NotificationImportance importance) => Id = id;

        public string Id { get; }
        public string Description { get; set; }
    }

    public class NotificationManager
    {
        static readonly NotificationManager instance = new();
        static readonly HashSet<string> channels = new();

        public static NotificationManager FromContext(Context context) => instance;

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (channels)
                channels.Add(channel.Id);
            Phone.Print("channel: " + channel.Id + " created");
        }

        // From Android 8 a notification whose channel does not exist is not shown.
        public void Notify(int id, Notification notification)
        {
            bool known;
            lock (channels)
                known = notification.ChannelId != null && channels.Contains(notification.ChannelId);
            if (!known)
            {
                Phone.Print("notification dropped: no channel " + notification.ChannelId);
                return;
            }
            Phone.Notify(notification);
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 1073741824,
        UpdateCurrent = 134217728
    }

    public class PendingIntent
    {
        // As on Android, the system holds one pending intent per request code and intent (extras
        // aside) until a one-shot one is sent; asking again hands it back, with the new extras
        // only under UpdateCurrent.
        static readonly List<PendingIntent> held = new();
        Context context;
        Intent intent;
        PendingIntentFlags flags;
        int requestCode, generation;
        bool sent;

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            lock (held)
            {
                held.RemoveAll(p => p.generation != Looper.Generation);
                var found = held.FirstOrDefault(p => p.requestCode == requestCode && p.intent.FilterEquals(intent));
                if (found == null)
                    held.Add(found = new() { context = context, intent = intent, flags = flags, requestCode = requestCode, generation = Looper.Generation });
                else if (flags.HasFlag(PendingIntentFlags.UpdateCurrent))
                    found.intent = intent;
                return found;
            }
        }

        // A one-shot pending intent fires once.
        internal void Send()
        {
            if (sent && flags.HasFlag(PendingIntentFlags.OneShot))
                return;
            sent = true;
            if (flags.HasFlag(PendingIntentFlags.OneShot))
                lock (held)
                    held.Remove(this);
            context.StartActivity(intent);
        }
    }
}

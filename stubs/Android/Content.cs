// Stand-in for Mono.Android's Android.Content: contexts, intents, the package manager and
// resources, as the app calls them. Contexts hand activities and services to the phone.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;

namespace Android.Content
{
    public abstract class Context
    {
        public const string NotificationService = "notification";

        public Context ApplicationContext => Application.Context;
        public PackageManager PackageManager { get; } = new();
        public Resources Resources { get; } = new();

        /// <summary>
        /// Only "notification" gives a service here, and every other name gives null. Android also
        /// serves many other system services by name.
        /// </summary>
        public object GetSystemService(string name) => name == NotificationService ? NotificationManager.FromContext(this) : null;

        public void StartActivity(Intent intent) => Phone.StartActivity(intent);

        // The service class named by the intent is made and started on a worker thread.
        public void StartService(Intent intent)
        {
            var service = (Service)Activator.CreateInstance(intent.Component);
            Phone.Print("service: " + intent.Component.Name + " started");
            Looper.Background(() => service.Start(intent));
        }
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTop = 67108864,
        NewTask = 268435456
    }

    public class Intent
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ExtraMimeTypes = "android.intent.extra.MIME_TYPES";
        public const string ExtraText = "android.intent.extra.TEXT";

        readonly Dictionary<string, object> extras = new();

        public Intent(string action) => Action = action;

        public Intent(Context context, Type type) => Component = type;

        public string Action { get; private set; }
        public Android.Net.Uri Data { get; private set; }
        public string Type { get; private set; }
        public Type Component { get; private set; }

        public Bundle Extras => extras.Count == 0 ? null : new Bundle(extras);

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetClass(Context context, Type type)
        {
            Component = type;
            return this;
        }

        /// <summary>
        /// The flags are ignored and the intent is returned unchanged. Android stores them as
        /// launch flags, so NewTask or ClearTop would change how the activity starts.
        /// </summary>
        public Intent AddFlags(ActivityFlags flags) => this;

        // As on Android, setting the data clears the type and setting the type clears the data.
        public Intent SetData(Android.Net.Uri data)
        {
            Data = data;
            Type = null;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            Data = null;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtra(string name, string[] value)
        {
            extras[name] = value;
            return this;
        }

        public Intent PutExtras(Bundle bundle)
        {
            foreach (var pair in bundle.Values)
                extras[pair.Key] = pair.Value;
            return this;
        }

        public string GetStringExtra(string name) => extras.GetValueOrDefault(name) as string;

        // The same intent as far as resolving goes: extras aside.
        internal bool FilterEquals(Intent other) =>
            Action == other.Action && Data?.ToString() == other.Data?.ToString() && Type == other.Type && Component == other.Component;

        public override string ToString() =>
            Action + (Data == null ? "" : " data=" + Data) + (Type == null ? "" : " type=" + Type)
            + string.Concat(extras.Select(e => " " + e.Key + "=" + (e.Value is string[] a ? string.Join(",", a) : e.Value)));
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges
    {
        Orientation = 128,
        ScreenSize = 1024
    }

    /// <summary>
    /// This enum is empty in the stub, whereas Android defines Granted as 0 and Denied as -1 for
    /// grant results.
    /// </summary>
    public enum Permission
    {
    }

    /// <summary>No other app is installed: only the app's own package has a launch intent.</summary>
    public class PackageManager
    {
        public Intent GetLaunchIntentForPackage(string packageName) => Phone.LaunchIntent(packageName);
    }
}

namespace Android.Content.Res
{
    public class Resources
    {
    }
}

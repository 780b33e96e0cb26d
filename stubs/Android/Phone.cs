// Stand-in for the phone itself: what tests and the device program (stubs/Device) see and do.
// Everything the phone shows or is asked to open is printed as one line and recorded here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Android.Content;
using Android.OS;
using XF = Xamarin.Forms;

namespace Android.App
{
    public static class Phone
    {
        public const string Package = "com.lawheadlines.app";

        static readonly List<string> lines = new(), toasts = new();
        static readonly List<Intent> intents = new();
        static readonly List<Notification> notifications = new();
        static readonly object gate = new();
        static Type launcher;
        static Activity activity;
        static string launchedHome;

        /// <summary>The phone's home folder: app data, properties, downloads. Set before Launch.</summary>
        public static string Home { get; set; } = Path.Combine(Path.GetTempPath(), "valmeria-phone");

        public static IReadOnlyList<string> Lines { get { lock (gate) return lines.ToArray(); } }
        public static IReadOnlyList<string> Toasts { get { lock (gate) return toasts.ToArray(); } }
        public static IReadOnlyList<Intent> Intents { get { lock (gate) return intents.ToArray(); } }
        public static IReadOnlyList<Notification> Notifications { get { lock (gate) return notifications.ToArray(); } }

        /// <summary>Wake locks held now, and acquired in all.</summary>
        public static int WakeLocksHeld => PowerManager.WakeLock.Held;
        public static int WakeLocksAcquired => PowerManager.WakeLock.Acquired;

        /// <summary>The page on screen: top of the modal stack or of the navigation stack.</summary>
        public static XF.Page Page => Run(() => XF.Platform.Android.Screen.Current);

        /// <summary>The alert on screen, or null.</summary>
        public static Alert Alert => XF.Platform.Android.Screen.Alert;

        /// <summary>
        /// Starts the app as the launcher does: the activity of app marked MainLauncher is created
        /// and its OnCreate runs on the main thread; on the first launch in Home, Firebase then hands
        /// the app its token. A running app is sent to sleep (saving its properties) and replaced;
        /// the records start empty.
        /// </summary>
        public static void Launch(Assembly app)
        {
            Looper.Start();
            if (activity != null)
            {
                // The running app saves its properties in its own home, not in the one set for the next.
                var home = Home;
                Home = launchedHome ?? home;
                Run(() => XF.Application.Current?.SendSleep());
                Home = home;
            }
            launchedHome = Home;
            Looper.Generation++;
            XF.Platform.Android.Screen.Reset();
            lock (gate)
            {
                lines.Clear();
                toasts.Clear();
                intents.Clear();
                notifications.Clear();
            }
            Xamarin.Essentials.Platform.StartActivity = (action, data, type, extras) =>
            {
                var intent = new Intent(action);
                if (data != null)
                    intent.SetData(Net.Uri.Parse(data));
                if (type != null)
                    intent.SetType(type);
                foreach (var extra in extras ?? new Dictionary<string, string>())
                    intent.PutExtra(extra.Key, extra.Value);
                Application.Context.StartActivity(intent.AddFlags(ActivityFlags.NewTask));
            };
            launcher = Types(app).FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true)
                ?? throw new InvalidOperationException("no MainLauncher activity in " + app);
            activity = (Activity)Activator.CreateInstance(launcher);
            activity.Intent = new Intent(Intent.ActionMain);
            Print("app: " + launcher.Name + " launched");
            Run(() =>
            {
                activity.Create(null);
                XF.Application.Current?.SendStart();
            });
            Firebase.Messaging.Fcm.Start(launcher.Assembly);
        }

        public static void Run(Action action) => Looper.Run(() => { action(); return 0; });

        public static T Run<T>(Func<T> func) => Looper.Run(func);

        /// <summary>Waits until the main queue and the phone's background work are quiet for a
        /// moment; false if that did not happen within 10 seconds.</summary>
        public static bool WaitIdle() => WaitUntil(() => true);

        /// <summary>Waits until the app is idle and condition (checked on the main thread) holds.</summary>
        public static bool WaitUntil(Func<bool> condition, double maxSeconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(maxSeconds);
            while (DateTime.UtcNow < end)
            {
                if (Looper.Idle(TimeSpan.FromMilliseconds(300)) && Run(condition))
                    return true;
                System.Threading.Thread.Sleep(50);
            }
            return false;
        }

        /// <summary>Answers the open alert with one of its buttons.</summary>
        public static void Answer(string button) => XF.Platform.Android.Screen.Answer(button);

        /// <summary>The back key: cancels the open alert, else goes back; false if nothing handled
        /// it (the app would close).</summary>
        public static bool Back()
        {
            if (Alert is Alert alert)
            {
                Answer(alert.Buttons.Last());
                return true;
            }
            return Run(XF.Platform.Android.Screen.Back);
        }

        /// <summary>The body HTML a web view has loaded, or null.</summary>
        public static string WebPage(XF.WebView view) => XF.Platform.Android.Screen.Body(view);

        /// <summary>
        /// Sends through the notification hub to tag: each matching template gets its $(keyParam)
        /// placeholders filled from fields[key] (missing ones empty) and its "data" object goes to
        /// Firebase for that registration's token.
        /// </summary>
        public static void Push(IDictionary<string, string> fields, string tag = "generalLaw")
        {
            Print("push to " + tag + ": " + string.Join(", ", fields.Select(f => f.Key + "=" + f.Value)));
            foreach (var registration in WindowsAzure.Messaging.NotificationHub.Templates(tag))
            {
                var json = Regex.Replace(registration.Body, @"\$\((\w+)Param\)", m =>
                    fields.TryGetValue(m.Groups[1].Value, out var value) ? System.Text.Json.JsonEncodedText.Encode(value).ToString() : "");
                var data = System.Text.Json.JsonDocument.Parse(json).RootElement.GetProperty("data").EnumerateObject()
                    .ToDictionary(p => p.Name, p => p.Value.ToString());
                Firebase.Messaging.Fcm.Deliver(registration.PNSHandle, data);
            }
        }

        /// <summary>Taps the notification at index (0 = the first posted since launch).</summary>
        public static void TapNotification(int index)
        {
            var notification = Notifications[index];
            Print("tap notification: " + notification.Title);
            notification.ContentIntent?.Send();
        }

        // One line each: line breaks inside are shown as \n.
        internal static void Print(string line)
        {
            line = line.Replace("\r", "").Replace("\n", "\\n");
            lock (gate)
                lines.Add(line);
            Console.WriteLine(line);
        }

        internal static void Toast(string text)
        {
            lock (gate)
                toasts.Add(text);
            Print("toast: " + text);
        }

        internal static void Notify(Notification notification)
        {
            lock (gate)
                notifications.Add(notification);
            Print("notification: " + notification.Title + " | " + notification.Text);
        }

        // An activity of the app is created or, if running, handed the intent; others are opened.
        internal static void StartActivity(Intent intent)
        {
            if (intent.Component != null && typeof(Activity).IsAssignableFrom(intent.Component))
            {
                if (activity?.GetType() == intent.Component)
                {
                    Print("app: " + intent.Component.Name + " brought forward" + (intent.Extras == null ? "" : " with " + intent.ToString().Trim()));
                    Looper.Post(() => activity.NewIntent(intent));
                }
                else
                {
                    activity = (Activity)Activator.CreateInstance(intent.Component);
                    activity.Intent = intent;
                    Print("app: " + intent.Component.Name + " started");
                    Looper.Post(() => activity.Create(null));
                }
                return;
            }
            lock (gate)
                intents.Add(intent);
            Print("intent: " + intent);
        }

        internal static Intent LaunchIntent(string package) =>
            package == Package ? new Intent(Intent.ActionMain).SetClass(null, launcher) : null;

        internal static IEnumerable<Type> Types(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }

    /// <summary>An alert on screen (DisplayAlert).</summary>
    public class Alert
    {
        internal Action<string> Answer;

        public string Title { get; internal set; }
        public string Message { get; internal set; }
        public IReadOnlyList<string> Buttons { get; internal set; }

        public override string ToString() =>
            "alert: " + Title + " | " + Message + " | " + string.Join(" ", Buttons.Select(b => "[" + b + "]"));
    }
}

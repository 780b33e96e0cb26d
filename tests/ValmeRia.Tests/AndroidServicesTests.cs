// The Android head's services, on the app as launched, called as the phone
// and the shared app call them.
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using ValmeRia.Droid;
using ValmeRia.Services;
using Xunit;
using XF = Xamarin.Forms;

namespace ValmeRia.Tests
{
    /// <summary>
    /// Starts services and calls the app's dependency services on a launched AppSession, then
    /// checks what Phone recorded: notifications, wake-lock counters, intents, toasts, log lines
    /// and files. The FirebaseBootService tests send messaging events as intents and expect one
    /// notification per event, with the held wake-lock count back where it started. The other tests
    /// fetch IOpenAppService, IMessage, IBaseUrl and IAzureMessaging through DependencyService
    /// inside s.Get. They compare the results with exact intent text and with paths under the
    /// session's home folder.
    /// </summary>
    public class AndroidServicesTests
    {
        // A messaging event for FirebaseBootService, started as the phone starts it.
        static void SendToBootService(AppSession s, params (string Key, string Value)[] extras) => s.Get(() =>
        {
            var intent = new Intent("com.google.firebase.MESSAGING_EVENT").SetClass(Application.Context, typeof(FirebaseBootService));
            foreach (var (key, value) in extras)
                intent.PutExtra(key, value);
            Application.Context.StartService(intent);
            return 0;
        });

        [Fact]
        public void FirebaseBootService_relays_a_message_to_FirebaseIntentService_which_notifies_under_a_wake_lock_it_releases()
        {
            var s = new AppSession();
            // Both counters are read before sending. One more acquisition with an unchanged held
            // count means the lock was taken and then released.
            int held = Phone.WakeLocksHeld, acquired = Phone.WakeLocksAcquired;
            SendToBootService(s, ("message", "Bail granted in the Delhi case"), ("id", "5045"), ("lfdocid", "1009"), ("title", "Court news"));
            Assert.True(s.WaitFor(() => Phone.Notifications.Any()));
            // Single also fails if more than one notification was posted.
            var notification = Phone.Notifications.Single();
            Assert.Equal("Court news * | Bail granted in the Delhi case | ValmeRiaNotifyChannel", notification.Title + " | " + notification.Text + " | " + notification.ChannelId);
            Assert.Contains("service: FirebaseIntentService started", Phone.Lines);
            Assert.Equal(acquired + 1, Phone.WakeLocksAcquired);
            Assert.Equal(held, Phone.WakeLocksHeld);
        }

        [Fact]
        public void FirebaseBootService_without_a_title_or_with_a_notification_payload_notifies_under_the_app_name()
        {
            var s = new AppSession();
            int held = Phone.WakeLocksHeld;
            // An empty title and a payload holding only gcm.notification keys both fall back to
            // JalvaNo Headlines. The payload's own title, "Ignored", never appears.
            SendToBootService(s, ("message", "Untitled"), ("id", "1"), ("lfdocid", "0"), ("title", ""));
            Assert.True(s.WaitFor(() => Phone.Notifications.Count == 1));
            SendToBootService(s, ("gcm.notification.title", "Ignored"), ("gcm.notification.body", "From the console"));
            Assert.True(s.WaitFor(() => Phone.Notifications.Count == 2));
            Assert.Equal(new[] { "JalvaNo Headlines | Untitled", "JalvaNo Headlines | From the console" },
                Phone.Notifications.Select(n => n.Title + " | " + n.Text));
            Assert.Equal(held, Phone.WakeLocksHeld);
        }

        [Fact]
        public void OpenAppService_launches_installed_apps_sends_others_to_the_store_and_opens_the_file_manager()
        {
            var s = new AppSession();
            var open = s.Get(() => XF.DependencyService.Get<IOpenAppService>());
            // An app that is not installed still returns true, but it sends the Play Store VIEW
            // intent. The app's own package brings MainActivity forward instead.
            Assert.True(s.Get(() => open.Launch("com.example.megadigest")));
            Assert.Equal("android.intent.action.VIEW data=market://details?id=com.example.megadigest", Phone.Intents.Last().ToString());
            Assert.True(s.Get(() => open.Launch(Phone.Package)));
            Assert.True(s.WaitFor(() => Phone.Lines.Contains("app: MainActivity brought forward")));
            s.Get(() => { open.LaunchFileManager(); open.LaunchPlayStore("com.lawheadlines.app"); return 0; });
            // The list holds exactly three intents, so launching the app's own package added none.
            Assert.Equal(new[]
            {
                "android.intent.action.VIEW data=market://details?id=com.example.megadigest",
                "android.intent.action.VIEW data=" + new System.Uri(s.Home).AbsoluteUri + " type=*/* android.intent.extra.MIME_TYPES=application/pdf",
                "android.intent.action.VIEW data=market://details?id=com.lawheadlines.app",
            }, Phone.Intents.Select(i => i.ToString()));
        }

        [Fact]
        public void Message_toasts_and_BaseUrl_folders_where_the_PDF_download_saves()
        {
            var s = new AppSession();
            s.Get(() =>
            {
                XF.DependencyService.Get<IMessage>().ShortAlert("Short one");
                XF.DependencyService.Get<IMessage>().LongAlert("Long one");
                return 0;
            });
            // Only the last two toasts are compared, with the short one before the long one.
            Assert.Equal(new[] { "Short one", "Long one" }, Phone.Toasts.TakeLast(2));
            var folders = s.Get(() => XF.DependencyService.Get<IBaseUrl>());
            // Get gives the Android asset root. The download and document folders lie under the
            // session's home folder.
            Assert.Equal("file:///android_asset/", folders.Get());
            Assert.Equal(Path.Combine(s.Home, "Download"), s.Get(folders.GetDownloadFolderPath));
            Assert.Equal(Path.Combine(s.Home, "Documents"), s.Get(folders.GetDocumentFolderPath));
            // The Judgment screen's Print, once it has credits: the document's PDF into Downloads.
            var download = s.Get(() => new MDSystemService(new JalvaNoService()).ApiDownloadPdf(1001));
            Assert.True(s.WaitFor(() => download.IsCompleted));
            // The download reports success as the string TRUE and writes 1001.pdf into Download,
            // and that file must begin with %PDF.
            Assert.Equal("TRUE", download.Result);
            Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(s.Home, "Download", "1001.pdf")));
        }

        [Fact]
        public void AzureHelper_registers_the_token_with_its_tags_so_a_push_to_a_tag_reaches_the_phone()
        {
            var s = new AppSession();
            Assert.True(s.WaitFor(() => Phone.Lines.Any(l => l.EndsWith(" template defaultTemplate tags generalLaw"))));
            // The token is the third space-separated word of the launch's registration line, the
            // one that starts with "hub: registered fcm-".
            var token = Phone.Lines.First(l => l.StartsWith("hub: registered fcm-")).Split(' ')[2];
            s.Get(() => { XF.DependencyService.Get<IAzureMessaging>().SendRegistrationToServer(token, new[] { "criminal", "rent" }); return 0; });
            // Registering the same token again logs the new tags joined by commas and toasts
            // Registration Success.
            Assert.Contains($"hub: registered {token} template defaultTemplate tags criminal,rent", Phone.Lines);
            Assert.Equal("Registration Success", Phone.Toasts.Last());
            // The push goes to the rent tag, which the token has just been registered under. The
            // notification takes its title from the title key.
            Phone.Push(new System.Collections.Generic.Dictionary<string, string>
            {
                ["message"] = "Rent rules changed", ["id"] = "7001", ["lfdocid"] = "0", ["backcolor"] = "#FFFFFF",
                ["share"] = "true", ["fav"] = "false", ["fulltext"] = "false", ["title"] = "Rent",
            }, "rent");
            Assert.True(s.WaitFor(() => Phone.Notifications.Any()));
            Assert.Equal("Rent | Rent rules changed", Phone.Notifications.Single().Title + " | " + Phone.Notifications.Single().Text);
        }
    }
}

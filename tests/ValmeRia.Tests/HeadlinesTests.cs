// The Headlines screen, driven as on the device program, and the rules and error paths it
// rests on.
using System;
using System.Linq;
using Android.App;
using Android.Content;
using DeviceProgram;
using ValmeRia.Services;
using Xunit;
using XF = Xamarin.Forms;

namespace ValmeRia.Tests
{
    public class HeadlinesTests
    {
        const string Email = "sample@legalreports.example", Password = "sample123";

        // Launches the app and waits for page 1 of the feed (loaded 3 s after start).
        static AppSession FeedSession()
        {
            // A new session starts with an empty list; "wait 3" moves past the start-up delay, and
            // the wait then requires exactly 20 rows, the size of page 1, so a test starting here
            // holds page 1 and nothing more.
            var s = new AppSession();
            s.Do("wait 3");
            Assert.True(s.WaitFor(() => Screen.Rows().Count == 20));
            return s;
        }

        /// <summary>
        /// Counts rows through the device program's static Screen.Rows rather than the session's
        /// Rows property; it is used inside WaitFor conditions, which run on the main thread.
        /// </summary>
        static bool Rows(int count) => Screen.Rows().Count == count;

        // What row n (from 1) shows, as the device program prints it.
        static string Row(AppSession s, int n) => s.Rows.ElementAtOrDefault(n - 1) ?? "";

        /// <summary>
        /// Opener is the button text that leads to Courts; the tests use "Select Court" first and
        /// "Change Court" once a court is saved. Each tap waits for the page it leads to, because
        /// Do throws CommandException when the next element is not on screen yet.
        /// </summary>
        static void ChooseCourt(AppSession s, string opener, string court)
        {
            s.Do("tap " + opener);
            Assert.True(s.WaitFor(() => s.Page is CourtsPage));
            s.Do("tap " + court);
            Assert.True(s.WaitFor(() => s.Page is Headlines));
        }

        static void LogIn(AppSession s, string email, string password)
        {
            // Waits for the login page first, since the tap that leads there navigates
            // asynchronously and typing into txtEmail earlier would fail.
            Assert.True(s.WaitFor(() => s.Page is LoginPage));
            s.LogIn(email, password);
        }

        static string SharedText(Intent intent)
        {
            // Checks that the intent is a plain-text SEND, then returns the shared text from its
            // EXTRA_TEXT extra.
            Assert.Equal("android.intent.action.SEND", intent.Action);
            Assert.Equal("text/plain", intent.Type);
            return intent.GetStringExtra("android.intent.extra.TEXT");
        }

        // A content item opens its page on the server in the Judgment screen.
        static void OpensInJudgment(AppSession s, string tap, string path, string loaded)
        {
            s.Do(tap);
            // The Judgment screen's web view line ends with the page's address, then " | loaded: "
            // and the loaded page's title; the screen is passed as the failure message, so a
            // mismatch shows what was on screen instead.
            Assert.True(s.WaitFor(() => s.Page is JudgmentPage && s.Screen.Contains("/content/" + path + " | loaded: " + loaded)), s.Screen);
            s.Do("back");
            Assert.True(s.WaitFor(() => s.Page is Headlines));
        }

        [Fact]
        public void Court_filter_reloads_Supreme_Court_the_chosen_court_or_all_and_later_pages_keep_the_filter()
        {
            var s = FeedSession();
            s.Do("tap Supreme Court");
            // The Supreme Court filter alone gives 13 rows, fewer than a full page of 20.
            Assert.True(s.WaitFor(() => Rows(13)));
            // Choosing Delhi only saves it as the user's court; the tap on the Delhi label below
            // adds it to the filter, and Delhi plus Supreme Court fills page 1 with 20 rows.
            ChooseCourt(s, "Select Court", "Delhi");
            s.Do("tap Delhi");
            Assert.True(s.WaitFor(() => Rows(20)));
            s.Do("scroll");
            Assert.True(s.WaitFor(() => Rows(21)), "page 2 of Delhi + Supreme Court has 1 row");
            // All Courts drops the filter and reloads from page 1, so the list goes back to 20
            // rows and the next scroll gives the unfiltered 40.
            s.Do("tap All Courts");
            Assert.True(s.WaitFor(() => Rows(20)));
            s.Do("scroll");
            Assert.True(s.WaitFor(() => Rows(40)));
        }

        [Fact]
        public void Court_labels_toggle_each_filter_off_and_a_court_without_headlines_shows_the_server_message()
        {
            var s = FeedSession();
            ChooseCourt(s, "Select Court", "Delhi");
            Assert.True(s.WaitFor(() => Rows(20)), "choosing a court does not filter by itself");
            s.Do("tap Delhi");
            // Delhi alone gives 8 rows; adding Supreme Court makes 20, and removing Delhi again
            // leaves Supreme Court's 13, the same count as in the test above.
            Assert.True(s.WaitFor(() => Rows(8)));
            s.Do("tap Supreme Court");
            Assert.True(s.WaitFor(() => Rows(20)));
            s.Do("tap Delhi");
            Assert.True(s.WaitFor(() => Rows(13)), "Delhi off leaves Supreme Court");
            s.Do("tap Supreme Court");
            Assert.True(s.WaitFor(() => Rows(20) && Row(s, 20).Contains("Delhi High Court refers copyright dispute")), "no filter left: the whole feed");
            ChooseCourt(s, "Change Court", "Allahabad");
            s.Do("tap Allahabad");
            // Allahabad has no headlines on the server, so the list holds a single row with the
            // server's message instead of being empty.
            Assert.True(s.WaitFor(() => Rows(1) && Row(s, 1) == "No more headlines."), s.Screen);
        }

        [Fact]
        public void Server_down_while_filtering_or_loading_a_filtered_page_says_No_Internet_and_keeps_the_list()
        {
            var s = FeedSession();
            ChooseCourt(s, "Select Court", "Delhi");
            s.Do("tap Delhi");
            Assert.True(s.WaitFor(() => Rows(8)));
            s.Do("tap Supreme Court");
            Assert.True(s.WaitFor(() => Rows(20)));
            // Each command runs with the server unreachable; WithoutServer restores the address in
            // its finally block, so the next iteration and the wait after OK reach the server
            // again.
            foreach (var command in new[] { "scroll", "tap All Courts" })
            {
                Assert.True(s.WithoutServer(command), command);
                Assert.Equal("Headlines | No Internet", Phone.Alert.Title + " | " + Phone.Alert.Message);
                s.Do("tap OK");
                // After OK the 20 rows from before are still there: a failed load leaves the list
                // as it was.
                Assert.True(s.WaitFor(() => Phone.Alert == null && Rows(20)), command);
            }
        }

        [Fact]
        public void Courts_from_Select_Court_or_the_menu_saves_the_court_shows_it_and_keeps_it_for_the_next_launch()
        {
            // Only the court label is checked here, so the test does not wait for the feed.
            var s = new AppSession();
            Assert.Contains("label lblUserCourt: [Select Court]", s.Screen);
            ChooseCourt(s, "Select Court", "Delhi");
            Assert.Contains("label lblUserCourt: [Delhi]", s.Screen);
            ChooseCourt(s, "Change Court", "Bombay");
            Assert.Contains("label lblUserCourt: [Bombay]", s.Screen);
            // The choice is kept in Application.Current.Properties under SelectedCourt, which is
            // what the relaunch below reads back.
            Assert.Equal("Bombay", s.Get(() => XF.Application.Current.Properties["SelectedCourt"]));

            // Launching again without a new AppSession keeps Phone.Home, so the app starts with
            // the properties saved in that folder.
            Phone.Launch(typeof(ValmeRia.Droid.MainActivity).Assembly); // same phone home
            Phone.WaitIdle();
            Assert.Contains("label lblUserCourt: [Bombay]", s.Screen);
            s.Do("wait 3");
            Assert.True(s.WaitFor(() => Rows(20)));
            // With a saved court the label acts as a filter: Bombay gives 7 rows, and Courts does
            // not open.
            s.Do("tap Bombay");
            Assert.True(s.WaitFor(() => Rows(7) && s.Page is Headlines), "a saved court filters, it does not open Courts");
        }

        [Fact]
        public void Share_carries_JalvaNo_Headlines_the_headline_and_for_a_document_its_doc_id()
        {
            var s = FeedSession();
            // Row 1 is a document, so the shared text is the title line, the headline and a doc id
            // line, joined by CR LF.
            s.Do("tap 1 Share");
            Assert.True(s.WaitFor(() => Phone.Intents.Count == 1));
            Assert.Equal("JalvaNo Headlines \r\nBlocking orders must give reasons to the affected user\r\nLaw Finder Doc Id # 1009", SharedText(Phone.Intents[0]));
            // Row 6 is a bare act, so its text stops after the headline, with no id line.
            s.Do("tap 6 Share");
            Assert.True(s.WaitFor(() => Phone.Intents.Count == 2));
            Assert.Equal("JalvaNo Headlines \r\nRead the Arbitration and Conciliation Act, 1996 with the latest amendments", SharedText(Phone.Intents[1]));
        }

        [Fact]
        public void Favorite_not_logged_in_opens_Login_logged_in_saves_it_on_the_server_with_a_toast()
        {
            var email = "fav-" + Guid.NewGuid().ToString("N") + "@example.org";
            var s = FeedSession();
            var service = new MDSystemService(new JalvaNoService());
            Assert.Equal("TRUE", service.ApiRegisterUser("Fav Tester", email, "9000000001", "pw12345").GetAwaiter().GetResult());

            // Not logged in, Favorite leads to Login and then to the package page, with no toast,
            // so nothing is saved yet.
            s.Do("tap 3 Favorite");
            LogIn(s, email, "pw12345");
            Assert.True(s.WaitFor(() => s.Page is PackagePage), s.Screen);
            Assert.Empty(Phone.Toasts);
            s.Do("back");
            Assert.True(s.WaitFor(() => s.Page is Headlines));
            // Now logged in, the same tap saves the favorite and raises a toast.
            s.Do("tap 3 Favorite");
            Assert.True(s.WaitFor(() => Phone.Toasts.Contains("Marked as favorite")));
            // The app's token from Properties["AuthToken"] is used to read the account's favorites
            // straight from the server.
            var token = s.Get(() => (string)XF.Application.Current.Properties["AuthToken"]);
            var favorites = service.ApiFetchFavoritesPage(1, token, "MAINAPP").GetAwaiter().GetResult();
            Assert.StartsWith("5043-END_FIELD-1001-END_FIELD-Bail cannot be refused", favorites);
            // Records end with -END_OF_RECORD- and CR LF; exactly one record after two taps shows
            // that the first tap saved nothing.
            Assert.Single(favorites.Split("-END_OF_RECORD-\r\n", StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void Full_text_of_a_document_takes_the_licence_path_and_content_items_open_in_the_Judgment_screen()
        {
            var s = FeedSession();
            // Row 1 is a document: Full Text needs a login first and then goes on to the package
            // page.
            s.Do("tap 1 Full Text");
            LogIn(s, Email, Password);
            Assert.True(s.WaitFor(() => s.Page is PackagePage), s.Screen);
            s.Do("back");
            Assert.True(s.WaitFor(() => s.Page is Headlines));
            s.Do("tap 3 Full Text");
            Assert.True(s.WaitFor(() => s.Page is PackagePage), "a valid token meets the licence check, which refuses");
            s.Do("back");
            Assert.True(s.WaitFor(() => s.Page is Headlines));

            // Content rows open their own page on the server instead: rows 6 and 14 are on page 1,
            // and row 22 appears once page 2 is loaded.
            OpensInJudgment(s, "tap 6 Read Bare Act", "bareacts/1", "Arbitration and Conciliation Act");
            OpensInJudgment(s, "tap 14 Read Article", "articles/1", "How courts weigh a dying declaration");
            s.Do("scroll");
            Assert.True(s.WaitFor(() => Rows(40)));
            OpensInJudgment(s, "tap 22 Read Details", "adverts/1", "Legal Reports Yearly Digest 2025");
        }

        [Fact]
        public void Update_check_30_seconds_after_start_offers_Update_Now_which_opens_the_store()
        {
            var s = new AppSession();
            // "wait 30" moves past the point where the app checks its version; the alert may still
            // take up to 20 s to show.
            s.Do("wait 30");
            Assert.True(s.WaitFor(() => Phone.Alert != null, 20));
            Assert.Equal("alert: Update | You are using an outdated version of JalvaNo Headlines. Please update your app. | [Update Now] [Later]", Phone.Alert.ToString());
            s.Do("tap Update Now");
            // Update Now hands off to the store with a VIEW intent on a market: address.
            Assert.True(s.WaitFor(() => Phone.Intents.Count == 1));
            Assert.Equal("android.intent.action.VIEW", Phone.Intents[0].Action);
            Assert.Equal("market://details?id=com.lawheadlines.app", Phone.Intents[0].Data.ToString());
        }

        [Fact]
        public void Push_posts_a_notification_puts_the_headline_on_top_and_tapping_it_brings_the_app_forward()
        {
            var s = FeedSession();
            // Waits for the hub registration that carries the template before pushing, so the push
            // arrives after the app has registered.
            Assert.True(s.WaitFor(() => Phone.Lines.Any(l => l.EndsWith("template defaultTemplate tags generalLaw"))));
            s.Do("push message=\"High Court opens a new wing\" id=9001 lfdocid=1005 share=true fav=true fulltext=true backcolor=#FFFFFF title=Breaking");
            // A push both posts a notification and puts its headline on top: 20 rows become 21,
            // and row 1 is the pushed headline with Share, Favorite and Full Text, because all
            // three flags were true.
            Assert.True(s.WaitFor(() => Phone.Notifications.Count == 1 && Rows(21)));
            Assert.Equal("Breaking | High Court opens a new wing", Phone.Notifications[0].Title + " | " + Phone.Notifications[0].Text);
            Assert.EndsWith(" | High Court opens a new wing | [share.png] | [Share] | [heart.png] | [Favorite] | [doc.png] | [Full Text]", Row(s, 1));
            s.Do("push message=\"Bar council elections called\" id=9002 lfdocid=0 share=true fav=false fulltext=false backcolor=#FFFFFF title=News");
            Assert.True(s.WaitFor(() => Phone.Notifications.Count == 2 && Rows(22)));
            // Tapping the second notification brings the activity forward with its message, and
            // the list keeps its 22 rows rather than being reloaded.
            s.Do("notification 2");
            Assert.True(s.WaitFor(() => Phone.Lines.Contains("app: MainActivity brought forward with message=Bar council elections called")));
            Assert.True(s.WaitFor(() => s.Page is Headlines && Rows(22)));
        }

        [Fact]
        public void Pushed_content_item_keeps_its_flags_label_link_and_id_shares_as_plain_text_and_gets_the_app_title()
        {
            var s = FeedSession();
            Assert.True(s.WaitFor(() => Phone.Lines.Any(l => l.EndsWith("template defaultTemplate tags generalLaw"))));
            // The link points at the server this session uses, read back from the address
            // AppSession set.
            var link = Environment.GetEnvironmentVariable("VALMERIA_API_URL") + "/content/articles/1";
            // A negative lfdocid together with a linkurl makes a content item; the empty title and
            // the b tags exercise the defaults checked below.
            s.Do($"push message=\"How <b>dying</b> declarations weigh\" id=9002 lfdocid=-502 share=true fav=false fulltext=true backcolor=#FFFFFF title=\"\" linkurl={link}");
            Assert.True(s.WaitFor(() => Phone.Notifications.Count == 1 && Rows(21)));
            // With an empty title, the notification takes the app's title.
            Assert.Equal("JalvaNo Headlines", Phone.Notifications[0].Title);
            // The tags are stripped from the row text, fav=false drops Favorite, and fulltext on a
            // content item shows as Read Article.
            Assert.EndsWith(" | How dying declarations weigh | [share.png] | [Share] | [doc.png] | [Read Article]", Row(s, 1));
            s.Do("tap 1 Share");
            Assert.True(s.WaitFor(() => Phone.Intents.Count == 1));
            // Shared as plain text: the headline, with no id line.
            Assert.Equal("JalvaNo Headlines \r\nHow dying declarations weigh", SharedText(Phone.Intents[0]));
            OpensInJudgment(s, "tap 1 Read Article", "articles/1", "How courts weigh a dying declaration");
        }
    }
}

// The screens reached from Home (Judgment, Favorites, Bare acts / Back to school, Total digest,
// Reprints, Contact Us, Help), driven from Home as on the device program.
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.App;
using DeviceProgram;
using LegalReportsServer;
using ValmeRia.Models;
using ValmeRia.Services;
using Xunit;
using XF = Xamarin.Forms;

namespace ValmeRia.Tests
{
    public class ScreensTests
    {
        /// <summary>
        /// The intent extra that carries shared text.
        /// </summary>
        const string Share = "android.intent.extra.TEXT";

        static AppSession Home(string server = null) => new AppSession(server).Do("tap homeicon.png");

        /// <summary>
        /// The screen is passed as the failure message.
        /// </summary>
        static void WaitRows(AppSession s, int count) => Assert.True(s.WaitFor(() => Screen.Rows().Count == count), s.Screen);

        static void WaitPage<T>(AppSession s) => Assert.True(s.WaitFor(() => Phone.Page is T), s.Screen);

        // Runs the lines and waits for the toast they raise.
        static void Toast(AppSession s, string text, params string[] lines)
        {
            // Counting toasts first means an older toast cannot satisfy the wait; the newest toast
            // is then compared.
            var count = Phone.Toasts.Count;
            s.Do(lines);
            Assert.True(s.WaitFor(() => Phone.Toasts.Count > count), s.Screen);
            Assert.Equal(text, Phone.Toasts.Last());
        }

        /// <summary>
        /// The shared text of the last intent sent, read without waiting.
        /// </summary>
        static string LastShare => Phone.Intents.Last().GetStringExtra(Share);

        [Fact]
        public void Judgment_screen_shows_the_document_print_without_credits_toasts_the_pdf_folder_opens_and_home()
        {
            var s = Home().Do("tap totaldigest");
            WaitRows(s, 20);
            s.Do("tap 1 Full Text");
            WaitPage<LoginPage>(s);
            s.LogIn();
            // Full Text on a digest row goes through Login to the package page.
            WaitPage<PackagePage>(s);
            // The licence check always refuses, so the screen is opened as the pages open it when it passes.
            var service = new JalvaNoService();
            // Makes a Docid verb for record 1001 and turns it into the judgment address with the
            // same service the page is given.
            var url = service.GetJudgmentUrl(new MDSystemService(service).MakeEncryptedVerb("(BS1001):Record", 1, LfQueryType.Docid, 0, 0, "R", "MEGADIG", 0, "F", "FAPI"));
            // Pushes the page on the main thread through Get; the returned task is not awaited, so
            // the wait below covers the load.
            s.Get(() => s.Page.Navigation.PushAsync(new JudgmentPage(url, 1001L, service)));
            Assert.True(s.WaitFor(() => s.Screen.Contains("label lblCredits: 0 Print Credits Available")), s.Screen);
            Assert.Contains("loaded: Ramesh Kumar v. State of Haryana", s.Screen);
            // With 0 credits, Print Pdf only raises a toast.
            Toast(s, "Zero print credits available.", "tap Print Pdf");
            s.Do("tap View Downloaded PDF Files");
            // The downloads button opens a VIEW intent on the phone's home folder as a file URI,
            // with the PDF MIME type as an extra.
            Assert.Equal("android.intent.action.VIEW data=" + new System.Uri(s.Home).AbsoluteUri + " type=*/* android.intent.extra.MIME_TYPES=application/pdf", Phone.Intents.Last().ToString());
            s.Do("tap homeicon.png");
            WaitPage<HomePage>(s);
            // The home icon leaves no Judgment page on the navigation stack.
            Assert.DoesNotContain(s.Page.Navigation.NavigationStack, p => p is JudgmentPage);
        }

        [Fact]
        public async Task Favorites_asks_for_login_then_lists_shares_unfavorites_and_opens_full_text_on_the_licence_path()
        {
            // Unfavorite changes the account, so this test has a server of its own.
            var server = await StandInServer.StartAsync();
            try
            {
                // Favorites needs a login; after it, the favorites list opens directly with the
                // sample account's two rows.
                var s = Home(StandInServer.AddressOf(server)).Do("tap favorites");
                WaitPage<LoginPage>(s);
                s.LogIn();
                WaitPage<FavoritesPage>(s);
                WaitRows(s, 2);
                var rows = s.Rows;
                Assert.StartsWith("28-06-2025 | Court appoints arbitrator when the company stalls for months |", rows[0]);
                Assert.StartsWith("30-06-2025 | Supreme Court to hear pleas on online gaming tax next week |", rows[1]);
                s.Do("tap 1 Share");
                Assert.Equal("JalvaNo Headlines \r\nCourt appoints arbitrator when the company stalls for months\r\nJalvaNo Doc Id # 1010", LastShare);
                // Unfavoriting row 2 removes it from the list at once, leaving only the first row.
                Toast(s, "Favorite removed", "tap 2 Unfavorite");
                Assert.Equal(rows.Take(1), s.Rows);
                // Leaving and coming back reloads the list from the server, which also has only
                // the first row left.
                s.Do("tap homeicon.png", "tap favorites");
                WaitRows(s, 1);
                Assert.Equal(rows.Take(1), s.Rows);
                // Full Text on a favorite goes straight to the package page, with no login, since
                // the session is already logged in.
                s.Do("tap 1 Full Text");
                WaitPage<PackagePage>(s);
            }
            finally
            {
                await server.DisposeAsync();
            }
        }

        [Fact]
        public void Bare_acts_and_Back_to_school_list_scroll_share_and_read_in_the_Judgment_screen()
        {
            var s = Home();
            // One pass per tile: the tile name, its row count, the row checked, that row's title,
            // the read button text and the content path it opens.
            foreach (var (tile, count, row, title, read, page) in new[]
            {
                ("bareacts", 5, 2, "Arbitration and Conciliation Act, 1996", "Read Bare Act", "bareacts/1"),
                ("backtoschool", 3, 1, "Back to school: the basics of bail", "Read Topic", "bts/1"),
            })
            {
                s.Do("tap " + tile);
                WaitRows(s, count);
                // Scrolling adds no rows, because each of these lists is complete after its first
                // load.
                s.Do("scroll");
                Assert.Equal(count, Screen.Rows().Count);
                Assert.Equal($"{title} | [share.png] | [Share] | [doc.png] | [{read}]", s.Rows[row - 1]);
                s.Do($"tap {row} Share");
                // The share text ends with the content address on the shared server, whose port
                // varies; the regex captures that address.
                var shared = Regex.Match(LastShare, $"^JalvaNo Headlines \r\n{Regex.Escape(title)}\r\n(http://127\\.0\\.0\\.1:\\d+/content/{page})$");
                Assert.True(shared.Success, LastShare);
                var address = shared.Groups[1].Value;
                s.Do($"tap {row} {read}");
                WaitPage<JudgmentPage>(s);
                // The Judgment screen loads the same address that was shared.
                Assert.True(s.WaitFor(() => s.Screen.Contains($"webview hmCaroView: {address} | loaded: {title}")), s.Screen);
                Assert.Contains("toolbar: [homeicon.png] [View Downloaded PDF Files](menu)\n", s.Screen);
                s.Do("tap homeicon.png");
                WaitPage<HomePage>(s);
            }
        }

        [Fact]
        public void Total_digest_lists_scrolls_to_its_end_shares_and_opens_full_text_on_the_licence_path()
        {
            var s = Home().Do("tap totaldigest");
            WaitRows(s, 20);
            s.Do("scroll");
            // Page 1 has 20 rows and page 2 the last 5.
            WaitRows(s, 25);
            s.Do("scroll");
            // Scrolling past the end loads nothing twice: all 25 rows stay distinct.
            Assert.Equal(25, s.Rows.Distinct().Count());
            Assert.StartsWith("29-06-2025 | Bail cannot be refused merely because the charge sheet is long |", s.Rows[0]);
            s.Do("tap 1 Share");
            // A digest share puts a blank line before its DocId line, unlike the headlines share.
            Assert.Equal("JalvaNo Headlines \r\nBail cannot be refused merely because the charge sheet is long\r\n\r\nJalvaNo DocId # 1001", LastShare);
            s.Do("tap 1 Full Text");
            WaitPage<LoginPage>(s);
            s.LogIn();
            WaitPage<PackagePage>(s);
            // Login is taken off the stack once it leads on to the package page.
            Assert.DoesNotContain(s.Page.Navigation.NavigationStack, p => p is LoginPage);
        }

        [Fact]
        public void Reprints_asks_for_login_then_lists_the_accounts_reprints_shares_and_reprints_on_the_licence_path()
        {
            var s = Home().Do("tap Reprints");
            WaitPage<LoginPage>(s);
            s.LogIn();
            // Reprints needs a login, but afterwards the app returns to Home, now greeting the
            // user, rather than opening Reprints.
            WaitPage<HomePage>(s);
            Assert.StartsWith("== Hi! Sample User (HomePage", s.Screen);
            s.Do("tap Reprints");
            // Tapped again, Reprints lists the account's three reprints, newest first.
            WaitRows(s, 3);
            Assert.Equal(new[]
            {
                "07-06-2025 | JalvaNo Doc Id 1019 | [share.png] | [Share] | [doc.png] | [Reprint]",
                "19-05-2025 | JalvaNo Doc Id 1010 | [share.png] | [Share] | [doc.png] | [Reprint]",
                "02-05-2025 | JalvaNo Doc Id 1003 | [share.png] | [Share] | [doc.png] | [Reprint]",
            }, s.Rows);
            s.Do("tap 2 Share");
            // A reprint's share text ends with CR LF after its title line.
            Assert.Equal("JalvaNo Headlines \r\nJalvaNo Doc Id 1010\r\n", LastShare);
            s.Do("tap 2 Reprint");
            WaitPage<PackagePage>(s);

            // Without the server: the alert, then no spinner left running.
            Assert.True(s.WithoutServer("back", "back", "tap Reprints"), s.Screen);
            s.Do("tap OK");
            // Shown returns null when no screen line names activityInd.
            Assert.Null(s.Shown("activityInd"));
        }

        [Fact]
        public void Contact_Us_shows_address_and_version_saves_a_provider_calls_and_opens_links()
        {
            var s = Home().Do("tap Contact Us");
            // The address label prints its line breaks as \n escapes.
            Assert.Contains("label txtAddress: Example Publishers Pvt. Ltd.\\n12 Sample Street,\\nSample City - 000 000\\nPhone: +91 9000000001\n", s.Screen);
            Assert.Contains("label lblVersion: Ver 220\n", s.Screen);
            // Saving needs both mobile numbers; the toast text ends with a space.
            Toast(s, "Service Provider Saved ", "type txtLocalService 9876500001", "type txtUserMobile 9000000009", "tap Save");
            // Seven taps, one intent each; TakeLast(7) compares them in tap order.
            s.Do("tap imgCallUs", "tap Publisher.example", "tap Cases.example", "tap Acts.example", "tap Blog.example",
                "tap Read License Agreement", "tap whatsapp.png");
            Assert.Equal(new[]
            {
                "android.intent.action.DIAL data=tel:+919000000001",
                "android.intent.action.VIEW data=http://www.publisher.example/",
                "android.intent.action.VIEW data=https://www.cases.example/",
                "android.intent.action.VIEW data=http://www.acts.example/",
                "android.intent.action.VIEW data=https://blog.example/",
                "android.intent.action.VIEW data=https://www.cases.example/termsapp.html",
                "android.intent.action.VIEW data=https://wa.me/message/EXAMPLE0000",
            }, Phone.Intents.TakeLast(7).Select(i => i.ToString()));
            // With the provider saved: its name, its photo and Call.
            s.Do("back", "tap Contact Us");
            // Reopened with a provider saved, the page shows the provider's name; the entry is
            // disabled and Save is gone.
            Assert.True(s.WaitFor(() => s.Screen.Contains("label lblDealerName: Sharma Law Books, Delhi\n")), s.Screen);
            Assert.Contains("entry txtLocalService: \"9876500001\" (disabled)\n", s.Screen);
            Assert.DoesNotContain("btnSave", s.Screen);
            var photo = (XF.UriImageSource)s.Get(() => ((XF.Image)Screen.Find("imgDealer")).Source);
            // The photo address is built from the provider's mobile number.
            Assert.Equal("https://www.cases.example/megadigest/dealer/9876500001.jpg", photo.Uri.ToString());
            s.Do("tap imgCallDealer");
            // Call now dials the provider's number rather than the publisher's.
            Assert.Equal("android.intent.action.DIAL data=tel:9876500001", Phone.Intents.Last().ToString());
        }

        [Fact]
        public void Help_loads_its_outside_address_which_fails_offline_and_the_spinner_stops()
        {
            var s = Home().Do("tap Help");
            WaitPage<HelpPage>(s);
            var view = (XF.WebView)Screen.Find("hmCaroView");
            // Waits up to 60 s for the web view to report a loaded page.
            Assert.True(s.WaitFor(() => Phone.WebPage(view) != null, 60), s.Screen);
            Assert.Equal("https://www.helpdocs.example/megadigest/headlineshelp.aspx", s.Get(() => ((XF.UrlWebViewSource)view.Source).Url));
            // The outside address cannot be reached, so the page loaded is empty.
            Assert.Equal("", Phone.WebPage(view));
            Assert.DoesNotContain("spinner", s.Screen);
        }

        // Branches and error paths the screens rest on.

        [Fact]
        public void Contact_Us_blank_or_unknown_provider_toasts_and_saves_nothing()
        {
            var s = Home().Do("tap Contact Us");
            // Blank fields give a toast, and so does filling only the provider; both filled with
            // an unknown provider number is refused with its own toast.
            Toast(s, "Service provider or user mobile is blank", "tap Save");
            Toast(s, "Service provider or user mobile is blank", "type txtLocalService 9876500001", "tap Save");
            Toast(s, "Invalid service provider", "type txtLocalService 9876500999", "type txtUserMobile 9000000009", "tap Save");
            s.Do("back", "tap Contact Us");
            // Reopening shows the entry empty and Save still present, so nothing was saved.
            Assert.Contains("entry txtLocalService: \"\" Enter service provider mobile no.\n", s.Screen);
            Assert.Contains("button btnSave: [Save]", s.Screen);
        }

        [Fact]
        public void List_screens_without_the_server_say_No_Internet_and_stay_empty()
        {
            var s = new AppSession(AppSession.NoServer);
            // The first alert comes from the headlines feed, which has no server either.
            Assert.True(s.WaitFor(() => Phone.Alert != null));
            s.Do("tap OK", "tap homeicon.png");
            foreach (var tile in new[] { "bareacts", "backtoschool", "totaldigest" })
            {
                s.Do("tap " + tile);
                // Each list tile raises the same alert and lists nothing, and back returns to Home
                // for the next tile.
                Assert.True(s.WaitFor(() => Phone.Alert != null), s.Screen);
                Assert.Equal("Headlines | No Internet", Phone.Alert.Title + " | " + Phone.Alert.Message);
                s.Do("tap OK");
                Assert.Empty(Screen.Rows());
                s.Do("back");
            }
            // Favorites can't verify the token without the server, so it asks for a login.
            s.Do("tap favorites");
            WaitPage<LoginPage>(s);
        }
    }
}

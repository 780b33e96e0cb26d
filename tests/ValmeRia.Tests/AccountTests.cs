// Home, login, registration, packages and payment, driven as on the device program.
using System;
using System.Linq;
using Android.App;
using DeviceProgram;
using LegalReportsServer;
using Xunit;
using XF = Xamarin.Forms;

namespace ValmeRia.Tests
{
    /// <summary>
    /// Drives the app through an AppSession by tapping, typing and going back, then asserts on page
    /// types, titles, shown labels, toasts, alerts and the intents that Phone records. Home and
    /// Register put a session on a known page first. LogIn waits for the page that must follow, and
    /// Pay waits until the payment web view has loaded. The tests check that guest actions pass
    /// through LoginPage and then continue to their target. They also check that registration and
    /// payment show the expected text, and that the token saved under AuthToken decodes to the
    /// email first.
    /// </summary>
    public class AccountTests
    {
        /// <summary>
        /// This is the default login for LogIn, whose default password is sample123. On Home the
        /// account greets as Sample User, and the payment tests rely on it staying unpaid.
        /// </summary>
        const string Sample = "sample@legalreports.example";

        // The app launched, then the home icon tapped.
        static AppSession Home()
        {
            var s = new AppSession();
            s.Do("tap homeicon.png");
            Assert.IsType<HomePage>(s.Page);
            return s;
        }

        // On the login screen: logs in and waits for the page that follows.
        static void LogIn(AppSession s, Type next, string email = Sample, string password = "sample123")
        {
            s.LogIn(email, password);
            // The expected page's type name is the assertion message, so a failure names the page
            // that should have appeared.
            Assert.True(s.WaitFor(() => Phone.Page.GetType() == next), next.Name);
        }

        static string Title(AppSession s) => s.Get(() => s.Page.Title);

        // The web view's line on screen, and the text it loaded.
        static string Web(AppSession s) => s.Screen.Split('\n').FirstOrDefault(l => l.StartsWith("  webview ")) ?? "";

        /// <summary>
        /// The cast throws when the named view is not a WebView, and a page that has loaded nothing
        /// becomes an empty string before Screen.Plain.
        /// </summary>
        static string Body(AppSession s, string view) => Screen.Plain(Phone.WebPage((XF.WebView)Screen.Find(view)) ?? "");

        /// <summary>
        /// Last throws on an empty list, so callers compare Phone.Intents.Count before reading
        /// this.
        /// </summary>
        static string LastIntent => Phone.Intents.Last().ToString();

        [Fact]
        public void Home_greets_opens_its_tiles_and_menus_and_starts_calls_and_apps()
        {
            var s = Home();
            Assert.Equal("Hi! Guest", Title(s));
            // Each entry gives the item to tap, the page it must open and, for the web tiles only,
            // the address the hmCaroView web view must show. A null address skips that check.
            foreach (var (tap, page, address) in new[] {
                ("articles", typeof(JudgmentPage), "https://blog.publisher.example/blog-right-sidebar/"),
                ("currenttopics", typeof(JudgmentPage), "https://blog.publisher.example/current-topics"),
                ("jalvano", typeof(JudgmentPage), "https://www.publisher.example/"),
                ("bareacts", typeof(BareActPage), null), ("totaldigest", typeof(TotalDigestPage), null),
                ("backtoschool", typeof(BTSPage), null), ("Pricing & Purchase", typeof(PackagePage), null),
                ("Help", typeof(HelpPage), null), ("Contact Us", typeof(ServicePage), null) })
            {
                s.Do("tap " + tap);
                Assert.True(s.WaitFor(() => Phone.Page.GetType() == page), tap);
                if (address != null)
                    Assert.Contains(" webview hmCaroView: " + address + " | ", s.Screen);
                s.Do("back");
                // Back must reach HomePage again, so every tile in the table is tapped from Home.
                Assert.True(s.WaitFor(() => Phone.Page is HomePage), tap);
            }
            // Each of these taps must add exactly one intent, and the intent is compared as its
            // full text: action, data, type and extras.
            foreach (var (tap, intent) in new[] {
                ("megadigest", "android.intent.action.VIEW data=market://details?id=com.example.megadigest"),
                ("Call Service Provider", "android.intent.action.DIAL data=tel:+915550100100"),
                ("Call Helpline", "android.intent.action.DIAL data=tel:+915550100100"),
                ("View Downloaded PDF Files", "android.intent.action.VIEW data=" + new System.Uri(s.Home).AbsoluteUri + " type=*/* android.intent.extra.MIME_TYPES=application/pdf"),
                ("whatsapp.png", "android.intent.action.VIEW data=https://wa.me/message/PLACEHOLDER") })
            {
                var before = Phone.Intents.Count;
                s.Do("tap " + tap);
                Assert.Equal(before + 1, Phone.Intents.Count);
                Assert.Equal(intent, LastIntent);
            }
            s.Do("tap headlines.png");
            Assert.True(s.WaitFor(() => Phone.Page is Headlines));

            // Guests are sent to Login by Reprints and by the Login menu item; logged in, Home
            // greets by name, opens Reprints, and logs out.
            s.Do("tap homeicon.png", "tap Reprints");
            Assert.True(s.WaitFor(() => Phone.Page is LoginPage));
            s.Do("back", "tap homeicon.png", "tap Login");
            Assert.True(s.WaitFor(() => Phone.Page is LoginPage));
            LogIn(s, typeof(HomePage));
            Assert.Equal("Hi! Sample User", Title(s));
            s.Do("tap Reprints");
            Assert.True(s.WaitFor(() => Phone.Page is ReprintPage));
            // Log Out must bring the title back to Guest, restore the Login menu item and remove
            // AuthToken from the application properties.
            s.Do("back", "tap Log Out");
            Assert.Equal("Hi! Guest", Title(s));
            Assert.Contains("[Login](menu)", s.Screen);
            Assert.False(s.Get(() => XF.Application.Current.Properties.ContainsKey("AuthToken")));
        }

        [Fact]
        public void Login_tells_registered_emails_shows_errors_resets_passwords_and_logs_in()
        {
            var s = Home();
            s.Do("tap Login", "tap Cancel");
            // Cancel on the login screen lands on Headlines, not on Home.
            Assert.True(s.WaitFor(() => Phone.Page is Headlines));
            // Typing the email alone updates lblInfo. An unknown address is reported as not
            // registered, and a known one gets a welcome.
            s.Do("tap homeicon.png", "tap Login", "type txtEmail nobody@legalreports.example");
            Assert.True(s.WaitFor(() => s.Shown("lblInfo")?.Contains("is not registered with JalvaNo") == true));
            s.Do("tap Forgot Password");
            // With an unregistered email, Forgot Password raises an alert. OK dismisses it before
            // the next email is typed.
            Assert.True(s.WaitFor(() => Phone.Alert?.Message == "User name is invalid or not registered."));
            s.Do("tap OK", "type txtEmail " + Sample);
            Assert.True(s.WaitFor(() => s.Shown("lblInfo")?.Contains("Welcome existing JalvaNo user") == true));

            // With the password still empty, the error is checked without WaitFor, so it must
            // already be set when the tap returns.
            s.Do("tap Login");
            Assert.Contains("Please enter both userid and password", s.Shown("lblError"));
            s.Do("tap Forgot Password");
            // With a registered email, Forgot Password ends in a toast instead of an alert.
            Assert.True(s.WaitFor(() => Phone.Toasts.Contains("New password sent on SMS/Email")));
            s.Do("type txtPassword wrong", "tap Login");
            Assert.True(s.WaitFor(() => s.Shown("lblError")?.Contains("Invalid login credentials") == true));
            Assert.IsType<LoginPage>(s.Page);

            LogIn(s, typeof(HomePage));
            Assert.Equal("Hi! Sample User", Title(s));
            var token = s.Get(() => (string)XF.Application.Current.Properties["AuthToken"]);
            // Store.IssueToken encodes email, full name and provider mobile in that order, so the
            // first decoded field holds the email.
            Assert.StartsWith(Sample, Verb.Decode(token)[0]);
        }

        [Fact]
        public void Login_from_Favorites_goes_on_to_the_favorites()
        {
            var s = Home();
            s.Do("tap favorites");
            Assert.True(s.WaitFor(() => Phone.Page is LoginPage));
            LogIn(s, typeof(FavoritesPage));
            // Logging in from Favorites continues to FavoritesPage instead of Home. The sample
            // account is expected to show two rows there.
            Assert.True(s.WaitFor(() => Screen.Rows().Count == 2));
        }

        // From Home to the register screen; the route is HOME.
        static AppSession Register()
        {
            var s = Home();
            s.Do("tap Login", "tap Create JalvaNo Account");
            Assert.True(s.WaitFor(() => Phone.Page is RegisterPage));
            return s;
        }

        [Fact]
        public void Register_creates_the_account_then_the_user_logs_in()
        {
            var s = Register();
            // A new GUID-based address keeps this account from being refused as already
            // registered, which the next test shows the screen does.
            var email = "new-" + Guid.NewGuid().ToString("N") + "@legalreports.example";
            s.Do("type txtFullName Asha Verma", "type txtEmail " + email, "type txtMobile 9000000099", "type txtPassword secret1", "tap Create Account");
            Assert.True(s.WaitFor(() => Phone.Page is LoginPage));
            Assert.Contains("Account created", Phone.Toasts);
            LogIn(s, typeof(HomePage), email, "secret1");
            Assert.Equal("Hi! Asha Verma", Title(s));
        }

        [Fact]
        public void Register_refuses_a_blank_field_and_a_registered_email()
        {
            var s = Register();
            // The mobile is left blank, so the blank-field error shows before the registered email
            // is looked at. Store.Register does not require a mobile at all.
            s.Do("type txtFullName Asha Verma", "type txtEmail " + Sample, "type txtPassword secret1", "tap Create Account");
            Assert.Contains("Please enter full name, email, mobile and password", s.Shown("lblError"));
            s.Do("type txtMobile 9000000099", "tap Create Account");
            // With every field filled, the registered email is refused and the user stays on
            // RegisterPage.
            Assert.True(s.WaitFor(() => s.Shown("lblError")?.Contains("This email is already registered") == true));
            Assert.IsType<RegisterPage>(s.Page);
        }

        [Fact]
        public void Packages_load_and_lead_a_guest_through_Login_to_Payment()
        {
            var s = Home();
            s.Do("tap Pricing & Purchase");
            // Both the yearly button and the web view's loaded marker must be on screen before
            // anything on the page is checked.
            Assert.True(s.WaitFor(() => s.Shown("btnYearly") != null && Web(s).Contains("loaded: ")));
            Assert.Contains("/megadigest/packheadlines.aspx | loaded: ", Web(s));
            Assert.Contains("Headlines Monthly: full text of every reported judgment for 30 days", Body(s, "hmPack1"));
            // As a guest the button reads Proceed To Purchase, and after login it reads Proceed To
            // Pay on the same page.
            Assert.EndsWith("[Proceed To Purchase]", s.Shown("btnYearly"));
            s.Do("tap Proceed To Purchase");
            // The guest is sent to LoginPage at once, and LogIn then expects to return to
            // PackagePage rather than Home.
            Assert.IsType<LoginPage>(s.Page);
            LogIn(s, typeof(PackagePage));
            Assert.True(s.WaitFor(() => s.Shown("btnYearly")?.EndsWith("[Proceed To Pay]") == true));
            s.Do("tap Proceed To Pay");
            Assert.True(s.WaitFor(() => Phone.Page is PaymentPage));
        }

        // Logged in on Home, then Pricing, Proceed To Pay: waits for the payment page to load.
        static void Pay(AppSession s)
        {
            s.Do("tap Pricing & Purchase");
            Assert.True(s.WaitFor(() => s.Shown("btnYearly")?.EndsWith("[Proceed To Pay]") == true));
            s.Do("tap Proceed To Pay");
            Assert.True(s.WaitFor(() => Phone.Page is PaymentPage && Web(s).Contains("loaded: ")));
        }

        [Fact]
        public void Payment_page_loads_and_unpaid_shows_no_success_button()
        {
            var s = Home();
            s.Do("tap Login");
            LogIn(s, typeof(HomePage));
            Pay(s);
            // The payment web view loads transactionHandler with a verb in v=. The body names the
            // account and the Headlines Yearly package.
            Assert.Contains("/API/transactionHandler.aspx?v=", Web(s));
            Assert.Contains("Account: " + Sample + " Package: Headlines Yearly", Body(s, "hmCaroView"));
            Assert.Contains("Payment not received", Body(s, "hmCaroView"));
            // Unpaid, btnSuccess is not shown at all, so Shown gives null.
            Assert.Null(s.Shown("btnSuccess"));
        }

        [Fact]
        public void Payment_received_shows_Back_To_Home_or_View_Judgment_on_the_licence_path()
        {
            var s = Home();
            s.Do("tap Login", "tap Create JalvaNo Account");
            // A separate account is marked paid before login, so Sample stays unpaid for the test
            // above.
            var email = "paid-" + Guid.NewGuid().ToString("N") + "@legalreports.example";
            s.Do("type txtFullName Paid User", "type txtEmail " + email, "type txtMobile 9000000098", "type txtPassword secret2", "tap Create Account");
            Assert.True(s.WaitFor(() => Phone.Page is LoginPage));
            AppSession.MarkPaid(email);
            LogIn(s, typeof(HomePage), email, "secret2");
            Pay(s);
            Assert.Contains("Transaction Successful", Body(s, "hmCaroView"));
            // On the path that starts at Pricing, a successful payment offers Back To Home, which
            // must lead straight to HomePage.
            Assert.True(s.WaitFor(() => s.Shown("btnSuccess")?.EndsWith("[Back To Home]") == true));
            s.Do("tap Back To Home");
            Assert.IsType<HomePage>(s.Page);

            // On the second path, a search result's Full Text opens PackagePage. Paying there
            // offers View Judgment, which opens the JudgementMD page.
            s.Do("tap headlines.png", "tap searchbar.png");
            SearchTests.Search(s, "bail");
            s.Do("tap 1 Full Text");
            Assert.True(s.WaitFor(() => Phone.Page is PackagePage && s.Shown("btnYearly") != null));
            s.Do("tap Proceed To Pay");
            Assert.True(s.WaitFor(() => s.Shown("btnSuccess")?.EndsWith("[View Judgment]") == true));
            s.Do("tap View Judgment");
            Assert.True(s.WaitFor(() => Phone.Page is JudgmentPage && Web(s).Contains("loaded: ")));
            Assert.Contains("/JudgementMD.aspx?v=", Web(s));
        }
    }
}

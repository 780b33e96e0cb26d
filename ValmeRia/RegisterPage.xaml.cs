/*
 * Registers a new user account and then hands off to a login page. A create tap checks that full
 * name, email, mobile and password are filled in, then shows the activity indicator around the
 * awaited m_HMSysService.ApiRegisterUser call. The string that call returns picks the outcome: a
 * network alert, a busy alert, an error label, or success. On success the page replaces itself
 * with a LoginPage built from the same JalvaNoService and the stored return route. Both
 * constructors end up in the route constructor, which sets up the services; the URL constructor
 * then also records the return URL.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ValmeRia.Services;

namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class RegisterPage : ContentPage
    {
        /// <summary>
        /// Built in the constructor around the same JalvaNoService that is later passed on to
        /// LoginPage, so registration and login share one service object.
        /// </summary>
        private MDSystemService m_HMSysService;
        private JalvaNoService m_HMLawService;
        /// <summary>
        /// Only the string constructor sets this. It stays "" when the route constructor is used,
        /// and it reaches LoginPage only when m_ReturnLinkType is URL.
        /// </summary>
        private string m_ReturnUrl = "";
        private ReturningLinkRoute m_ReturnLinkType;

        /// <summary>
        /// The chained call runs first, so InitializeComponent and both services are ready before
        /// the return URL is stored. The route is always URL here.
        /// </summary>
        public RegisterPage(Object jalvaNo, string returnUrl)
            : this(jalvaNo, ReturningLinkRoute.URL)
        {
            m_ReturnUrl = returnUrl;
        }

        public RegisterPage(Object jalvaNo, ReturningLinkRoute returnLink)
        {
            InitializeComponent();
            // A non-null argument of any other type makes this cast throw InvalidCastException. A
            // null argument is cast to null.
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);
            m_ReturnLinkType = returnLink;
        }

        async void btnCancel_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        async void btnCreate_Clicked(object sender, EventArgs e)
        {
            // The text is set before the check so the label shows this message when it is made
            // visible below. The already-registered branch replaces it.
            this.lblError.Text = "Please enter full name, email, mobile and password and then try again.";
            // Only the password is tested with IsNullOrEmpty and sent untrimmed, so a password
            // made only of spaces passes and is sent as typed. The other three fields are trimmed
            // before the call.
            if (string.IsNullOrWhiteSpace(txtFullName.Text) || string.IsNullOrWhiteSpace(txtEmail.Text)
                || string.IsNullOrWhiteSpace(txtMobile.Text) || string.IsNullOrEmpty(txtPassword.Text))
            {
                this.lblError.IsVisible = true;
                return;
            }
            this.lblError.IsVisible = false;

            this.activityInd.IsVisible = true;
            this.activityInd.IsRunning = true;
            string task = await m_HMSysService.ApiRegisterUser(txtFullName.Text.Trim(), txtEmail.Text.Trim(), txtMobile.Text.Trim(), txtPassword.Text);
            this.activityInd.IsVisible = false;
            this.activityInd.IsRunning = false;

            // Results are matched as exact strings. Any other value, including null, falls through
            // to the last branch, which reports the email as already registered.
            if (task == "ERRORNET")
            {
                await DisplayAlert("Headlines", "No Internet", "OK");
            }
            else if (task == "ERROR")
            {
                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
            }
            else if (task == "TRUE")
            {
                DependencyService.Get<IMessage>().LongAlert("Account created");
                // Login takes this page's place and goes on by the same route.
                if (m_ReturnLinkType == ReturningLinkRoute.URL)
                    await Navigation.PushAsync(new LoginPage(m_HMLawService, m_ReturnUrl));
                else
                    await Navigation.PushAsync(new LoginPage(m_HMLawService, m_ReturnLinkType));
                // The page is removed after LoginPage has been pushed, so login takes its place
                // and going back from login skips this page.
                this.Navigation.RemovePage(this);
            }
            else
            {
                this.lblError.Text = "This email is already registered with JalvaNo. Please login or use Forgot Password option.";
                this.lblError.IsVisible = true;
            }
        }
    }
}

/*
 * Runs the login screen: it checks an email against the server when the field loses focus,
 * validates the form, and on login verifies the credentials, then requests, verifies and persists
 * an authentication token through the shared MDSystemService. Each constructor records how the
 * page was reached (a return URL, a ReturningLinkRoute value or a pack list), and btnLogin_Clicked
 * uses that route after a successful login to push the next page and remove this one. Service
 * calls report failure as the strings "ERRORNET" or "ERROR" and success as "TRUE", and each caller
 * turns a failure into an alert. The activity indicator is switched on and off around each awaited
 * call.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Essentials;
using ValmeRia.Models;
using ValmeRia.Services;

namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPage : ContentPage
    {
        /// <summary>
        /// Every constructor replaces this instance with one built from the JalvaNoService
        /// argument, so the initializer's instance is never used for calls.
        /// </summary>
        private MDSystemService m_HMSysService = new MDSystemService();
        private JalvaNoService m_HMLawService;
        /// <summary>
        /// VerifyUserLicense reads the "AuthToken" entry from these application properties, so that
        /// key must already be present when the license check runs.
        /// </summary>
        private IDictionary<string, object> m_AppProperties;
        /// <summary>
        /// Only the URL constructor sets this; on other routes it stays empty, and it is passed on
        /// only along the URL route.
        /// </summary>
        private string m_ReturnUrl = "";
        /// <summary>
        /// Selects where the user goes after login and on registration; the single-argument
        /// constructor leaves it at the enum's default value.
        /// </summary>
        private ReturningLinkRoute m_ReturnLinkType;
        /// <summary>
        /// The pack constructor replaces this list with the caller's list as given, not a copy, and
        /// FetchPackageDetails appends to whichever list is held.
        /// </summary>
        private List<Pack> m_PackDetails = new List<Pack>();

        /// <summary>
        /// URL route: after login the user reaches JudgmentPage for jUrl if the license is valid,
        /// otherwise PackagePage.
        /// </summary>
        public LoginPage(Object jalvaNo, string jUrl)
        {
            InitializeComponent();            
            // The cast throws InvalidCastException if the argument is not an JalvaNoService.
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);
            m_AppProperties = Application.Current.Properties;
            m_ReturnUrl = jUrl;
            m_ReturnLinkType = ReturningLinkRoute.URL;            
        }

        /// <summary>
        /// Route constructor for entries without a URL, so m_ReturnUrl keeps its empty initial
        /// value.
        /// </summary>
        public LoginPage(Object jalvaNo, ReturningLinkRoute returnLink)
        {            
            InitializeComponent();
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);
            m_AppProperties = Application.Current.Properties;
            m_ReturnLinkType = returnLink;
        }

        /// <summary>
        /// Used when the caller already holds pack details, which PackagePage then shows on the
        /// PACKAGE route.
        /// </summary>
        public LoginPage(Object jalvaNo, ReturningLinkRoute returnLink, List<Pack> packDetails)
        {
            InitializeComponent();
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);
            m_AppProperties = Application.Current.Properties;
            m_PackDetails = packDetails;
            m_ReturnLinkType = returnLink;
        }

        public LoginPage(Object jalvaNo)
        {
            InitializeComponent();
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);
            m_AppProperties = Application.Current.Properties;
        }

        //Spinner control
        void SetUIBusy(bool isDoingWork)
        {
            // Sets the page's IsBusy together with the indicator; only btnForgot_Clicked uses it,
            // while other methods set the indicator directly.
            this.IsBusy = isDoingWork;
            this.activityInd.IsVisible = isDoingWork;
            this.activityInd.IsRunning = isDoingWork;
        }

        private void txtEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            //Blank error message displaying as soon as user start typing
            var userInput = txtEmail.Text.Trim();
            var userLen = userInput.Length;

            // Any edit to the email hides both labels, so a message from an earlier check or login
            // attempt disappears as soon as the user types.
            this.lblError.IsVisible = false;
            this.lblInfo.IsVisible = false;
        }

        private async void txtEmail_Unfocused(object sender, FocusEventArgs e)
        {
            // Blank or whitespace-only input skips the server check, and the wait image is shown
            // only while ApiValidUser is pending.
            if (!string.IsNullOrWhiteSpace(this.txtEmail.Text))
            {
                this.imgWait.IsVisible = true;
                var validUser = await m_HMSysService.ApiValidUser(txtEmail.Text);

                this.imgWait.IsVisible = false;
                lblInfo.IsVisible = true;
                // Any result other than "TRUE", including "ERRORNET" or "ERROR", falls through to
                // the not-registered message.
                if (validUser == "TRUE")
                {
                    lblInfo.TextColor = Color.DeepSkyBlue;
                    lblInfo.Text = "Welcome existing JalvaNo user. Please enter the password below or use Forgot Password option to re-generate password.";
                }
                else
                {
                    lblInfo.TextColor = Color.Red;
                    lblInfo.Text = "Above email is not registered with JalvaNo. Please sign-up using Create JalvaNo Account option.";
                }
            }
        }

        //Fetch package details
        private async System.Threading.Tasks.Task<bool> FetchPackageDetails()
        {
            string hitResult = "";
            // The response is a list of records, each ending in "-END_OF_RECORD-\r\n", with fields
            // split by "-END_FIELD-"; for example, "12-END_FIELD-Basic-END_OF_RECORD-\r\n" becomes
            // Pack(12, "Basic").
            string[] separator = new string[] { "-END_OF_RECORD-\r\n" };
            string[] separator1 = new string[] { "-END_FIELD-" };
            long packSrno = 0;
            string packName = "";

            activityInd.IsVisible = true;
            activityInd.IsRunning = true;

            hitResult = await m_HMSysService.ApiFetchPackageDetails();

            //Error - No Internet connectivity 
            if (hitResult.ToString().Equals("ERRORNET") == true)
            {
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;
                await DisplayAlert("Headlines", "No Internet", "OK");
                return false;
            }

            //Otherwise server error, data error or Invalid data
            if (hitResult.ToString().Equals("ERROR") == true)
            {
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;
                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                return false;
            }
            // RemoveEmptyEntries drops the empty piece after the final record terminator, so it
            // produces no extra Pack.
            var resultSet = hitResult.Split(separator, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in resultSet)
            {
                var pack = line.Split(separator1, StringSplitOptions.RemoveEmptyEntries);
                // A record without exactly two fields still yields one entry, Pack(0, "Unknown");
                // for example, "12-END_FIELD-" splits to just "12".
                if (pack.Length == 2)
                {
                    // If parsing fails, TryParse sets packSrno to 0, so a non-numeric id becomes a
                    // Pack with serial 0 and the given name.
                    Int64.TryParse(pack[0], out packSrno);
                    packName = pack[1];
                    m_PackDetails.Add(new Pack(packSrno, packName));
                }
                else
                {
                    m_PackDetails.Add(new Pack(0, "Unknown"));
                }
            }

            activityInd.IsVisible = false;
            activityInd.IsRunning = false;
            return true;
        }

        // Button Event
        async void btnCancel_Clicked(object sender, EventArgs e)
        {
            // Cancel only pops this page and does not change any stored route or state.
            await Navigation.PopAsync();
        }

        async void btnLogin_Clicked(object sender, EventArgs e)
        {
            bool isLoginValid = false;

            this.activityInd.IsVisible = true;
            this.activityInd.IsRunning = true;

            // A failed form check leaves isLoginValid false, so the indicator is cleared and
            // nothing is pushed.
            if (CheckFormValidity() == true)
            {
                isLoginValid = await VerifyLoginCredential();
            }

            this.activityInd.IsVisible = false;
            this.activityInd.IsRunning = false;

            if (isLoginValid == true)
            {
                if (m_ReturnLinkType == ReturningLinkRoute.URL)
                {
                    // page should be via website or via access matrix
                    bool isValidLicense = await VerifyUserLicense();
                    // The license check reads the token that VerifyLoginCredential persisted only
                    // after a successful verification.
                    if (isValidLicense == true)
                    {
                        await Navigation.PushAsync(new JudgmentPage(m_ReturnUrl, m_HMLawService));
                        // Removing this page after the push keeps the login page out of the back
                        // stack beneath the new page.
                        this.Navigation.RemovePage(this);
                    }
                    else
                    {
                        // PackagePage is pushed whatever FetchPackageDetails returns, with
                        // whatever m_PackDetails holds at that point.
                        await FetchPackageDetails();
                        await Navigation.PushAsync(new PackagePage(m_PackDetails, m_HMLawService, m_ReturnUrl));
                        this.Navigation.RemovePage(this);
                    }
                    return;
                }

                // The PACKAGE route passes the held pack list without fetching; every other
                // non-URL route lets the service build the next page from the route value.
                if (m_ReturnLinkType == ReturningLinkRoute.PACKAGE)
                {
                    //new app login
                    await Navigation.PushAsync(new PackagePage(m_PackDetails, m_HMLawService));
                    this.Navigation.RemovePage(this);
                }
                else
                {
                    // via Favourite or Headline menu
                    await Navigation.PushAsync(m_HMSysService.CreateContentPage(m_ReturnLinkType));
                    this.Navigation.RemovePage(this);
                }
            }

        }        

        private bool CheckFormValidity()
        {
            // The message is set before the check, so whenever the label becomes visible it shows
            // this text; whitespace-only input passes IsNullOrEmpty.
            this.lblError.Text = "Please enter both userid and password and then try again. You may use Forgot Password option to re-generate password.";
            if (string.IsNullOrEmpty(this.txtEmail.Text) || string.IsNullOrEmpty(this.txtPassword.Text))
            {
                this.lblError.IsVisible = true;
                return false;
            }
            else
            {
                this.lblError.IsVisible = false;
                return true;
            }
        }

        //Login
        private async System.Threading.Tasks.Task<bool> VerifyLoginCredential()
        {
            bool loginValid = false;
            string loginResult="";
            
            this.activityInd.IsVisible = true;
            this.activityInd.IsRunning = true;

            //API - verify login credential
            loginResult = await m_HMSysService.ApiVerifyLogin(this.txtEmail.Text, this.txtPassword.Text, DeviceInfo.Name);

            this.activityInd.IsVisible = false;
            this.activityInd.IsRunning = false;

            //Error - No Internet connectivity 
            if (loginResult.ToString().Equals("ERRORNET") == true)
            {
                await DisplayAlert("Headlines", "No Internet", "OK");
                return false;
            }

            //Otherwise server error, data error or Invalid data
            if (loginResult.ToString().Equals("ERROR") == true)
            {
                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                return false;
            }

            //Login valid
            if (loginResult == "TRUE")
            {
                //API - Create Authentication Token
                this.activityInd.IsVisible = true;
                this.activityInd.IsRunning = true;
                // The token is requested for the entered email and goes through the same two
                // error-string checks as the login result.
                string token = await m_HMSysService.ApiCreateToken(this.txtEmail.Text);
                this.activityInd.IsVisible = false;
                this.activityInd.IsRunning = false;

                //Error - No Internet connectivity 
                if (token.Equals("ERRORNET") == true)
                {
                    await DisplayAlert("Headlines", "No Internet", "OK");
                    return false;
                }

                //Otherwise server error, data error or Invalid data
                if (token.Equals("ERROR") == true)
                {
                    await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                    return false;
                }

                //API - verify authentication token
                this.activityInd.IsVisible = true;
                this.activityInd.IsRunning = true;
                bool tokenValid = await m_HMSysService.ApiVerifyToken(token);
                // The service provider is saved whenever it is non-empty, whether or not the token
                // verified, and the save result is not checked.
                string serviceProvider = m_HMSysService.GetServiceProvider();
                if (serviceProvider != "")
                {
                    await m_HMSysService.ApiSaveServiceProvider(serviceProvider, this.txtEmail.Text.Trim());
                }
                this.activityInd.IsVisible = false;
                this.activityInd.IsRunning = false;

                // The token is persisted only after successful verification; a failed verification
                // returns false without showing any message.
                if (tokenValid == true)
                {
                    loginValid = true;
                    m_HMSysService.PersistAuthenticationToken(token);
                }
            }
            else
            {
                loginValid = false;
                this.lblError.IsVisible = true;
                this.lblError.Text = "Invalid login credentials. Please try again.";
            }

            return loginValid;
        }

        //Verify User License
        private async System.Threading.Tasks.Task<bool> VerifyUserLicense()
        {
            bool isValidLicense = false;
            //API - verify user license
            this.activityInd.IsVisible = true;
            this.activityInd.IsRunning = true;

            // Requires an "AuthToken" entry in the application properties and passes its string
            // form to the license check.
            isValidLicense = await m_HMSysService.ApiVerifyUserLicense(m_AppProperties["AuthToken"].ToString());

            this.activityInd.IsVisible = false;
            this.activityInd.IsRunning = false;

            return isValidLicense;
        }

        void btnNew_Clicked(object sender, EventArgs e)
        {
            // The login page is popped before the registration page is pushed, so returning from
            // registration does not come back here.
            Navigation.PopAsync();

            if (m_ReturnLinkType == ReturningLinkRoute.URL)
            {
                //via email link or access matrix
                Navigation.PushAsync(new RegisterPage(m_HMLawService, m_ReturnUrl), true);
            }
            else
            {
                // For routes other than URL, FAVORITE and HOME (for example PACKAGE), the page is
                // popped and nothing is pushed.
                if (m_ReturnLinkType == ReturningLinkRoute.FAVORITE || m_ReturnLinkType == ReturningLinkRoute.HOME)
                {                    
                    // via Favourite or Headline menu
                    Navigation.PushAsync(new RegisterPage(m_HMLawService, m_ReturnLinkType), true);
                }
            }
        }

        async void btnForgot_Clicked(object sender, EventArgs e)
        {
            // Without an email there is nothing to reset, so the error label is reused to prompt
            // for it and no call is made.
            if (string.IsNullOrEmpty(this.txtEmail.Text))
            {
                this.lblError.Text = "Please enter email above and then try again.";
                this.lblError.IsVisible = true;
                return;
            }

            //API - validate username
            this.SetUIBusy(true);
            // The busy state spans both server calls and is cleared in each branch before the
            // result is shown.
            var validUser = await m_HMSysService.ApiValidUser(txtEmail.Text);
            
            // Any validation result other than "TRUE", including network or server error strings,
            // is reported as an invalid or unregistered user name.
            if (validUser == "TRUE")
            {                
                string resetResult = await m_HMSysService.ApiResetPassword(txtEmail.Text);
                this.SetUIBusy(false);
                if (resetResult == "TRUE")
                {
                    DependencyService.Get<IMessage>().ShortAlert("New password sent on SMS/Email");
                }
                else
                {
                    DependencyService.Get<IMessage>().ShortAlert("Please try again!");
                }
            }
            else
            {
                this.SetUIBusy(false);
                await DisplayAlert("Headlines", "User name is invalid or not registered.", "OK");
            }
        }
    }
}

/*
 * Shows the available packs and a purchase button whose visibility, text and action depend on the
 * app mode, the user's token and the user's license. Each constructor loads the package URL into
 * the web view and builds an MDSystemService from the JalvaNoService argument. The two-argument
 * constructor also schedules a single check two seconds later. That check calls the server step by
 * step, toggles the busy indicator around the calls, and sets btnYearly's text, visibility and
 * ClassId. The click handlers read that ClassId to either send the user to LoginPage or build a
 * payment URL and open PaymentPage.
 */
using HtmlAgilityPack;
using ValmeRia.Models;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ValmeRia.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ValmeRia
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class PackagePage : ContentPage
	{
        /// <summary>
        /// Supplies the package page URL, turns a payment verb into a payment URL, and is passed on
        /// to LoginPage and PaymentPage.
        /// </summary>
        JalvaNoService m_HMLawService;
        IDictionary<String, Object> m_AppProperties;
        ReturningLinkRoute m_ReturnLink;

        #region PrivateMembers
        /// <summary>
        /// Keeps the page's IsBusy flag and the activity indicator in step, so each call with true
        /// needs a later call with false.
        /// </summary>
        private void SetUIBusy(bool isDoingWork)
        {
            base.IsBusy = isDoingWork;
            activityInd.IsVisible = isDoingWork;
            activityInd.IsRunning = isDoingWork;
        }

        #region Timer for App mode Check
        public void StartTimer()
        {
            // Returning false from the tick callback makes this fire once, two seconds after the
            // call; the check is sent to the main thread because it updates controls.
            Device.StartTimer(new TimeSpan(0, 0, 2), () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.CheckUserCurrentPackageDetails();
                    return;
                });
                return false;
            });
        }

        /// <summary>
        /// Each request runs only if the one before it succeeded, in the order app mode, token,
        /// license, validity days. An app mode other than free or paid leaves the button as it was.
        /// </summary>
        private async void CheckUserCurrentPackageDetails()
        {
            int validity = 0;
            string appModeResponse = "";
            bool tokenResponse = false;
            bool isLicensedUser = false;

            SetUIBusy(true);
            appModeResponse = await m_HMSysService.ApiGetAppMode();
            m_HMSysService.PersistAppMode(appModeResponse);
            SetUIBusy(false);
            if (appModeResponse == AppConstants.APPMODE_FREE)
            {
                this.btnYearly.IsVisible = false;
            }
            else if (appModeResponse == AppConstants.APPMODE_PAID)
            {
                SetUIBusy(true);
                string token = m_HMSysService.GetAuthenticationToken();
                tokenResponse = await m_HMSysService.ApiVerifyToken(token);
                SetUIBusy(false);
                // A rejected token marks the button with ClassId LOGIN, so the click handler
                // routes to login instead of payment.
                if (tokenResponse)
                {
                    SetUIBusy(true);
                    isLicensedUser = await m_HMSysService.ApiVerifyUserLicense(token);
                    if (isLicensedUser)
                    {
                        // A reply that is not a number leaves validity at 0, which is below 60 and
                        // so shows the button.
                        int.TryParse(await m_HMSysService.ApiFetchUserPackValidityDays(), out validity);
                        lblValidity.Text = $"Your current is pack valid for {validity.ToString()} days.";
                        lblValidity.IsVisible = true;
                        btnYearly.Text = "Proceed To Pay";
                        // Renewal is offered only near expiry: 45 days shows the button, while 60
                        // or 90 days hide it.
                        if (validity < 60)
                        {
                            btnYearly.IsVisible = true;
                        }
                        else
                        {
                            btnYearly.IsVisible = false;
                        }
                    }
                    else
                    {
                        // A user with a valid token but no license is offered the purchase
                        // directly.
                        btnYearly.IsVisible = true;
                    }
                    SetUIBusy(false);
                }
                else
                {
                    btnYearly.ClassId = "LOGIN";
                    btnYearly.IsVisible = true;
                    btnYearly.Text = "Proceed To Purchase";
                }
            }
        }
        #endregion
        #endregion

        #region Private Members
        List<Pack> m_PackDetails = new List<Pack>();
        /// <summary>
        /// Each constructor replaces this with an instance built from the JalvaNoService argument.
        /// </summary>
        MDSystemService m_HMSysService = new MDSystemService();
        /// <summary>
        /// Stays empty with the two-argument constructor and is forwarded to PaymentPage.
        /// </summary>
        string m_DocumentUrl = "";
        #endregion

        #region Constructors
        /// <summary>
        /// packDetails needs at least one item, and jalvaNo must be a JalvaNoService or the
        /// cast throws.
        /// </summary>
        public PackagePage(List<Pack> packDetails, Object jalvaNo)
		{
			InitializeComponent ();
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);
            m_PackDetails = packDetails;
            var packageHTMLSources = new List<HtmlWebViewSource>()
            { new HtmlWebViewSource(), new HtmlWebViewSource()};
            packageHTMLSources[0].Html = m_PackDetails[0].Description;
            this.hmPack1.Source = m_HMLawService.GetPackageUrl();
            btnYearly.IsVisible = false;
            m_ReturnLink = ReturningLinkRoute.HOME;
            // This constructor hides the button until the delayed check decides; the
            // three-argument one does neither.
            StartTimer();
        }
        public PackagePage(List<Pack> packDetails, Object jalvaNo, string jURL)
        {
            InitializeComponent();
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);
            m_PackDetails = packDetails;
            m_DocumentUrl = jURL;

            var packageHTMLSources = new List<HtmlWebViewSource>()
            { new HtmlWebViewSource(), new HtmlWebViewSource()};
           packageHTMLSources[0].Html = m_PackDetails[0].Description;
            this.hmPack1.Source = m_HMLawService.GetPackageUrl();
        }
        #endregion



        #region EventHandlers
        private async void btnYearly_Clicked(object sender, System.EventArgs e)
        {
            string paymentVerb = "";
            string paymentUrl = "";
            string userName = "";

            if (btnYearly.ClassId == "LOGIN")
            {
                // The PACKAGE route and the pack list are passed to LoginPage. Removing this page
                // keeps it out of the back stack.
                await this.Navigation.PushAsync(new LoginPage(m_HMLawService, ReturningLinkRoute.PACKAGE, m_PackDetails));
                this.Navigation.RemovePage(this);
            }
            else
            {
                userName = m_HMSysService.GetLoggedInUserName();
                paymentVerb = m_HMSysService.GetPaymentVerb(userName, "HEADLINESYEARLY");
                paymentUrl = m_HMLawService.GetPayemntUrl(paymentVerb);
                // Both branches end with PaymentPage shown and this page off the stack, but on
                // Android this page is popped before the push.
                if (Device.RuntimePlatform != "Android")
                {
                    await this.Navigation.PushAsync(new PaymentPage(paymentUrl, m_HMLawService, m_DocumentUrl));
                    this.Navigation.RemovePage(this);
                }
                else
                {
                    this.Navigation.PopAsync();
                    await this.Navigation.PushAsync(new PaymentPage(paymentUrl, m_HMLawService, m_DocumentUrl));
                }
            }


        }

        private void btnMonthly_Clicked(object sender, System.EventArgs e)
        {
            string paymentVerb = "";
            string paymentUrl = "";
            string userName = "";

            userName = m_HMSysService.GetLoggedInUserName();
            paymentVerb = m_HMSysService.GetPaymentVerb(userName, "ValmeRiaMONTHLY");
            paymentUrl = m_HMLawService.GetPayemntUrl(paymentVerb);
            // Unlike the yearly handler, this leaves this page on the stack beneath PaymentPage.
            this.Navigation.PushAsync(new PaymentPage(paymentUrl, m_HMLawService, m_DocumentUrl));
        }
        #endregion
    }
}

/*
 * Loads a payment URL into a web view and shows a button once a loaded page's body contains
 * "Transaction Successful". Clicking it opens a JudgmentPage with the stored return URL, or just
 * closes this page when no return URL was given.
 */
using System;
using ValmeRia.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PaymentPage : ContentPage
    {
        JalvaNoService m_HMLawService;
        MDSystemService m_HMSysService = new MDSystemService();
        /// <summary>
        /// Empty means no return URL, which both handlers test for.
        /// </summary>
        string m_ReturnUrl = "";
        public PaymentPage(string url, Object jalvaNo)
        {
            InitializeComponent();
            // The object argument must be a JalvaNoService, or this cast throws.
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);
            hmCaroView.Source = url;
        }
        public PaymentPage(string url, Object jalvaNo, string returnURL)
        {
            InitializeComponent();
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);
            hmCaroView.Source = url;
            m_ReturnUrl = returnURL;
        }
        private async void hmCaroView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            // Runs after every navigation and reads the whole body HTML, so success is a plain
            // substring match.
            string result = await hmCaroView.EvaluateJavaScriptAsync("document.body.innerHTML");
            if (result != null)
            {
                if (result.IndexOf("Transaction Successful") >= 0)
                {
                    if (m_ReturnUrl == "")
                    {
                        btnSuccess.Text = "Back To Home";
                    }
                    btnSuccess.IsVisible = true;
                }
            }
        }

        async private void btnSuccess_Clicked(object sender, EventArgs e)
        {
            if (m_ReturnUrl != "")
            {
                // The new page is pushed before this one is removed, so going back skips the
                // finished payment.
                await Navigation.PushAsync(new JudgmentPage(m_ReturnUrl, m_HMLawService));
                Navigation.RemovePage(this);
            }
            else
            {
                Navigation.RemovePage(this);
            }
        }
    }
}

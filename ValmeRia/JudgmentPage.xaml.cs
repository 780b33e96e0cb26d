/*
 * Shows a web page in a WebView and, when opened with a positive document id in paid mode, fetches
 * and displays the logged-in user's print credits after each navigation, letting the user download
 * that document as a PDF. Both constructors cast the passed object to JalvaNoService and build an
 * MDSystemService from it. The Navigated handler sets m_PrintCredits, which the Print handler
 * reads, so a download needs a completed navigation first. On iOS the PDF-folder toolbar item is
 * removed and download alerts are skipped.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using ValmeRia.Services;

namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class JudgmentPage : ContentPage
    {
        MDSystemService m_HMSysService;
        JalvaNoService m_HMLawService;
        long m_LFDocId;
        int m_PrintCredits;

        public JudgmentPage(string url, object jalvaNo)
        {
            InitializeComponent();

            // Throws InvalidCastException if the caller passes anything other than a
            // JalvaNoService.
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);

            // Hide credit based controls for user fed LF url
            lblCredits.IsVisible = false;
            // Removes the second toolbar item by position, so this depends on the order of items
            // in the XAML and runs before the iOS removal below shifts positions.
            this.ToolbarItems.RemoveAt(1);

            if (Device.RuntimePlatform == Device.iOS)
            {
                this.ToolbarItems.Remove(toolbarPdfFolder);
            }

            hmCaroView.Source = url;
       }


        public JudgmentPage(string url, long lfDocId, object jalvaNo)
        {
            InitializeComponent();

            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);

            if (Device.RuntimePlatform == Device.iOS)
            {
                this.ToolbarItems.Remove(toolbarPdfFolder);
            }
            if (Device.RuntimePlatform == Device.iOS || Device.RuntimePlatform == Device.UWP)
            {
                lblCredits.HorizontalOptions = LayoutOptions.CenterAndExpand;
            }

            // A document id of zero or less means credits are never fetched in
            // hmCaroView_Navigated, so m_PrintCredits stays 0 and printing is refused.
            m_LFDocId = lfDocId;
            lblCredits.IsVisible = true;
            hmCaroView.Source = url;
        }


        void hmCaroView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            this.activityInd.IsVisible = true;
            this.activityInd.IsRunning = true;
        }


        async void hmCaroView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            string printCredits;
            string runmode;
            int newCredits;

            this.activityInd.IsRunning = false;
            this.activityInd.IsVisible = false;

            runmode = m_HMSysService.GetAppRunMode();
            if (runmode == AppConstants.APPMODE_PAID)
            {
                // Credits are fetched only for a positive document id; otherwise m_PrintCredits
                // keeps its previous value, which starts at 0.
                if (m_LFDocId > 0 && runmode == AppConstants.APPMODE_PAID)
                {
                    printCredits = await m_HMSysService.ApiGetPrintCredits(m_HMSysService.GetLoggedInUserName());
                    // A reply of "5" gives 5 credits; a non-numeric reply makes TryParse yield 0,
                    // which blocks printing, while the label still shows the raw text.
                    int.TryParse(printCredits, out newCredits);
                    m_PrintCredits = newCredits;
                    lblCredits.Text = printCredits + " Print Credits Available";
                }
            }
            else
            {
                // In any non-paid mode the count is forced to 0, so toolbarPrint_Clicked shows the
                // zero-credits alert.
                m_PrintCredits = 0;
            }
        }


        async void toolbarHome_Clicked(object sender, EventArgs e)
        {
            // Both branches replace this page with HomePage. Off Android the new page is pushed
            // first and this one removed after. On Android this page is popped, without awaiting,
            // before the push.
            if (Device.RuntimePlatform != Device.Android)
            {
                await Navigation.PushAsync(new HomePage(m_HMLawService));
                Navigation.RemovePage(this);
            }
            else
            {
                Navigation.PopAsync();
                await Navigation.PushAsync(new HomePage(m_HMLawService));
            }
        }


        void SetUIBusy(bool isDoingWork)
        {
            this.IsBusy = isDoingWork;
            this.activityInd.IsVisible = isDoingWork;
            this.activityInd.IsRunning = isDoingWork;
        }


        async void toolbarPrint_Clicked(object sender, EventArgs e)
        {
            string result;

            // The count is not decremented after a download here; it only changes when the next
            // navigation refreshes it.
            if (m_PrintCredits > 0)
            {
                SetUIBusy(true);
                this.stackDownload.IsVisible = true;
                result = await m_HMSysService.ApiDownloadPdf(m_LFDocId);
                this.stackDownload.IsVisible = false;
                SetUIBusy(false);

                if (Device.RuntimePlatform != Device.iOS)
                {
                    // Only the exact string "TRUE" counts as success; any other result shows the
                    // failure alert.
                    if (result == "TRUE")
                    {
                        DependencyService.Get<IMessage>().LongAlert("Saving PDF to Download folder.");
                    }
                    else
                    {
                        DependencyService.Get<IMessage>().LongAlert("Download failed. Please try again.");
                    }
                }

            }
            else
            {
                DependencyService.Get<IMessage>().ShortAlert("Zero print credits available.");
            }
        }

        void toolbarPdfFolder_Clicked(object sender, EventArgs e)
        {
            DependencyService.Get<IOpenAppService>().LaunchFileManager();
        }
    }
}

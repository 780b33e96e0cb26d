/*
 * Loads the app's help document into a web view and shows a spinning indicator while each page
 * loads, hiding it again once navigation finishes.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class HelpPage : ContentPage
    {
        public HelpPage()
        {
            InitializeComponent();
            // This must follow InitializeComponent, which creates the named controls.
            hmCaroView.Source = "https://www.helpdocs.example/megadigest/" + AppConstants.AppHelpFileName;
        }
        private  void hmCaroView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            activityInd.IsVisible = true;
            activityInd.IsRunning = true;
        }
        private void hmCaroView_Navigated(object sender, WebNavigatedEventArgs e)
        {
            activityInd.IsRunning = false;
            activityInd.IsVisible = false;
        }
    }
}

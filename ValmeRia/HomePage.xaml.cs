/*
 * The home screen shows the login state in its title and toolbar, sends taps on image buttons,
 * toolbar items and labels to other pages or outside actions, and downloads pricing packages
 * before it opens the package page. The constructor's single argument is kept as the
 * JalvaNoService that every pushed page receives, and it is also used to build an MDSystemService.
 * That service supplies the token, user name, service provider, logout, phone calls and the
 * package download. The login toolbar text set by SetLoginStatus also serves as the login state
 * that the login handler reads.
 */
using ValmeRia.Models;
using ValmeRia.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Drawing;
using Xamarin.Forms.Extended;
using HtmlAgilityPack;

using Xamarin.Essentials;

namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HomePage : ContentPage
    {
        private MDSystemService m_HMSysService;
        private JalvaNoService m_HMLawService;
        /// <summary>
        /// Replaced only by a successful FetchPackageDetails. Until the first success it is an
        /// empty list.
        /// </summary>
        private List<Pack> m_PackDetails = new List<Pack>();

        public HomePage(Object jalvaNo)
        {
            InitializeComponent();

            // The argument must be an JalvaNoService, or this cast throws. The same object is also
            // handed to MDSystemService.
            this.m_HMLawService = (JalvaNoService)jalvaNo;
            this.m_HMSysService = new MDSystemService(jalvaNo);

            // This must run after InitializeComponent and after the service is built, because it
            // writes toolbarLogin and Title and reads from m_HMSysService.
            SetLoginStatus();

            if (Device.RuntimePlatform == Device.iOS)
            {
                this.ToolbarItems.Remove(toolbarPdfFolder); // Remove PDF Folder item for iOS
            }

            // With caching turned off, the image is fetched again each time the page is built
            // rather than taken from the image cache.
            imgAdvt.Source = new UriImageSource { Uri = new Uri("https://www.publisher.example/megadigest/img/advt.jpg"),
                CachingEnabled = false };
            

        }


        // Sets the login status
        private void SetLoginStatus()
        {
            string loginInfo = this.m_HMSysService.GetAuthenticationToken();
            string userInfo = this.m_HMSysService.GetLoggedInUserFullName();

            // Only a non-empty token counts as logged in. Null or empty leaves the page in the
            // guest state.
            if(!string.IsNullOrEmpty(loginInfo))
            {
                string serviceProviderFromAuthToken = this.m_HMSysService.GetServiceProviderFromAuthToken();
                string serviceProvider = this.m_HMSysService.GetServiceProvider();

                // An empty provider from the token keeps the stored value. A different non-empty
                // one overwrites it, so later Service taps dial the token's provider. The token
                // value must not be null here, since Equals is called on it.
                if(serviceProviderFromAuthToken != "" && !serviceProviderFromAuthToken.Equals(serviceProvider))
                {
                    this.m_HMSysService.PersistServiceProvider(serviceProviderFromAuthToken);
                }

                // toolbarLogin_Clicked compares against "Login", so these two strings decide what
                // the next tap on this item does.
                toolbarLogin.Text = "Log Out";
                Title = "Hi! " + userInfo;
            }
            else
            {
                toolbarLogin.Text = "Login";
                Title = "Hi! Guest";
            }
            
        }

        // Handles navigation for the app buttons
        async void ImageButton_Clicked(System.Object sender, System.EventArgs e)
        {
            // The sender must be an ImageButton or the cast throws. Its ClassId picks the
            // destination, and resetting Scale undoes the 0.8 shrink set in ImageButton_Pressed.
            ImageButton _imgButton = (ImageButton)sender;
            _imgButton.Scale = 1;
            string _appName = _imgButton.ClassId;
            string _packageNameUri = "";


            switch (_appName)
            {
                case "headlines":
                    // Outside Android, the page pops to root and then also removes itself from the
                    // stack. On Android it only pops to root.
                    if (Device.RuntimePlatform != "Android") // Code for iOS/UWP to refresh headlines
                    {
                        await Navigation.PopToRootAsync();
                        Navigation.RemovePage(this);
                    }
                    else // Code for Android to refresh headlines
                    {
                        await Navigation.PopToRootAsync();
                    }
                    break;
                case "articles":
                    _packageNameUri = "https://blog.publisher.example/blog-right-sidebar/";
                    if (Device.RuntimePlatform != "Android")
                    {
                        await Navigation.PushAsync(new JudgmentPage(_packageNameUri, m_HMLawService));
                    }
                    else
                    {
                        await Navigation.PushAsync(new JudgmentPage(_packageNameUri, m_HMLawService));
                    }
                    break;
                case "bareacts":
                    if (Device.RuntimePlatform != "Android")
                    {
                        await Navigation.PushAsync(new BareActPage(m_HMLawService));
                    }
                    else
                    {
                        await Navigation.PushAsync(new BareActPage(m_HMLawService));
                    }
                    break;
                case "totaldigest":
                    if (Device.RuntimePlatform != "Android")
                    {
                        await Navigation.PushAsync(new TotalDigestPage(m_HMLawService));
                    }
                    else
                    {
                        await Navigation.PushAsync(new TotalDigestPage(m_HMLawService));
                    }
                    break;
                case "backtoschool":
                    if (Device.RuntimePlatform != "Android")
                    {
                        await Navigation.PushAsync(new BTSPage(m_HMLawService));
                    }
                    else
                    {
                        await Navigation.PushAsync(new BTSPage(m_HMLawService));
                    }
                    break;
                case "favorites":
                    if (Device.RuntimePlatform != "Android")
                    {
                        await Navigation.PushAsync(new FavoritesPage(m_HMLawService));
                    }
                    else
                    {
                        await Navigation.PushAsync(new FavoritesPage(m_HMLawService));
                    }
                    break;
                case "currenttopics":
                    _packageNameUri = "https://blog.publisher.example/current-topics";
                    if (Device.RuntimePlatform != "Android")
                    {
                        await Navigation.PushAsync(new JudgmentPage(_packageNameUri, m_HMLawService));
                    }
                    else
                    {
                        await Navigation.PushAsync(new JudgmentPage(_packageNameUri, m_HMLawService));
                    }
                    break;
                case "megadigest":
                    // On Android the value is a package id and on iOS a store address. On any
                    // other platform it stays empty and is still passed to Launch, whose
                    // implementation decides how to open it.
                    if (Device.RuntimePlatform == Device.Android)
                    _packageNameUri = "com.example.megadigest";

                    else if (Device.RuntimePlatform == Device.iOS)
                        _packageNameUri = "https://apps.apple.com/us/app/mega-digest-of-indian-law/id1539908392";
                    if (Device.RuntimePlatform != "Android")
                    {
                        DependencyService.Get<IOpenAppService>().Launch(_packageNameUri); // Code for iOS/UWP Goes here...
                        break;
                    }
                    DependencyService.Get<IOpenAppService>().Launch(_packageNameUri); // Code for Android Goes here
                    break;
                case "jalvano":
                    _packageNameUri = "https://www.publisher.example/";
                    if (Device.RuntimePlatform != "Android") // Code for iOS/UWP Goes here...
                    {
                        await Navigation.PushAsync(new JudgmentPage(_packageNameUri, m_HMLawService));
                    }
                    else// Code for Android Goes here
                    {
                        await Navigation.PushAsync(new JudgmentPage(_packageNameUri, m_HMLawService));
                    }

                    break;
                // A ClassId not listed above does nothing.
                default:
                    break;

            } // Ended Switch

        } // Ended ImageButton_Clicked

        // Scales down the pressed Image Button
        private void ImageButton_Pressed(System.Object sender, System.EventArgs e)
        {
            ((ImageButton)sender).Scale = 0.8;
        }

        /// <summary>
        /// This does nothing. The scale is restored either by ImageButton_Clicked or by scrolling.
        /// </summary>
        private void ImageButton_Released(System.Object sender, System.EventArgs e)
        {
           
        }

        // When view is scrolled, unscales the image to normal
        private void scrView_Scrolled(System.Object sender, Xamarin.Forms.ScrolledEventArgs e)
        {
            // Every child of gridCourts is cast to ImageButton, so any other kind of view in that
            // grid makes this throw. Resetting here keeps a button that was pressed and then
            // scrolled away from, with no click, from staying at 0.8.
            foreach (View _view in gridCourts.Children)
            {
                var _courtImageBtn = (ImageButton)_view;
                _courtImageBtn.Scale = 1;
            }
        }

        // Opens the service page
        async void toolbarService_Clicked(System.Object sender, System.EventArgs e)
        {
            if (Device.RuntimePlatform != "Android")
            {
                await Navigation.PushAsync(new ServicePage(m_HMLawService));
            }
            else
            {
                await Navigation.PushAsync(new ServicePage(m_HMLawService));
            }
        }
        #region loginCommand
        async void toolbarLogin_Clicked(object sender, EventArgs e)
        {
            if (toolbarLogin.Text == "Login")
            {
                // The top page is popped before the login page is pushed with route HOME, so login
                // replaces it instead of stacking on top.
                Navigation.PopAsync();
                await Navigation.PushAsync(new LoginPage(this.m_HMLawService, ReturningLinkRoute.HOME));
            }
            else
            {
                // SetLoginStatus then rebuilds the title and toolbar text from whatever the
                // service reports after logout.
                this.m_HMSysService.LogOutUser();
                SetLoginStatus();
            }
        }
        #endregion

        // Opens the Reprints page, or the login page for guests
        async void toolbarReprints_Clicked(object sender, EventArgs e)
        {
            // Access is decided by IsUserAuthenticated, not by the token check that SetLoginStatus
            // uses.
            if (this.m_HMSysService.IsUserAuthenticated())
            {
                if (Device.RuntimePlatform != "Android")
                {
                    await Navigation.PushAsync(new ReprintPage(m_HMLawService));
                }
                else {
                    await Navigation.PushAsync(new ReprintPage(m_HMLawService));
                }
            }
            else
            {
                // Outside Android, login is pushed first and this page is then removed. On Android
                // the top page is popped before the push.
                if (Device.RuntimePlatform != "Android")
                {
                    await Navigation.PushAsync(new LoginPage(this.m_HMLawService, ReturningLinkRoute.HOME));
                    Navigation.RemovePage(this);
                }
                else
                {
                    Navigation.PopAsync();
                    await Navigation.PushAsync(new LoginPage(this.m_HMLawService, ReturningLinkRoute.HOME));
                }
            }
        }

        // Opens the WhatsApp support chat
        async void imgWhatsapp_Clicked(Object sender, System.EventArgs e)
        {
            string uri = "https://wa.me/message/PLACEHOLDER";

            if (Device.RuntimePlatform != "Android")
            {
                await Browser.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
            }
            else
            {
                await Browser.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
            }
        }

        // Opens the file manager
        private void toolbarPdfFolder_Clicked(object sender, EventArgs e)
        {
            // The toolbar item is removed on iOS in the constructor, so this only runs on the
            // other platforms.
            DependencyService.Get<IOpenAppService>().LaunchFileManager();
        }

        // Handles taps on the Pricing, Help, Service and Helpline labels
        async void TapGestureRecognizerExtra_Tapped(object sender, EventArgs e)
        {
            // A sender that is not a Label gives null here, and reading its ClassId then throws.
            var _labelClicked = sender as Label; // Get the clicked label


            if (_labelClicked.ClassId == "Pricing")
            {
                // PackagePage gets m_PackDetails whether or not the fetch succeeded. After a
                // failure it holds the list from an earlier success, or an empty list.
                await this.FetchPackageDetails();
                await Navigation.PushAsync(new PackagePage(m_PackDetails, this.m_HMLawService));
            }
            else if (_labelClicked.ClassId == "Purchase")
            {
                // Do Nothing
            }
            else if (_labelClicked.ClassId == "Help")
            {
                await Navigation.PushAsync(new HelpPage());
            }
            else if (_labelClicked.ClassId == "Service")
            {
                string serviceProvider = this.m_HMSysService.GetServiceProvider();

                // An empty stored provider falls back to the fixed helpline number. Any other
                // value, including null, is dialled as is.
                if (serviceProvider == "")
                    this.m_HMSysService.PlacePhoneCall("+915550100100");
                else
                    this.m_HMSysService.PlacePhoneCall(serviceProvider);
            }
            else if (_labelClicked.ClassId == "Helpline")
            {
                this.m_HMSysService.PlacePhoneCall("+915550100100");
            }
            
        }

        #region phonecallModification
        /// <summary>
        /// Opens the device dialer through Xamarin.Essentials. Every exception is caught and
        /// ignored, so this method never throws to its caller.
        /// </summary>
        public void PlacePhoneCall(string number)
        {

            try
            {
                PhoneDialer.Open(number);
            }
            catch (ArgumentNullException anEx)
            {
                // Number was null or white space
            }
            catch (FeatureNotSupportedException ex)
            {
                // Phone Dialer is not supported on this device.
            }
            catch (Exception ex)
            {
                // Other error has occurred.
            }
        }
        #endregion
        /// <summary>
        /// Downloads the package list as text, parses it into Pack objects in m_PackDetails and
        /// returns true. If the service reports one of its two error strings, it shows an alert and
        /// returns false, leaving the earlier list in place.
        /// </summary>
        private async Task<bool> FetchPackageDetails()
        {
            string _packageDetails = "";

            // Records end with "-END_OF_RECORD-" plus CRLF, and fields inside a record are split
            // by "-END_FIELD-". For example, "12-END_FIELD-Gold-END_OF_RECORD-\r\n" yields one
            // Pack with id 12 and name "Gold".
            string[] _rowSeparator = { "-END_OF_RECORD-\r\n" };
            string[] _fieldSeparator = { "-END_FIELD-" };
            long _id = 0;
            string _name = "";


            // Show Activity Indicator 
            activityInd.IsVisible = true;
            // The indicator is shown before the network call and hidden again on each return path
            // below.
            activityInd.IsRunning = true;


            _packageDetails = await this.m_HMSysService.ApiFetchPackageDetails();

            // The error strings must match exactly. A null result from the service would throw
            // here.
            if (_packageDetails.ToString().Equals("ERRORNET"))
            {
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;
                await DisplayAlert("Headlines", "No Internet", "OK");
                return false;
            }
            else if (_packageDetails.ToString().Equals("ERROR"))
            {
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;
                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                return false;
            }

            // RemoveEmptyEntries drops the empty piece after the final record separator, so the
            // text's trailing CRLF adds no extra record.
            string[] records = _packageDetails.Split(_rowSeparator, StringSplitOptions.RemoveEmptyEntries);

            // A new list is created instead of clearing the old one, so a PackagePage that already
            // holds the earlier list is not changed.
            m_PackDetails = new List<Pack>();

            foreach (string packStr in records)
            {
                string[] fields = packStr.Split(_fieldSeparator, StringSplitOptions.RemoveEmptyEntries);

                // A record without exactly two non-empty fields still adds a Pack with id 0 and
                // name "Unknown", so the record count stays the same.
                if (fields.Length == 2)
                {
                    // TryParse sets _id to 0 when the text is not a valid long. For example, "abc"
                    // yields a Pack with id 0 and the given name.
                    long.TryParse(fields[0], out _id);
                    _name = fields[1];
                    m_PackDetails.Add(new Pack(_id, _name));

                }
                else
                {
                    m_PackDetails.Add(new Pack(0, "Unknown"));
                }
            } // End for each to retrieve data


            // This is reached only after all records have been added, so the indicator stays
            // visible while parsing runs.
            activityInd.IsVisible = false;
            activityInd.IsRunning = false;

            return true;
        }
    } // Ended HomePage
} // Ended ValmeRia

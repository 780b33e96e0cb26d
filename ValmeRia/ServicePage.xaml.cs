/*
 * Shows the publisher's contact details and links, plus a service-provider panel whose layout
 * depends on whether a provider is already stored. If one is stored, the constructor loads it into
 * m_ServiceProvider, locks the entry field, hides the save form and starts a one-shot timer that
 * fetches the provider's name and image. If none is stored, the save form is shown, and
 * btnSave_Clicked checks the entered provider with the server, sends it with the user's mobile
 * number, then stores it locally. m_ServiceProvider is shared by the timer, the name lookup and
 * the dealer-call button, and it is set only in the constructor. The other handlers open fixed web
 * pages, a chat link or phone calls.
 */
using ValmeRia.Services;
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ServicePage : ContentPage
    {
        JalvaNoService m_HMLawService;
        MDSystemService m_HMSysService;
        /// <summary>
        /// Stays empty unless the constructor finds a stored provider, and that is how
        /// imgCallDealer_Clicked knows whether a call can be placed.
        /// </summary>
        string m_ServiceProvider = "";
        public ServicePage(Object jalvaNo)
        {
            InitializeComponent();
            // The constructor argument must be a JalvaNoService; any other type makes this cast
            // throw before the page is built.
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);
            txtAddress.Text = "Example Publishers Pvt. Ltd.\r\n12 Sample Street,\r\nSample City - 000 000\r\nPhone: +91 9000000001";
            txtWeb.Text = "Publisher.example";
            txtLFL.Text = "Cases.example";
            txtBareAct.Text = "Acts.example";
            txtBlog.Text = "Blog.example";
            lblVersion.Text = "Ver " + AppConstants.AppVersion;
            if (m_HMSysService.ServiceProviderExists() == true)
            {
                m_ServiceProvider = m_HMSysService.GetServiceProvider();
                txtLocalService.Text = m_ServiceProvider.Trim();
                txtLocalService.IsEnabled = false;
                btnSave.IsVisible = false;
                stackUserMobile.IsVisible = false;
                lblUserMobile.IsVisible = false;
                stackDealerImage.IsVisible = true;
                imgDealer.Aspect = Aspect.Fill;
                imgDealer.HorizontalOptions = LayoutOptions.Center;
                imgDealer.VerticalOptions = LayoutOptions.Center;
                imgDealer.BackgroundColor = Color.Transparent;
                StartTimer();
            }
            else
            {
                imgCallDealer.IsVisible = false;
                stackDealerImage.IsVisible =  false;
                lblDealerName.IsVisible = false;
                btnSave.IsVisible = true;
                stackUserMobile.IsVisible = true;
                lblUserMobile.IsVisible = true;
                // The negative top margin pulls the entry field up, since the dealer image and
                // name above it are hidden in this layout.
                txtLocalService.Margin = new Thickness(20, -15,0,0);
            }
        }
        public void StartTimer()
        {
            // The callback returns false, so it runs only once, two seconds after the page is
            // constructed, and posts its work to the main thread before touching controls.
            Device.StartTimer(new TimeSpan(0, 0, 2), () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // GetServiceProviderName is not awaited, so the image request starts straight
                    // away and the name label fills in whenever the lookup finishes.
                    GetServiceProviderName();
                    imgDealer.Source = new UriImageSource
                    {
                        Uri = new Uri("https://www.cases.example/megadigest/dealer/" + m_ServiceProvider.Trim() + ".jpg"),
                        CachingEnabled = false
                    };

                });
                return false; // True = Repeat again, False = Stop the timer  
            });
        }
        public async void GetServiceProviderName()
        {
            // Uses the provider code loaded in the constructor and writes whatever string the
            // lookup returns into the label.
            lblDealerName.Text = await m_HMSysService.ApiGetServiceProviderName(m_ServiceProvider);
        }

        async void btnSave_Clicked(object sender, EventArgs e)
        {
            // Does nothing when a provider is already stored.
            if (m_HMSysService.ServiceProviderExists() == false)
            {
                // Both the provider code and the mobile number must be non-blank after trimming,
                // or only an alert is shown.
                if ((txtLocalService.Text.Trim() != "") && (txtUserMobile.Text.Trim() != ""))
                {
                    if (await m_HMSysService.ApiVerifyServiceProvider(txtLocalService.Text.Trim()))
                    {
                        // The country code is prepended with no separator, so a code of 44 and a
                        // number of 7700 become 447700.
                        String strMobile = txtCC.Text.Trim() + txtUserMobile.Text.Trim();
                        // Saving on the server comes after verification, and the local persist
                        // only runs if the server save returns true, so a failed request leaves
                        // nothing stored on the device.
                        if (await m_HMSysService.ApiSaveServiceProviderInterim(txtLocalService.Text.Trim(), strMobile))
                        {
                            m_HMSysService.PersistServiceProvider(txtLocalService.Text.Trim());
                            DependencyService.Get<IMessage>().ShortAlert("Service Provider Saved ");
                        }
                        else
                        {
                            DependencyService.Get<IMessage>().ShortAlert("Server is busy");
                        }
                    }
                    else
                    {
                        DependencyService.Get<IMessage>().ShortAlert("Invalid service provider");
                    }
                }
                else
                {
                    DependencyService.Get<IMessage>().ShortAlert("Service provider or user mobile is blank");
                }
            }
        }

        async void TapGestureRecognizerWeb_Tapped(object sender, EventArgs e)
        {
            await Browser.OpenAsync("http://www.publisher.example", BrowserLaunchMode.SystemPreferred);
        }

        async void TapGestureRecognizerLFL_Tapped(object sender, EventArgs e)
        {
            await Browser.OpenAsync("https://www.cases.example", BrowserLaunchMode.SystemPreferred);
        }
        async void TapGestureRecognizerBareAct_Tapped(object sender, EventArgs e)
        {
            await Browser.OpenAsync("http://www.acts.example", BrowserLaunchMode.SystemPreferred);
        }
        async void TapGestureRecognizerBlog_Tapped(object sender, EventArgs e)
        {
            await Browser.OpenAsync("https://blog.example", BrowserLaunchMode.SystemPreferred);
        }
 
        async void TapGestureRecognizerLic_Tapped(object sender, EventArgs e)
        {
            await Browser.OpenAsync("https://www.cases.example/termsapp.html", BrowserLaunchMode.SystemPreferred);
        }

        void imgCallDealer_Clicked(object sender, EventArgs e)
        {
            // Calls only when a provider was loaded at construction; otherwise the tap is ignored.
            if (m_ServiceProvider != "")
            {
                m_HMSysService.PlacePhoneCall(m_ServiceProvider);
            }
        }

        void imgCallUs_Clicked(object sender, EventArgs e)
        {
            m_HMSysService.PlacePhoneCall("+919000000001");
        }

        async void imgWhatsapp_Clicked(object sender, EventArgs e)
        {
            String uri = "https://wa.me/message/EXAMPLE0000";
            if (Device.RuntimePlatform == "Android")
            {
                await Browser.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
            }
            else
            {
                await Browser.OpenAsync(uri, BrowserLaunchMode.SystemPreferred);
            }
        }
    }
}

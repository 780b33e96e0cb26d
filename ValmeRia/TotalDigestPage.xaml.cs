/*
 * Shows a list of trending headlines that grows page by page as the user scrolls, and lets the
 * user share a headline or open its full text. One second after construction a timer loads the
 * first page, then the infinite-scroll collection asks for more pages while the last page was full
 * and fewer than 200 items are loaded. Each server reply is a delimited text block that is parsed
 * into Headnote objects in the shared m_HeadNotes buffer, which every parse clears first. Opening
 * a full text asks the server for the app mode and, in paid mode, checks the token and licence
 * before showing the document, the login page or the package page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using System.Collections.Generic;
using System.Net.Http;
using Xamarin.Forms.Extended;
using System.Collections.ObjectModel;
using ValmeRia.Models;
using ValmeRia.Services;

namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class TotalDigestPage : ContentPage
    {
        bool _isFetching;
        string m_SelectedCourt = "";
        int m_Matches = 0;
        int m_PageInit = 1;
        int m_TotalPages = 1;
        int m_PagePrevious = 1;
        int m_PageNext = 1;
        string m_HitContent;
        string m_VerbNext = "";
        string m_VerbPrev = "";

        bool m_PageNextVisible;
        bool m_PagePreviousVisible;
        /// <summary>
        /// Scratch buffer shared by both parsers; it holds only the most recently parsed page, and
        /// OnCanLoadMore reads its count to decide whether another page may exist.
        /// </summary>
        ObservableCollection<Headnote> m_HeadNotes = new ObservableCollection<Headnote>();
        
        List<string> m_StarRating = new List<string>();
        string m_DocumentUrl = "";
        long m_LFDocId = 0;
        
        /// <summary>
        /// Filled by FetchPackageDetails and handed to PackagePage; entries are appended and never
        /// cleared here, so each call adds to what earlier calls added.
        /// </summary>
        List<Pack> m_PackDetails = new List<Pack>();
        int m_HeadNoteIndex = 0;
        MDSystemService m_HMSysService;
        JalvaNoService m_HMLawService;
        string m_JudgmentUrl = "";
        IDictionary<string, object> m_AppProperties;
        
        /// <summary>
        /// Raises PropertyChanged so that the footer, the activity indicator and the scroll
        /// behavior's IsLoadingMore, all bound to this property in the constructor, follow it.
        /// </summary>
        public bool IsFetching
        {
            get { return _isFetching; }
            set
            {
                _isFetching = value;
                OnPropertyChanged("IsFetching");
            }
        }
        public InfiniteScrollCollection<Headnote> HeadlinesItems { get; }

        //--------------------------------------------
        public TotalDigestPage(object jalvaNo)
        {
            InitializeComponent();

            // The argument must be a JalvaNoService, or the cast throws; the system service is
            // built on top of it.
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);

            m_AppProperties = Xamarin.Forms.Application.Current.Properties;

            HeadlinesItems = new InfiniteScrollCollection<Headnote>
            {
                OnLoadMore = async () =>
                {
                    IsFetching = true;
                    int curCount = HeadlinesItems.Count;

                    // Pages are taken as 20 items each, so with 40 items loaded 40 / 20 + 1 asks
                    // for page 3.
                    int nextPage = curCount / 20;
                    nextPage += 1;
                    m_HitContent = await m_HMSysService.ApiFetchTrendingPage(nextPage);

                    
                    SetUIBusy(false);
                    IsFetching = false;

                    // The service reports failures as the sentinel strings "ERRORNET" (no
                    // connection) and "ERROR" (server problem) instead of throwing, so these are
                    // tested before any parsing.
                    if (m_HitContent.ToString().Equals("ERRORNET"))
                    {
                        await DisplayAlert("Headlines", "No Internet", "OK");
                        return null;
                    }
                    else  if (m_HitContent.ToString().Equals("ERROR"))
                    {
                        await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                        return null;
                    }

                    ObservableCollection<Headnote> hitChunk = await FillPageBucketsInfinite(m_HitContent);
                    IsFetching = false;
                    return hitChunk;
                },
                OnCanLoadMore = () =>
                {
                    // Paging stops at 200 items (ten pages of 20) or as soon as the last parsed
                    // page held fewer or more than 20 records, which marks it as the final page.
                    return HeadlinesItems.Count < 200 && m_HeadNotes.Count == 20;
                }
            };

            this.gridFooter.BindingContext = this;
            this.activityInd.BindingContext = this;

            this.gridFooter.SetBinding(IsVisibleProperty, new Binding("IsFetching"));
            this.activityInd.SetBinding(IsVisibleProperty, new Binding("IsFetching"));


            // The behavior reads IsLoadingMore from IsFetching, so a load already in progress
            // keeps it from requesting another page.
            InfiniteScrollBehavior infiniteScrollBehavior = new InfiniteScrollBehavior();
            infiniteScrollBehavior.BindingContext = this;
            infiniteScrollBehavior.SetBinding(InfiniteScrollBehavior.IsLoadingMoreProperty,
                "IsFetching");

            this.lstHeadlines.Behaviors.Add(infiniteScrollBehavior);
            
            this.StartTimer();

        }
        //--------------------------------------------

        public void StartTimer()
        {
            // The callback returns false, so the timer fires only once: the first page loads one
            // second after construction, on the main thread because it touches UI elements.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    // Interact with UI elements 

                    IsFetching = true;
                    SetUIBusy(true);

                    LoadHeadlinesInfinite();

                });

                return false; // runs again, or false to stop  
            });
        }


        //--------------------------------------------

        public async void LoadHeadlinesInfinite()
        {
            // Loads page 1 and binds the list to HeadlinesItems only after that page is added;
            // OnLoadMore then continues from page 2 because 20 / 20 + 1 is 2.
            m_HitContent = await m_HMSysService.ApiFetchTrendingPage(1);


            // The busy state is cleared before the reply is checked, so it also ends when an error
            // alert is shown.
            SetUIBusy(false);
            IsFetching = false;

            if (m_HitContent.ToString().Equals("ERRORNET"))
            {
                await DisplayAlert("Headlines", "No Internet", "OK");
                return;
            }
            else if (m_HitContent.ToString().Equals("ERROR"))
            {
                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                return;
            }

            ObservableCollection<Headnote> hitChunk = await FillPageBucketsInfinite(m_HitContent);
            HeadlinesItems.AddRange(hitChunk);
            
            this.lstHeadlines.BindingContext = this;
            this.lstHeadlines.SetBinding(ListView.ItemsSourceProperty, "HeadlinesItems");


        }

        //--------------------------------------------
        public async void LoadHeadlines(int pageNo)
        {
            // Parses whatever m_HitContent already holds from the last fetch; no request is made
            // here.
            FillPageBuckets(m_HitContent);

        }
        //--------------------------------------------

        public async void LoadHeadlines()
        {
            // Uses the articles endpoint rather than the trending one and shows the result through
            // FillPageBuckets.
            m_HitContent = await m_HMSysService.ApiFetchArticlesPage(1);
            FillPageBuckets(m_HitContent);

        }

        //--------------------------------------------
        private async void FillPageBuckets(string hitResult)
        {
            // Replies are records ended by "-END_OF_RECORD-" plus CRLF, each split into fields by
            // "-END_FIELD-"; the first field of a headline record is further split on colons.
            string[] sep = { "-END_OF_RECORD-\r\n" };
            string[] sep2 = { "-END_FIELD-" };
            string[] sep3 = new string[] { ":" };

            string[] records = hitResult.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            m_HeadNotes.Clear();


            for (int m = 0; m < records.Length; m++)
            {
                int starRating = 0;
                int lfDocId = 0;

                string[] fields = records[m].Split(sep2, StringSplitOptions.RemoveEmptyEntries);

                // With exactly two fields, the first holds three colon-separated parts. For
                // "12:4:987" and "Text" this builds Headnote("12", "Text", 987, 4); a failed
                // TryParse leaves 0, and fewer than three parts throws.
                if (fields.Length == 2) //skipping pagenumber
                {
                    string[] parts = fields[0].Split(sep3, StringSplitOptions.RemoveEmptyEntries);
                    int.TryParse(parts[1].Trim(), out starRating);
                    int.TryParse(parts[2].Trim(), out lfDocId);
                    m_HeadNotes.Add(new Headnote(parts[0], fields[1], lfDocId, starRating));
                }
                else
                {
                    // Any other record, such as the page-number record, becomes a placeholder
                    // Headnote with id "0" and sets m_Matches to 1.
                    m_HeadNotes.Add(new Headnote("0", fields[0], 0, 0));
                    m_Matches = 1;
                }

            }
            	
            // Sets ItemsSource directly to the shared buffer, replacing the HeadlinesItems binding
            // that LoadHeadlinesInfinite sets.
            this.lstHeadlines.ItemsSource = m_HeadNotes;
        }
        //--------------------------------------------

        private async Task<ObservableCollection<Headnote>> FillPageBucketsInfinite(string hitResult)
        {
            string[] sep = { "-END_OF_RECORD-\r\n" };
            string[] sep2 = { "-END_FIELD-" };
            string[] sep3 = new string[] { ":" };

            string[] records = hitResult.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            m_HeadNotes.Clear();

            for (int m = 0; m < records.Length; m++)
            {
                string[] fields = records[m].Split(sep2, StringSplitOptions.RemoveEmptyEntries);

                // A record with five or more fields is a headline: field 0 is the headline id,
                // field 1 the document id, field 2 the text and field 4 the publish date.
                // Non-numeric ids make Convert.ToInt64 throw.
                if (fields.Length >= 5) //skipping pagenumber
                {
                    long headlineId = Convert.ToInt64(fields[0]);
                    long lfDocId = Convert.ToInt64(fields[1]);
                    Color bkgrdColor = ColorConverters.FromHex("#FFFFFF");

                    string publishDate = fields[4].Trim();
                    bool shareVisible = true;
                    bool favoriteVisible = false;
                    bool fullTextVisible = true;
                    bool showInList = true;


                    // Shading alternates on the raw record index m, which also counts non-headline
                    // records, so those records shift the pattern.
                    if (m % 2 != 0) //even
                        bkgrdColor = ColorConverters.FromHex("#DDE8F9");
                    else
                        bkgrdColor = ColorConverters.FromHex("#F3F7FD");

                    m_HeadNotes.Add(new Headnote
                    {
                        HeadnoteText = fields[2],
                        HeadlineId = headlineId,
                        LFDocId = lfDocId,
                        BackgroundColor = bkgrdColor,
                        ShareVisible = shareVisible,
                        FavoriteVisible = favoriteVisible,
                        FullTextVisible = fullTextVisible,
                        ShowInList = showInList,
                        PublishDate = publishDate

                    });
                }
                else
                {
                    // Records with fewer than five fields are added as placeholder headnotes with
                    // id "0", so they also count toward the 20 that OnCanLoadMore checks.
                    m_HeadNotes.Add(new Headnote("0", fields[0], 0, 0));

                    m_Matches = 1;
                }

            }
            

            // Returns the shared buffer itself, which the next parse clears.
            return m_HeadNotes;
        }

        //--------------------------------------------
        private void ImageButton_Clicked(object sender, EventArgs e)
        {
            ImageButton btn = (ImageButton)sender;
            string id = btn.ClassId;
        }
        //--------------------------------------------

        private async void TapGestureRecognizerShare_Tapped(object sender, EventArgs e) //async Task
        {
            // The tapped label's ClassId carries the HeadlineId as text; the first loaded headline
            // with that id supplies the text, URL and document id.
            Label lbl = (Label)sender;
            string id = lbl.ClassId;
            string msg = "";
            string plainText = "";
            string url = "";
            string footer = "";

            foreach (Headnote hn in HeadlinesItems.Where(h => h.HeadlineId.ToString() == id))
            {
                msg = hn.HeadnoteText;
                url = hn.DocURL;
                footer = "JalvaNo DocId # " + hn.LFDocId.ToString();
                break;

            }

            // The headline text is HTML, so HtmlAgilityPack reduces it to its inner text before
            // sharing; if no headline matched, msg is empty and only the header line and line
            // breaks are sent.
            HtmlAgilityPack.HtmlDocument htmlDoc = new HtmlAgilityPack.HtmlDocument();
            htmlDoc.LoadHtml(msg);
            plainText = htmlDoc.DocumentNode.InnerText;

            msg = "JalvaNo Headlines \r\n" + plainText + "\r\n" + url + "\r\n"  + footer;
            await ShareText(msg);
        }


        //--------------------------------------------
        public async Task ShareText(string text)
        {
            // Opens the platform share sheet from Xamarin.Essentials with the composed text.
            await Share.RequestAsync(new ShareTextRequest
            {
                Text = text,
                Title = "Share Headline"
            });
        }
        //--------------------------------------------

        private void lstHeadlines_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var hl = (Headnote)e.Item;
        }


        #region Private Methods
        //--------------------------------------------

        private void TapGestureRecognizerFullText_Tapped(object sender, EventArgs e) //async Task
        {
            Label lbl = (Label)sender;
            string id = lbl.ClassId;
            // ClassId must hold a numeric document id or long.Parse throws; it is also stored in
            // m_LFDocId because ApiShowDocument reads it from there.
            long lfDocId = long.Parse(id);
            m_LFDocId = lfDocId;
            DisplayFullText(lfDocId);

        }
        //--------------------------------------------

        private async void DisplayFullText(long lfDocId)
        {
            string fetchKey = "";
            string judgmentVerb = "";
            string token = "";


            // For document id 42 the fetch key is "(BS42):Record"; the service turns it, with the
            // current m_PageNext, into the verb from which the judgment URL is built.
            fetchKey = "(BS" + lfDocId.ToString() + "):Record";
            judgmentVerb = m_HMSysService.MakeEncryptedVerb(fetchKey, m_PageNext, LfQueryType.Docid, 0, 0, "R", "MEGADIG", 0, "F", "FAPI");

            
            m_DocumentUrl = m_HMLawService.GetJudgmentUrl(judgmentVerb);
            SetUIBusy(true);
            // The mode is read from the server on every tap and persisted before it is used; a
            // mode that is neither free nor paid shows nothing and only clears the busy state.
            string appMode = await m_HMSysService.ApiGetAppMode();
            m_HMSysService.PersistAppMode(appMode);

            if (appMode == AppConstants.APPMODE_FREE)
            {
                ApiShowDocument(m_DocumentUrl);
            }
            else if (appMode == AppConstants.APPMODE_PAID)
            {
                token = m_HMSysService.GetAuthenticationToken();

                //check authentication
                if (await m_HMSysService.ApiVerifyToken(token))
                {
                    //check license
                    if (await m_HMSysService.ApiVerifyUserLicense(token))
                    {
                        ApiShowDocument(m_DocumentUrl);
                    }
                    else  //State 3/3 - Registered User not Paid
                    {
                        // The bool result is not checked, so PackagePage opens even after a fetch
                        // error, with whatever m_PackDetails already holds.
                        await FetchPackageDetails();
                        await Navigation.PushAsync(new PackagePage(m_PackDetails, m_HMLawService,
                            m_DocumentUrl));
                    }

                }
                else
                {
                    await Navigation.PushAsync(new LoginPage(m_HMLawService, m_DocumentUrl));
                }
            }
            // Runs after any awaited navigation has finished, so the indicator stays on until the
            // next page is pushed.
            SetUIBusy(false);


        }
        //--------------------------------------------
        private void ApiShowDocument(string docUrl)
        {
            // The push is not awaited, and the document id comes from m_LFDocId as set by the last
            // full-text tap.
            Navigation.PushAsync(new JudgmentPage(docUrl, m_LFDocId, m_HMLawService));
        }

        //--------------------------------------------

        private async void toolbarHome_Clicked(object sender, EventArgs e)
        {
            // Both branches end with HomePage in place of this page: other platforms push first
            // and then remove this page, while Android pops first without awaiting and then
            // pushes.
            if (Device.RuntimePlatform != Device.Android)
            {
                await Navigation.PushAsync(new HomePage(m_HMLawService), true);
                Navigation.RemovePage(this);
            }
            else //Android
            {
                Navigation.PopAsync(true);
                await Navigation.PushAsync(new HomePage(m_HMLawService), true);
            }

        }
        //--------------------------------------------

        private async Task<bool> FetchPackageDetails()
        {
            string packDetails = "";
            string packName = "";
            long packId = 0;
            string[] sep = { "-END_OF_RECORD-\r\n" };
            string[] sep2 = { "-END_FIELD-" };
            string[] records;
            string[] fields;

            // This method drives the indicator directly rather than through SetUIBusy and hides it
            // on every return path.
            this.activityInd.IsVisible = true;
            this.activityInd.IsRunning = true;

            packDetails = await m_HMSysService.ApiFetchPackageDetails();

            if (packDetails.ToString().Equals("ERRORNET"))
            {
                this.activityInd.IsVisible = false;
                this.activityInd.IsRunning = false;

                await DisplayAlert("Headlines", "No Internet", "OK");
                return false;
            }
            else if (packDetails.ToString().Equals("ERROR"))
            {
                this.activityInd.IsVisible = false;
                this.activityInd.IsRunning = false;

                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                return false;
            }

            records = packDetails.Split(sep, StringSplitOptions.RemoveEmptyEntries);

            foreach (string record in records.ToList())
            {
                fields = record.Split(sep2, StringSplitOptions.RemoveEmptyEntries);

                // Two-field records give a package id and name, with id 0 if the id does not
                // parse; any other record adds a Pack with id 0 named "Unknown".
                if (fields.Length == 2) //skipping pagenumber
                {
                    long.TryParse(fields[0], out packId);
                    packName = fields[1];
                    m_PackDetails.Add(new Pack(packId, packName));

                }
                else
                {
                    m_PackDetails.Add(new Pack(0, "Unknown"));

                }

            }

            this.activityInd.IsVisible = false;
            this.activityInd.IsRunning = false;

            // Returns false only for the two error sentinels, after an alert has been shown.
            return true;
        }

        #endregion

        /// <summary>
        /// Sets the page's own IsBusy together with the activity indicator, which is also bound to
        /// IsFetching, so whichever of the two was set last decides what is shown.
        /// </summary>
        private void SetUIBusy(bool isDoingWork)
        {
            //Just using the content page Busy indicator to implement it
            IsBusy = isDoingWork;
            activityInd.IsVisible = isDoingWork;
            activityInd.IsRunning = isDoingWork;
           
        }

    }
}

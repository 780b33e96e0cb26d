/*
 * Shows a list of reprint headlines that grows as the user scrolls. The first page is fetched one
 * second after construction, and later pages are fetched through the collection's OnLoadMore
 * callback. Service replies are delimited text: records end with "-END_OF_RECORD-\r\n" and fields
 * are split on "-END_FIELD-". The parsers turn these records into Headnote rows in a shared
 * buffer. The replies "ERRORNET" and "ERROR" become alerts. Tapping a full-text label checks the
 * app mode, and in paid mode the token and licence, then opens the judgment page, the package page
 * or the login page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Extended;
using HtmlAgilityPack;
using Xamarin.Essentials;

using ValmeRia.Models;
using ValmeRia.Services;
using Xamarin.RangeSlider.Forms;


namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]

    public partial class ReprintPage : ContentPage
    {
        private bool _isFetching;
        /// <summary>
        /// Raises OnPropertyChanged so the footer grid, the activity indicator and the scroll
        /// behavior's loading flag all follow it through bindings set in the constructor.
        /// </summary>
        public bool IsFetching
        {
            get { return _isFetching; }
            set
            {
                _isFetching = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// Get-only collection created in the constructor; the list view's ItemsSource is bound to
        /// it once the first page loads, and every later page is appended to it.
        /// </summary>
        public InfiniteScrollCollection<Headnote> HeadlinesItems { get; }
        private string m_SelectedCourt = "";
        private int m_Matches;
        private int m_PageInit = 1;
        private int m_TotalPages = 1;
        private int m_PagePrevious = 1;
        private int m_PageNext = 1;
        private string m_VerbNext = "";
        private string m_VerbPrev = "";
        private string m_HitContent;
        /// <summary>
        /// Shared buffer for both parsers. It is cleared at the start of each parse, so after a
        /// load it holds only the most recent page, and OnCanLoadMore reads its Count for that
        /// reason.
        /// </summary>
        private ObservableCollection<Headnote> m_HeadNotes = new ObservableCollection<Headnote>();
        private List<string> m_StarRating = new List<string>();
        private bool m_PageNextVisible;
        private bool m_PagePreviousVisible;
        private string m_DocumentUrl = "";
        private List<Pack> m_PackDetails = new List<Pack>();
        private string m_JudgmentUrl = "";
        private long m_LFDocId;
        private int m_HeadNoteIndex;
        private MDSystemService m_HMSysService;
        private JalvaNoService m_HMLawService;
        private IDictionary<string, object> m_AppProperties;

        /// <summary>
        /// The argument must be a JalvaNoService or the cast throws. InitializeComponent must run
        /// first because the XAML elements gridFooter, activityInd and lstHeadlines are used later
        /// in this constructor.
        /// </summary>
        public ReprintPage(
            Object jalvaNo
            )
        {
            InitializeComponent();
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);
            m_AppProperties = Application.Current.Properties;

            HeadlinesItems = new InfiniteScrollCollection<Headnote>
            {
                OnLoadMore = async () =>
                {
                    IsFetching = true;
                    // The next page number comes from the rows already held, assuming 20 per page.
                    // With 40 items, 40 / 20 = 2, and the increment asks for page 3.
                    int pageNo = HeadlinesItems.Count / 20;
                    pageNo++;

                    m_HitContent = await m_HMSysService.ApiFetchReprintsPage(pageNo);
                    // Busy state is cleared before the error checks, so the indicator stops
                    // whether or not the fetch failed.
                    SetUIBusy(false);
                    IsFetching = false;
                    if (m_HitContent.ToString().Equals("ERRORNET"))
                    {
                        await DisplayAlert("Headlines", "No Internet", "OK");
                        return null;
                    }
                    else if (m_HitContent.ToString().Equals("ERROR"))
                    {
                        await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                        return null;
                    }

                    // Returns the shared m_HeadNotes instance holding only this page's rows; the
                    // collection appends them to HeadlinesItems.
                    var headNotes = await FillPageBucketsInfinite(m_HitContent);
                    IsFetching = false;
                    return headNotes;
                },
                OnCanLoadMore = () =>
                {
                    // More pages are requested only while fewer than 200 items are held and the
                    // last parsed page had exactly 20 records. A last page of 13 records, for
                    // example, makes this false and stops further loads.
                    return HeadlinesItems.Count < 200 && m_HeadNotes.Count == 20;
                }
            };
            gridFooter.SetBinding(IsVisibleProperty, "IsFetching");
            activityInd.SetBinding(IsVisibleProperty, "IsFetching");
            // Both elements need this page as their BindingContext so the "IsFetching" path
            // resolves against this class.
            gridFooter.BindingContext = this;
            activityInd.BindingContext = this;

            var infiniteScroll = new Xamarin.Forms.Extended.InfiniteScrollBehavior();
            infiniteScroll.BindingContext = this;
            // Ties the behavior's loading flag to IsFetching, so OnLoadMore's updates to
            // IsFetching are reflected in it.
            infiniteScroll.SetBinding(InfiniteScrollBehavior.IsLoadingMoreProperty, "IsFetching");
            lstHeadlines.Behaviors.Add(infiniteScroll);

            StartTimer();
        }
        /// <summary>
        /// Toggles the page's IsBusy flag and the activity indicator's visibility and animation
        /// together.
        /// </summary>
        private void SetUIBusy(bool isDoingWork)
        {
            IsBusy = isDoingWork;
            activityInd.IsVisible = isDoingWork;
            activityInd.IsRunning = isDoingWork;
        }
        public void StartTimer()
        {
            // The callback returns false, so it fires once, one second after start. The work is
            // marshalled to the main thread because it changes bound properties and UI elements.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsFetching = true;
                    SetUIBusy(true);
                    LoadHeadlinesInfinite();
                });
                return false;
            });

        }

        /// <summary>
        /// Loads page 1 for the infinite list. On either error string it clears the busy state and
        /// alerts without adding rows; otherwise it appends the parsed rows and then binds the
        /// list.
        /// </summary>
        public async void LoadHeadlinesInfinite()
        {
            m_HitContent = await m_HMSysService.ApiFetchReprintsPage(1);
            if (m_HitContent.ToString().Equals("ERRORNET"))
            {
                SetUIBusy(false);
                IsFetching = false;
                await DisplayAlert("Headlines", "No Internet", "OK");
                return;
            }
            else if (m_HitContent.ToString().Equals("ERROR"))
            {
                SetUIBusy(false);
                IsFetching = false;
                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                return;
            }
            var headNotes = await FillPageBucketsInfinite(m_HitContent);
            HeadlinesItems.AddRange(headNotes);
            // The list is bound to HeadlinesItems only after the first page arrives. On an error
            // return it stays unbound.
            lstHeadlines.BindingContext = this;
            lstHeadlines.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "HeadlinesItems");
            SetUIBusy(false);
            IsFetching = false;
        }
        public async void LoadHeadlines(int pageNo)
        {
           FillPageBuckets(m_HitContent);
        }
        public async void LoadHeadlines()
        {
            m_HitContent = await m_HMSysService.ApiFetchArticlesPage(1);
            FillPageBuckets(m_HitContent);
        }
        /// <summary>
        /// Parses records of exactly two fields. The first field is split on ':' into at least
        /// three parts: parts[0] is passed as is, parts[1] is the star rating and parts[2] is the
        /// document id. TryParse leaves 0 when either number is not numeric. For example,
        /// "A:3:1234-END_FIELD-text" gives rating 3 and id 1234. Because empty entries are dropped,
        /// "A::5" yields only two parts and the index 2 read throws. Records of any other field
        /// count become placeholder rows and set m_Matches to 1.
        /// </summary>
        private async void FillPageBuckets(string hitResult)
        {
            string[] lineSeperator = { "-END_OF_RECORD-\r\n" };
            string[] fieldSeperator = { "-END_FIELD-" };
            string[] tagSeperator = { ":" };

            int i = 0;
            string[] lines = hitResult.Split(lineSeperator, StringSplitOptions.RemoveEmptyEntries);
            m_HeadNotes.Clear();

            for (i = 0; i < lines.Length; i++)
            {
                int starRating = 0;
                int lfDocId = 0;

                string[] fields = lines[i].Split(fieldSeperator, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 2)
                {
                    string[] parts = fields[0].Split(tagSeperator, StringSplitOptions.RemoveEmptyEntries);
                    int.TryParse(parts[1].Trim(), out starRating);
                    int.TryParse(parts[2].Trim(), out lfDocId);

                    m_HeadNotes.Add(new Headnote(parts[0], fields[1], lfDocId, starRating));
                }
                else
                {
                    m_HeadNotes.Add(new Headnote("0", fields[0], 0, 0));
                    m_Matches = 1;
                }
            }
            // Assigns ItemsSource directly to the shared buffer rather than through the
            // HeadlinesItems binding.
            lstHeadlines.ItemsSource = m_HeadNotes;
        }
        /// <summary>
        /// Contains no await, so it runs synchronously and returns the cleared and refilled
        /// m_HeadNotes instance itself.
        /// </summary>
        private async Task<ObservableCollection<Headnote>> FillPageBucketsInfinite(string hitResult)
        {
            string[] lineSeperator = { "-END_OF_RECORD-\r\n" };
            string[] fieldSeperator = { "-END_FIELD-" };
            string[] tagSeperator = { ":" };

            int i = 0;
            string[] lines = hitResult.Split(lineSeperator, StringSplitOptions.RemoveEmptyEntries);
            m_HeadNotes.Clear();

            for (i = 0; i < lines.Length; i++)
            {
                string[] fields = lines[i].Split(fieldSeperator, StringSplitOptions.RemoveEmptyEntries);
                // A record with five or more fields is read as id, document id, display id, an
                // unused field, then publish date at index 4. A non-numeric id throws in
                // Convert.ToInt64.
                if (fields.Length >= 5)
                {
                    long headlineId = Convert.ToInt64(fields[0]);
                    long lfDocId = Convert.ToInt64(fields[1]);
                    // The white start value is always replaced below. Odd record indexes get
                    // #DDE8F9 and even ones #F3F7FD, and the index restarts at 0 for each page.
                    Color bgColor = ColorConverters.FromHex("#FFFFFF");
                    string pubDate = fields[4].Trim();
                    bool shareVis = true;
                    if (i % 2 != 0)
                    {
                        bgColor = ColorConverters.FromHex("#DDE8F9");
                    }
                    else
                    {
                        bgColor = ColorConverters.FromHex("#F3F7FD");
                    }
                    bool favVis = false;
                    bool fullTextVis = true;
                    bool visible = true;
                    m_HeadNotes.Add(new Headnote {
                        HeadnoteText = "JalvaNo Doc Id " + fields[2],
                        HeadlineId = headlineId,
                        LFDocId = lfDocId,
                        BackgroundColor = bgColor,
                        ShareVisible = shareVis,
                        FavoriteVisible = favVis,
                        FullTextVisible = fullTextVis,
                        ShowInList = visible,
                        PublishDate = pubDate
                    });
                }
                else
                {
                    // A record with fewer than five fields becomes a placeholder row. With zero
                    // fields, fields[0] would throw.
                    m_HeadNotes.Add(new Headnote("0", fields[0], 0, 0));
                    m_Matches = 1;
                }
            }
            return m_HeadNotes;
        }
        private void ImageButton_Clicked(object sender, EventArgs e)
        {
            string id = ((ImageButton)sender).ClassId;
        }

        private async void TapGestureRecognizerShare_Tapped(object sender, EventArgs e)
        {
            Label lblTapped = (Label)sender;
            string id = lblTapped.ClassId;

            string shareHeadnote = "";
            string docUrl = "";

            // Takes the first loaded item whose HeadlineId, as a string, equals the label's
            // ClassId. If none matches, both strings stay empty and only the header line is
            // shared.
            foreach (Headnote h in HeadlinesItems.Where(h => h.HeadlineId.ToString() == id))
            {
                shareHeadnote = h.HeadnoteText;
                docUrl = h.DocURL;
                break;
            }
            HtmlDocument htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(shareHeadnote);
            // HtmlAgilityPack's InnerText strips the tags, so markup in the headnote text is not
            // sent.
            string plainText = htmlDoc.DocumentNode.InnerText;

            // The shared text is the header line, the plain text and the document URL, each
            // separated by CRLF.
            shareHeadnote = "JalvaNo Headlines \r\n" + plainText;
            shareHeadnote = shareHeadnote + "\r\n" + docUrl;
            await ShareText(shareHeadnote);
        }

        public async Task ShareText(string text)
        {
            // Opens the platform share sheet through Xamarin.Essentials with the given text and
            // title.
            await Share.RequestAsync(new ShareTextRequest
            {
                Text = text,
                Title = "Share Headline"
            });
        }
        private void lstHeadlines_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            Headnote item = (Headnote)e.Item;
        }

        private void TapGestureRecognizerFullText_Tapped(object sender, EventArgs e)
        {
            Label lblTapped = (Label)sender;

            // The label's ClassId must hold a numeric document id, or long.Parse throws. The id is
            // stored because ApiShowDocument reads m_LFDocId when it opens JudgmentPage.
            long lfDocId = long.Parse(lblTapped.ClassId);
            m_LFDocId = lfDocId;
            DisplayFullText(lfDocId);
        }
        private async void DisplayFullText(long lfDocId)
        {
            string token = "";
            // Builds the fetch key around the document id. For id 42 the key is "(BS42):Record".
            string fetchKey = "(BS" + lfDocId.ToString() + "):Record";
            string judgmentVerb = m_HMSysService.MakeEncryptedVerb(fetchKey, m_PageNext, LfQueryType.Docid, 0, 0, "R", "MEGADIG",0, "F", "FAPI");
            // The URL is built before the mode check so every navigation branch below receives the
            // same document URL.
            m_DocumentUrl = m_HMLawService.GetJudgmentUrl(judgmentVerb);

            SetUIBusy(true);
            string appMode = await m_HMSysService.ApiGetAppMode();
            // The mode just fetched is persisted through the service before any branch runs.
            m_HMSysService.PersistAppMode(appMode);
            // A free mode opens the document directly. A paid mode opens it only when both the
            // token and the licence verify. A failed licence check leads to the package page, and
            // a failed token check leads to the login page. Any other mode opens nothing, and only
            // the busy state is cleared.
            if (appMode == AppConstants.APPMODE_FREE)
            {
                ApiShowDocument(m_DocumentUrl);
            }
            else if (appMode == AppConstants.APPMODE_PAID)
            {
                token = m_HMSysService.GetAuthenticationToken();
                if (await m_HMSysService.ApiVerifyToken(token))
                {
                    if (await m_HMSysService.ApiVerifyUserLicense(token))
                    {
                        ApiShowDocument(m_DocumentUrl);
                    }
                    else
                    {
                        await FetchPackageDetails();
                        // PackagePage is pushed whatever FetchPackageDetails returned, including
                        // after an error alert.
                        await Navigation.PushAsync(new PackagePage(m_PackDetails, m_HMLawService, m_DocumentUrl));
                    }
                }
                else
                {
                    await Navigation.PushAsync(new LoginPage(m_HMLawService, m_DocumentUrl));
                }
            }
            SetUIBusy(false);
        }
        private void ApiShowDocument(string docUrl)
        {
            // Opens JudgmentPage with the URL, the document id stored by the tap handler and the
            // shared law service.
            Navigation.PushAsync(new JudgmentPage(docUrl, m_LFDocId, m_HMLawService));
        }

        private async void toolbarHome_Clicked(object sender, EventArgs e)
        {
            // Outside Android, HomePage is pushed and this page is then removed, so back
            // navigation skips it. On Android this page is popped first without awaiting, and
            // HomePage is then pushed.
            if(Device.RuntimePlatform!= Device.Android)
            {
                await Navigation.PushAsync(new HomePage(m_HMLawService), true);
                Navigation.RemovePage(this);
            }
            else
            {
                Navigation.PopAsync(true);
                await Navigation.PushAsync(new HomePage(m_HMLawService), true);
            }
        }

        /// <summary>
        /// Fetches package records in the same delimited format. It returns false after an alert on
        /// either error string, and otherwise true.
        /// </summary>
        private async Task<bool> FetchPackageDetails()
        {
            string hitResult = "";
            string[] hitLines;
            string[] fieldSeperator = { "-END_FIELD-" };
            string[] lineSeperator = { "-END_OF_RECORD-\r\n" };

            long packId = 0;
            string packName = "";

            activityInd.IsVisible = true;
            activityInd.IsRunning = true;
            hitResult = await m_HMSysService.ApiFetchPackageDetails();
            if (hitResult.ToString().Equals("ERRORNET"))
            {
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;
                await DisplayAlert("Headlines", "No Internet", "OK");
                return false;
            }
            else if (hitResult.ToString().Equals("ERROR"))
            {
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;
                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                return false;
            }

            hitLines = hitResult.Split(lineSeperator, StringSplitOptions.RemoveEmptyEntries);
            // Entries are appended to m_PackDetails, which is not cleared in this method, so each
            // call adds to what earlier calls stored.
            foreach (string hitLine in hitLines)
            {
                string[] fields = hitLine.Split(fieldSeperator, StringSplitOptions.RemoveEmptyEntries);
                // Two-field records become Pack(id, name), with TryParse leaving the id as 0 if it
                // is not numeric; any other record becomes Pack(0, "Unknown").
                if (fields.Length == 2)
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
            activityInd.IsVisible = false;
            activityInd.IsRunning = false;
            return true;
        }
    }
}

/*
 * Shows a scrolling list of headlines that a service returns page by page as delimited text, which
 * is parsed into Headnote items. A one-shot timer started by the constructor loads page 1 and
 * binds the list. After that, the infinite scroll collection asks for further pages and works out
 * each page number from how many items it already holds. Both paths write the reply to
 * m_HitContent and rebuild m_HeadNotes. Replies of "ERRORNET" or "ERROR" raise an alert instead of
 * being parsed. Tapping a share or full-text label uses that label's ClassId to find what to share
 * or open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ValmeRia.Models;
using Xamarin.Essentials;
using Xamarin.Forms.Extended;

using ValmeRia.Services;
using System.Runtime.CompilerServices;

using System.Xml.Schema;
using HtmlAgilityPack;


namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ArticlesPage : ContentPage
    {
        private string m_SelectedCourt = "";
        private int m_Matches;
        private int m_PageInit = 1;
        private int m_TotalPages = 1;
        private int m_PagePrevious = 1;
        private int m_PageNext = 1;
        private bool m_PageNextVisible;
        private bool m_PagePreviousVisible;
        private string m_VerbNext = "";
        private string m_VerbPrev = "";
        private int m_HeadNoteIndex;
        private ObservableCollection<Headnote> m_HeadNotes = new ObservableCollection<Headnote>();
        private List<string> m_StarRating = new List<string> { };
        private string m_DocumentUrl = "";
        private string m_HitContent;

        private JalvaNoService m_HMLawService;
        private MDSystemService m_HMSysService;
        IDictionary<string, object> m_AppProperties;

        private bool _isFetching=false;
        /// <summary>
        /// Raising the change notification lets the footer, the activity indicator and the scroll
        /// behavior's IsLoadingMore follow this flag through their bindings.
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

        public ArticlesPage(Object jalvaNo)
        {
            InitializeComponent();
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);
            m_AppProperties = Xamarin.Forms.Application.Current.Properties;

            // More pages are requested only while the list holds fewer than 200 items and the last
            // parsed batch was a full 20, so a short page ends loading.
            HeadlinesItems = new InfiniteScrollCollection<Headnote>
            {
                OnLoadMore = async () =>
                {
                    IsFetching = true;
                    // Pages hold 20 items, and the notice item inserted at index 0 does not shift
                    // the result: 21 items gives 21 / 20 = 1, so page 2 is asked for next, and 41
                    // items gives page 3.
                    int pg = HeadlinesItems.Count / 20;
                    pg++;
                    m_HitContent = await m_HMSysService.ApiFetchArticlesPage(pg);
 
                    SetUIBusy(false);
                    IsFetching = false;
                    // The service reports failures as the literal texts "ERRORNET" and "ERROR", so
                    // these are checked before any parsing.
                    if (m_HitContent.ToString().Equals("ERRORNET"))
                    {
                        await DisplayAlert("Headlines", "No Internet", "OK");
                        return null;
                    }
                    if (m_HitContent.ToString().Equals("ERROR"))
                    {
                        await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                        return null;
                    }
                   
                    var headlines = await FillPageBucketsInfinite(m_HitContent);
                    IsFetching = false;
                    return headlines;
                },
                OnCanLoadMore = () => HeadlinesItems.Count < 200 && m_HeadNotes.Count == 20
            };
            // The footer and the indicator take this page as their binding source, so they show
            // whenever IsFetching is true.
            gridFooter.BindingContext = this;
            activityInd.BindingContext = this;
            gridFooter.SetBinding(IsVisibleProperty, "IsFetching");
            activityInd.SetBinding(IsVisibleProperty, "IsFetching");

            var infiniteScrollBehavior = new InfiniteScrollBehavior
            {
                BindingContext = this
            };
            // Binding IsLoadingMore to IsFetching tells the behavior that a load is already
            // running.
            infiniteScrollBehavior.SetBinding(InfiniteScrollBehavior.IsLoadingMoreProperty, "IsFetching");

            lstHeadlines.Behaviors.Add(infiniteScrollBehavior);
            StartTimer();
        }
        public void StartTimer()
        {
            // The first load is delayed by one second, and the callback returns false so that it
            // runs only once.
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                // The flag, the busy state and the list are all changed on the UI thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsFetching = true;
                    SetUIBusy(true);
                    LoadHeadlinesInfinite();
                });
                return false; // True = Repeat again, False = Stop the timer
            });
        }
        /// <summary>
        /// Loads page 1, adds its items, puts a fixed notice item at the top, and only then binds
        /// the list to HeadlinesItems. The method is async void, so callers cannot await it.
        /// </summary>
        public async void LoadHeadlinesInfinite()
        {
            m_HitContent = await m_HMSysService.ApiFetchArticlesPage(1);
            SetUIBusy(false);
            IsFetching = false;
            if (m_HitContent.ToString().Equals("ERRORNET"))
            {
                await DisplayAlert("Headlines", "No Internet", "OK");
                return;
            }
            if (m_HitContent.ToString().Equals("ERROR"))
            {
                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                return ;
            }
            // On an alert the method returns before this point, so the list is never bound.
            var headlines = await FillPageBucketsInfinite(m_HitContent);
            HeadlinesItems.AddRange(headlines);
            // Add one mandatory item to start with
            HeadlinesItems.Insert(0, new Headnote()
            {
                HeadnoteText = "Please visit newsdesk.example for more articles",
                HeadlineId = 0,
                LFDocId = 0,
                BackgroundColor = ColorConverters.FromHex("#00ffbf"),
                ShareVisible = false,
                FavoriteVisible = false,
                FullTextVisible = true,
                ShowInList = true,
                DocURL = "https://www.newsdesk.example"
            });

            // The binding is set after the items have been added, so the first render already
            // shows page 1.
            lstHeadlines.BindingContext = this;
            lstHeadlines.SetBinding(ItemsView.ItemsSourceProperty, "HeadlinesItems");
        }
        public async void LoadHeadlines(int pageNo)
        {
            // Parses the reply already in m_HitContent again without fetching anything.
            FillPageBuckets(m_HitContent);
            
        }

        /// <summary>
        /// Fetches page 1 and shows it in the two-field record format.
        /// </summary>
        public async void LoadHeadlines()
        {
            m_HitContent = await m_HMSysService.ApiFetchArticlesPage(1);
            FillPageBuckets(m_HitContent);
        }

        /// <summary>
        /// Records end with "-END_OF_RECORD-\r\n" and fields with "-END_FIELD-". In a two-field
        /// record the first field is "id:stars:docid". For example, "7:3:1234-END_FIELD-Text"
        /// becomes Headnote("7", "Text", 1234, 3).
        /// </summary>
        private async void FillPageBuckets(string hitResult)
        {
            string[] hitRecords; string[] hitSegments;
            string hitRecordTag = "-END_OF_RECORD-\r\n";
            string hitSegmentTag = "-END_FIELD-";
            string hitPartTag = ":";
            int starRating = 0;
            int lfDocId = 0;
            hitRecords = hitResult.Split(new[] { hitRecordTag }, StringSplitOptions.RemoveEmptyEntries);
            m_HeadNotes.Clear();
            for (int i = 0; i < hitRecords.Length; i++)
            {
                // Reset for every record so that a failed parse leaves 0 and never the previous
                // record's value.
                starRating = 0; lfDocId = 0;
                hitSegments = hitRecords[i].Split(new[] { hitSegmentTag }, StringSplitOptions.RemoveEmptyEntries);
                if (hitSegments.Length == 2)
                {
                    string[] parts = hitSegments[0].Split(new[] { hitPartTag }, StringSplitOptions.RemoveEmptyEntries);
                    // If the text is not numeric, TryParse leaves the value at 0.
                    int.TryParse(parts[1].Trim(), out starRating);
                    int.TryParse(parts[2].Trim(), out lfDocId);
                    m_HeadNotes.Add(new Headnote(parts[0], hitSegments[1], lfDocId, starRating));
                }
                else
                {
                    m_HeadNotes.Add(new Headnote("0", hitSegments[0], 0, 0));
                    m_Matches = 1;
                }

            }
            // Assigning ItemsSource directly shows m_HeadNotes in place of any earlier source.
            lstHeadlines.ItemsSource = m_HeadNotes;
        }

        /// <summary>
        /// Parses five-field records into styled headnotes in the order id, URL, text, background
        /// color, publish date, and returns the shared m_HeadNotes collection, which the next parse
        /// clears.
        /// </summary>
        private async Task<ObservableCollection<Headnote>> FillPageBucketsInfinite(string hitResult)
        {
            string[] hitRecords; string[] hitSegments;
            string hitRecordTag = "-END_OF_RECORD-\r\n";
            string hitSegmentTag = "-END_FIELD-";
            string hitPartTag = ":";
            long headlineId;
            hitRecords = hitResult.Split(new[] { hitRecordTag }, StringSplitOptions.RemoveEmptyEntries);
            m_HeadNotes.Clear();
            for (int i = 0; i < hitRecords.Length; i++)
            {
                hitSegments = hitRecords[i].Split(new[] { hitSegmentTag }, StringSplitOptions.RemoveEmptyEntries);
                // Records with all five fields are read as headlines. Anything shorter, such as
                // a message-only reply, becomes a single plain headnote and sets m_Matches to 1.
                if (hitSegments.Length >= 5)
                {
                    Color bgcol;
                    bool bgnodefault = false;
                    // The id field must be numeric, because Convert.ToInt64 throws FormatException
                    // on any other text.
                    headlineId = Convert.ToInt64(hitSegments[0]);
                    string hdnDocURL = hitSegments[1].Trim();
                    string col = hitSegments[3].Trim();
                    // A blank or white color counts as no custom color, so that record can take
                    // the striping below.
                    if (col == "" || col.ToUpper() =="#FFFFFF")
                    {
                        bgcol = ColorConverters.FromHex("#FFFFFF");
                        bgnodefault = false;
                    }
                    else
                    {
                        bgcol = ColorConverters.FromHex(col);
                        bgnodefault = true;
                    }
                    // Get colored bg line one count and no predefined bg color
                    if (i % 2 !=0 && bgnodefault==false)
                    {
                        bgcol = ColorConverters.FromHex("#D3D3D3");
                    }
                    string publishDate = hitSegments[4].Trim();
                    bool sharevis = true;
                    bool favvis = false;
                    bool fullvis = true;
                    bool showlist = true;
                    m_HeadNotes.Add(new Headnote() { HeadnoteText = hitSegments[2], HeadlineId = headlineId, LFDocId = 0, BackgroundColor = bgcol, ShareVisible = sharevis, FavoriteVisible = favvis, FullTextVisible = fullvis, ShowInList = showlist, PublishDate = publishDate, DocURL = hdnDocURL });
                }
                else
                {
                    m_HeadNotes.Add(new Headnote("0", hitSegments[0], 0, 0));
                    m_Matches = 1;
                }
            }
            // The same instance is returned each time, so callers must take its items before the
            // next parse runs.
            return m_HeadNotes;
        }
        void ImageButton_Clicked(object sender, EventArgs e)
        {
            var btn = sender as ImageButton;
            var id = btn.ClassId;

        }

        async void TapGestureRecognizerShare_Tapped(object sender, EventArgs e)
        {
            // The label's ClassId holds the headline id as text, which is compared against each
            // item's HeadlineId.
            var label = (Label)sender;
            var id = label.ClassId;
            var text = "";
            var url = "";
            // filter this class ID content only
            foreach (var headnote in (HeadlinesItems.Where((h) => h.HeadlineId.ToString() == id)))
            {
                text = headnote.HeadnoteText;
                url = headnote.DocURL;
                break;
            }
            // The headline text may contain HTML, so only its InnerText is shared. If no item
            // matched, the shared text holds just the title line and empty fields.
            var doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(text);
            var body = doc.DocumentNode.InnerText;

            text = "JalvaNo Headlines \r\n" + body + "\r\n" + url;
            await this.ShareText(text);
        }

        /// <summary>
        /// Opens the platform share sheet through Xamarin.Essentials with the given text and title.
        /// </summary>
        public async Task ShareText(string text)
        {
            await Xamarin.Essentials.Share.RequestAsync(new ShareTextRequest
            {
                Text = text,
                Title = "Share Headline"
            });
        }

        void lstHeadlines_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            Headnote selHeadnote = (Headnote)e.Item;
        }

        void TapGestureRecognizerFullText_Tapped(object sender, System.EventArgs e)
        {
            // On the full-text label the ClassId holds the document URL, which must be stored
            // before ApiShowDocument reads it.
            var url = ((Label)sender).ClassId;
            m_DocumentUrl = url;
            ApiShowDocument();
        }
        private async void DisplayFullText(long lfDocId)
        {
            // For example, lfDocId 1234 gives the key "(BS1234):Record", which goes into the
            // encrypted verb along with the current m_PageNext value.
            var fetchKey = "(BS" + lfDocId.ToString() + "):Record";
            string judgmentVerb = m_HMSysService.MakeEncryptedVerb(fetchKey, m_PageNext, LfQueryType.Docid, 0, 0, "R", "MEGADIG", 0, "F", "FAPI");
            m_DocumentUrl = m_HMLawService.GetJudgmentUrl(judgmentVerb);
            ApiShowDocument();
        }

        /// <summary>
        /// Opens the document at whatever m_DocumentUrl holds, so callers must set it first. The
        /// navigation call is not awaited.
        /// </summary>
        private void ApiShowDocument()
        {
            Navigation.PushAsync(new JudgmentPage(m_DocumentUrl, m_HMLawService));
        }

        /// <summary>
        /// Changes the page's IsBusy and the indicator's visibility and spinning together.
        /// </summary>
        void SetUIBusy(bool isDoingWork)
        {
            IsBusy = isDoingWork;
            activityInd.IsVisible = isDoingWork;
            activityInd.IsRunning = isDoingWork;
        }

        async void toolbarHome_Clicked(System.Object sender, System.EventArgs e)
        {
            // On platforms other than Android, the home page is pushed first and then this page is
            // taken off the stack. On Android, this page is popped before the home page is pushed,
            // and the pop is not awaited.
            if (Device.RuntimePlatform != "Android")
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
    }
}

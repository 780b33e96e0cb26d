/*
 * Fetches headline pages from a service, parses each delimited text response into Headnote items,
 * and shows them in a list that loads more pages as the user scrolls. The constructor sets up the
 * scrolling collection and its load callbacks, binds the footer and activity indicator to
 * IsFetching, and starts a one-shot timer that loads the first page on the main thread. Later
 * pages come through OnLoadMore, which derives the page number from the item count. Both load
 * paths parse into the shared m_HeadNotes buffer, which is cleared on every parse. Tap handlers
 * either share a headline's text and URL or open a document page.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using HtmlAgilityPack;
using ValmeRia.Models;
using ValmeRia.Services;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Extended;
using Xamarin.Forms.Xaml;


namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class BTSPage : ContentPage
    {

        private MDSystemService m_HMSysService;
        private JalvaNoService m_HMLawService;
        private IDictionary<string, object> m_AppProperties;
        /// <summary>
        /// Set to 1 whenever a parsed record does not have the expected field count.
        /// </summary>
        private int m_Matches;

        private string m_SelectedCourt = "";
        private int m_PageInit = 1;
        private string m_HitContent;

        private int m_TotalPages = 1;
        private int m_PagePrevious = 1;
        private int m_PageNext = 1;

        private string m_VerbNext = "";
        private string m_VerbPrev = "";

        private bool m_PageNextVisible = false;
        private bool m_PagePreviousVisible = false;
        /// <summary>
        /// Holds the most recent parsed batch; OnCanLoadMore reads its count to tell whether the
        /// last page came back full.
        /// </summary>
        private ObservableCollection<Headnote> m_HeadNotes = new ObservableCollection<Headnote>();
        private int m_HeadNoteIndex;
        private List<string> m_StarRating = new List<string>();

        private string m_DocumentUrl = "";

        private bool _isFetching;

        public BTSPage(object jalvaNo)
        {
            InitializeComponent();


            // The argument must be a JalvaNoService, or this cast throws InvalidCastException.
            this.m_HMLawService = (JalvaNoService)jalvaNo;
            this.m_HMSysService = new MDSystemService(this.m_HMLawService);
            this.m_AppProperties = Application.Current.Properties;

            this.HeadlinesItems = new InfiniteScrollCollection<Headnote>
            {
                OnLoadMore = async () =>
              {
                  this.IsFetching = true;
                  // Assumes 20 items per page: with 40 items loaded, 40 / 20 = 2, so page 3 is
                  // requested next.
                  var page = (HeadlinesItems.Count / 20);
                  page++;
                  this.m_HitContent = await this.m_HMSysService.ApiFetchBTSPage(page);
                  SetUIBusy(false);
                  this.IsFetching = false;

                  // The service signals failure with the marker strings "ERRORNET" and "ERROR" in
                  // place of content.
                  if (this.m_HitContent.ToString().Equals("ERRORNET"))
                  {
                      await this.DisplayAlert("Headlines", "No Internet", "OK");
                      return null;
                  }
                  if (this.m_HitContent.ToString().Equals("ERROR"))
                  {
                      await this.DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                      return null;
                  }
                  var items = await FillPageBucketsInfinite(m_HitContent);
                  this.IsFetching = false;
                  return items;
              },
                OnCanLoadMore = () =>
              {
                  // Loading stops once 200 items are held, or when the last batch had fewer than
                  // 20 items (a batch of 13 ends paging).
                  return HeadlinesItems.Count < 200 && m_HeadNotes.Count == 20;
              }
            };



            gridFooter.BindingContext = this;
            activityInd.BindingContext = this;

            // The footer and the indicator stay visible only while IsFetching is true.
            gridFooter.SetBinding(IsVisibleProperty, new Binding("IsFetching"));
            activityInd.SetBinding(IsVisibleProperty, new Binding("IsFetching"));



            var behavior = new InfiniteScrollBehavior();
            behavior.BindingContext = this;
            // Binding IsLoadingMore to IsFetching keeps the behavior from starting another load
            // while a fetch is still running.
            behavior.SetBinding(InfiniteScrollBehavior.IsLoadingMoreProperty, "IsFetching");
            lstHeadlines.Behaviors.Add(behavior);
            StartTimer();

        }

        public void StartTimer()
        {
            // The callback returns false, so the timer fires only once, one second after
            // construction.
            Device.StartTimer(new TimeSpan(0, 0, 1), () =>
            {
                // Busy flags and loading touch UI elements, so they run on the main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    this.IsFetching = true;
                    SetUIBusy(true);

                    this.LoadHeadlinesInfinite();

                });
                return false;
            });
        }

        public async void LoadHeadlinesInfinite()
        {
            // The first load always requests page 1, and later pages come only through OnLoadMore.
            this.m_HitContent = await this.m_HMSysService.ApiFetchBTSPage(1);
            SetUIBusy(false);
            this.IsFetching = false;

            if (this.m_HitContent.ToString().Equals("ERRORNET"))
            {
                await this.DisplayAlert("Headlines", "No Internet", "OK");
                return;
            }
            if (this.m_HitContent.ToString().Equals("ERROR"))
            {
                await this.DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                return;
            }
            var items = await FillPageBucketsInfinite(m_HitContent);
            HeadlinesItems.AddRange(items);
            // The list's ItemsSource is bound only after the first batch is added, so the list
            // shows nothing before this point.
            this.lstHeadlines.BindingContext = this;
            this.lstHeadlines.SetBinding(ListView.ItemsSourceProperty, new Binding("HeadlinesItems"));
        }


        public async void LoadHeadlines(int pageNo)
        {

            // Re-parses the last stored response with the older two-field parser.
            this.FillPageBuckets(this.m_HitContent);
        }

        public async void LoadHeadlines()
        {
            this.m_HitContent = await this.m_HMSysService.ApiFetchArticlesPage(1);
            this.FillPageBuckets(this.m_HitContent);
        }

        private async void FillPageBuckets(string hitResult)
        {
            string[] recordSeparator = { "-END_OF_RECORD-" + "\r\n" };
            string[] fieldSeparator = { "-END_FIELD-" };
            string[] partSeparator = { ":" };

            string[] records;

            int lfDocId;
            int starRating;

            // Records end with "-END_OF_RECORD-" plus CRLF, and empty pieces are dropped.
            records = hitResult.Split(recordSeparator, StringSplitOptions.RemoveEmptyEntries);

            this.m_HeadNotes.Clear();

            for (int i = 0; i < records.Length; i++)
            {
                starRating = 0;
                lfDocId = 0;
                string[] fields = records[i].Split(fieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 2)
                {
                    // A two-field record's first field is colon-split into id, star rating and
                    // document id; "12:4:5678-END_FIELD-Text" becomes Headnote("12", "Text", 5678,
                    // 4).
                    var parts = fields[0].Split(partSeparator, StringSplitOptions.RemoveEmptyEntries);

                    // TryParse leaves 0 when a part is not numeric, and fewer than three colon
                    // parts throws IndexOutOfRangeException.
                    int.TryParse(parts[1].Trim(), out starRating);
                    int.TryParse(parts[2].Trim(), out lfDocId);
                    this.m_HeadNotes.Add(new Headnote(parts[0], fields[1], lfDocId, starRating));
                }
                else
                {
                    // Any other field count keeps the record's first field as plain text, with
                    // zero ids.
                    this.m_HeadNotes.Add(new Headnote("0", fields[0], 0, 0));
                    m_Matches = 1;
                }

            }

            // Assigns ItemsSource directly, replacing any binding set by LoadHeadlinesInfinite.
            this.lstHeadlines.ItemsSource = this.m_HeadNotes;
        }

        private async Task<ObservableCollection<Headnote>> FillPageBucketsInfinite(string hitResult)
        {
            string[] recordSeparator = { "-END_OF_RECORD-" + "\r\n" };
            string[] fieldSeparator = { "-END_FIELD-" };
            string[] partSeparator = { ":" };

            string[] records;

            records = hitResult.Split(recordSeparator, StringSplitOptions.RemoveEmptyEntries);

            this.m_HeadNotes.Clear();

            for (int i = 0; i < records.Length; i++)
            {

                string[] fields = records[i].Split(fieldSeparator, StringSplitOptions.RemoveEmptyEntries);
                // A record with at least three fields is read as document id, URL and HTML text.
                // Convert.ToInt64 throws when the first field is not numeric.
                if (fields.Length >= 3)
                {
                    long docId = Convert.ToInt64(fields[0]);
                    var docURL = fields[1].Trim();
                    // This white default is always overwritten by the alternating colors below.
                    Color bgColor = ColorConverters.FromHex("#FFFFFF");
                    bool shareVis = true;
                    bool favVis = false;
                    bool fulltextVis = true;
                    bool showInlist = true;
                    // Alternates row shading by record index: records 0 and 2 get #F3F7FD, and
                    // record 1 gets #DDE8F9.
                    if (i % 2 != 0)
                    {
                        bgColor = ColorConverters.FromHex("#DDE8F9");
                    }
                    else
                    {
                        bgColor = ColorConverters.FromHex("#F3F7FD");
                    }
                    this.m_HeadNotes.Add(new Headnote
                    {
                        HeadnoteText = fields[2],
                        HeadlineId = docId,
                        LFDocId = 0,
                        BackgroundColor = bgColor,
                        ShareVisible = shareVis,
                        FavoriteVisible = favVis,
                        FullTextVisible = fulltextVis,
                        ShowInList = showInlist,
                        DocURL = docURL

                    });
                }
                else
                {
                    this.m_HeadNotes.Add(new Headnote("0", fields[0], 0, 0));
                    m_Matches = 1;
                }

            }

            // Returns the shared buffer itself, which the next call clears before refilling.
            return this.m_HeadNotes;
        }

        public bool IsFetching
        {
            get { return _isFetching; }
            set
            {
                _isFetching = value;
                // Raising the notification updates the footer, indicator and scroll behavior bound
                // to this property.
                OnPropertyChanged("IsFetching");
            }
        }
        /// <summary>
        /// Assigned once in the constructor, and items are added to it by the first load and by
        /// OnLoadMore.
        /// </summary>
        public InfiniteScrollCollection<Headnote> HeadlinesItems { get; }




        private void ImageButton_Clicked(object sender, EventArgs e)
        {
            ImageButton btn = (ImageButton)sender;
            string id = btn.ClassId;
        }

        private async void TapGestureRecognizerShare_Tapped(object sender, EventArgs e)
        {
            Label lbl = (Label)sender;
            // The label's ClassId carries the headline id, which is compared as text with each
            // item's HeadlineId.
            string id = lbl.ClassId;

            string hnTxt = "";
            string docURL = "";
            // Takes only the first match; with no match, the shared text holds only the header
            // line.
            foreach (var item in HeadlinesItems.Where(h => h.HeadlineId.ToString() == id))
            {
                hnTxt = item.HeadnoteText;
                docURL = item.DocURL;
                break;
            }

            var htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(hnTxt);
            // The stored headline text is HTML, so HtmlAgilityPack strips the markup down to its
            // inner text.
            var content = htmlDoc.DocumentNode.InnerText;

            hnTxt = "JalvaNo Headlines \r\n" + content + "\r\n" + docURL;


            await this.ShareText(hnTxt);
        }

        public async Task ShareText(string text)
        {
            // Opens the platform share sheet through Xamarin.Essentials.
            await Share.RequestAsync(new ShareTextRequest
            {
                Text = text,
                Title = "Share Headline"
            });
        }
        private void lstHeadlines_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Each item is a Item object
            Headnote rowClicked = (Headnote)e.Item;

        }

        private void TapGestureRecognizerFullText_Tapped(object sender, EventArgs e)
        {
            Label lbl = (Label)sender;
            // Here ClassId carries the document URL rather than an id, and it is stored for
            // ApiShowDocument to read.
            string docUrl = lbl.ClassId;
            m_DocumentUrl = docUrl;
            this.ApiShowDocument();
        }

        private async void DisplayFullText(long lfDocId)
        {
            // The key wraps the id, so 42 becomes "(BS42):Record".
            var fetchKey = "(BS" + lfDocId.ToString() + "):Record";
            // The service turns the key and these query settings into a verb, and the law service
            // turns that verb into the judgment URL.
            var judgmentVerb = m_HMSysService.MakeEncryptedVerb(
                                        fetchKey,
                                        this.m_PageNext,
                                        LfQueryType.Docid,
                                        0,
                                        0,
                                        "R"
                                        , "MEGADIG"
                                        , 0
                                        , "F"
                                        , "FAPI"
                                    );
            this.m_DocumentUrl = m_HMLawService.GetJudgmentUrl(judgmentVerb);
            this.ApiShowDocument();

        }

        private void ApiShowDocument()
        {
            // Reads the URL from m_DocumentUrl, so callers must set it first, and the push is not
            // awaited.
            this.Navigation.PushAsync(new JudgmentPage(this.m_DocumentUrl, this.m_HMLawService));
        }

        private async void toolbarHome_Clicked(object sender, EventArgs e)
        {

            // On platforms other than Android, the new home page is pushed first and this page is
            // then removed from the stack, so Back does not return here.
            if (Device.RuntimePlatform != "Android")
            {
                await this.Navigation.PushAsync(new HomePage(this.m_HMLawService), true);
                this.Navigation.RemovePage(this);
            }
            else
            {
                // On Android this page is popped without awaiting, then the home page is pushed.
                this.Navigation.PopAsync(true);
                await this.Navigation.PushAsync(new HomePage(this.m_HMLawService), true);
            }
        }

        /// <summary>
        /// The indicator is also bound to IsFetching, so whichever of the two sets its visibility
        /// last decides it.
        /// </summary>
        void SetUIBusy(bool isDoingWork)
        {
            {
                // update the page IsBusy
                this.IsBusy = isDoingWork;

                // set the visibility of the activity indicator
                activityInd.IsVisible = isDoingWork;

                // run your activity indicator
                activityInd.IsRunning = isDoingWork;
            }
        }

    }
}

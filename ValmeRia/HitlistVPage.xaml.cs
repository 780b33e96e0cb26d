/*
 * Shows the headlines matching a search as a list that loads ten at a time as the user scrolls,
 * with star ratings, sharing and a full-text view. The constructor receives the query, the raw
 * text of the first result page, the match count and the service object. Raw result text is split
 * into records and fields and turned into Headnote items, and scroll-driven loads repeat that
 * fetch-and-parse for the next page. m_HeadNotes is a shared scratch batch that is cleared on each
 * parse, and the star flag lists are overwritten for each record before its Star properties are
 * read. Opening a full text first checks the app mode, the token and the license, then shows the
 * judgment, a package page or a login page.
 */
using HtmlAgilityPack;
using ValmeRia.Models;
using ValmeRia.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Extended;
using Xamarin.Forms.Xaml;

namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class HitlistVPage : ContentPage
    {
        /// <summary>
        /// Page number used to number the parsed items; OnLoadMore sets it and the sort toggle
        /// resets it to 1, and each must happen before FillPageBucketsInfinite runs.
        /// </summary>
        private long m_CurrentPage = 1;

        /// <summary>
        /// Sort code sent with each hitlist request: "R" orders by relevance and "D" by date, as
        /// the sort toolbar sets them.
        /// </summary>
        private string _sortType = "R";

        /// <summary>
        /// m_HitContent holds the raw text of the last hitlist page fetched or passed in, and the
        /// parse methods read it.
        /// </summary>
        private string m_CplQuery, m_SelectedCourt = "", m_HitContent;
        private long m_Matches;
        private int m_PageInit = 1, m_TotalPages = 1, m_PagePrevious = 1, m_PageNext = 1;
        private string m_VerbNext = "", m_VerbPrev = "";

        /// <summary>
        /// Scratch batch that every parse clears and refills; FillPageBucketsInfinite returns this
        /// same object, so its Count after a parse is the size of the last page.
        /// </summary>
        private ObservableCollection<Headnote> m_HeadNotes = new ObservableCollection<Headnote>();
        private List<string> m_StarRating = new List<string>();
        /// <summary>
        /// Bound to the activity indicator and to the infinite-scroll behavior's IsLoadingMore, so
        /// both follow the fetch state.
        /// </summary>
        public bool IsFetching
        {
            get
            {
                // Implicitly implements INotifyPropertyChanged.
                return _isFetching;
            }
            set
            {
                _isFetching = value;
                // Raising the change by name is what makes the two bindings set up in the
                // constructor update.
                OnPropertyChanged("IsFetching");
            }
        }
        private string m_DocumentUrl = "";
        /// <summary>
        /// The setter skips the assignment when the value is unchanged and raises no change
        /// notification.
        /// </summary>
        public string SortType
        {
            get
            {
                return _sortType;
            }
            set
            {
                if (_sortType != value)
                {
                    _sortType = value;
                }
            }
        }

        /// <summary>
        /// Total hits reported by the search; OnCanLoadMore compares the loaded count against it to
        /// decide whether to stop.
        /// </summary>
        public long QueryMatches
        {
            get
            {
                return m_Matches;
            }
            set
            {
                m_Matches = value;
                OnPropertyChanged("QueryMatches");
            }
        }
        private bool m_PageNextVisible, m_PagePreviousVisible;
        private bool _isFetching;
        /// <summary>
        /// Document id of the last full-text tap; ApiShowDocument reads it, so the tap handler must
        /// store it first.
        /// </summary>
        private long m_LFDocId;
        private int m_HeadNoteIndex;

        /// <summary>
        /// Bound as the list's ItemsSource; its Count also decides which page OnLoadMore asks for
        /// next.
        /// </summary>
        public InfiniteScrollCollection<Headnote> HeadlinesItems { get; }

        private List<Pack> m_PackDetails = new List<Pack>();

        MDSystemService m_HMSysService;
        JalvaNoService m_HMLawService;
        private List<bool> m_ImgStars = new List<bool>();
        private List<bool> m_ImgStarsGray = new List<bool>();

        IDictionary<string, object> m_AppProperties;

        /// <summary>
        /// Builds the page from a first result page that was already fetched, sets up infinite
        /// scrolling, then parses the first batch without waiting for it. The last argument must be
        /// a JalvaNoService or the cast throws.
        /// </summary>
        public HitlistVPage(string cplQuery, string hitContent, int matches, object jalvaNo)
        {
            InitializeComponent();

            // The same service object is passed on to MDSystemService and to every page this one
            // opens.
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);

            this.QueryMatches = matches;
            m_CplQuery = cplQuery;
            lblMatches.Text = matches.ToString() + " Headlines found, sorted by Relevancy";
            if (Device.RuntimePlatform == Device.iOS)
            {
                this.lblMatches.HorizontalOptions = LayoutOptions.CenterAndExpand;
            }

            // Ten entries for each list, one for each of the Star1..Star10 and
            // StarGray1..StarGray10 properties; all start as unrated (gray).
            for (int ic=0; ic<10; ic++)
            {
                this.m_ImgStars.Add(false);
                this.m_ImgStarsGray.Add(true);
            }

            m_AppProperties = Xamarin.Forms.Application.Current.Properties;

            this.HeadlinesItems = new InfiniteScrollCollection<Headnote>()
            {
                OnLoadMore = async () =>
                {
                    // Set "IsBusy" to true - an activity indicator is displayed.
                    IsFetching = true;

                    // Load the next items.
                    int page = this.HeadlinesItems.Count / 10;
                    // Next page = loaded count / 10 + 1; with 20 items loaded, 20/10 + 1 = 3.
                    page += 1;

                    // Set before parsing so that the new items are numbered from this page.
                    m_CurrentPage = page;

                    // On a network or server error this returns "", which parses to an empty
                    // batch, so OnCanLoadMore then stops further loads.
                    m_HitContent = await FetchHitlistPage(page);

                    var items = await FillPageBucketsInfinite( m_HitContent);

                    // Stop showing the activity indicator.
                    IsFetching = false;

                    // Return the items that need to be added.
                    return items;
                },

                OnCanLoadMore = () =>
                {
                    // Loading stops once every match is loaded or the last batch held fewer than
                    // 10 items; for example, with 25 matches the third page brings 5 items and
                    // loading ends.
                    return this.HeadlinesItems.Count < this.QueryMatches && this.m_HeadNotes.Count == 10;
                }
            };

            // The indicator's visibility follows IsFetching through this binding, while SetUIBusy
            // sets it directly.
            this.activityInd.BindingContext = this;
            this.activityInd.SetBinding(ActivityIndicator.IsVisibleProperty, new Binding("IsFetching"));
            var infiniteScrollBehaviorToDataSource = new InfiniteScrollBehavior();
            infiniteScrollBehaviorToDataSource.BindingContext = this;
            // Linking IsLoadingMore to IsFetching keeps the behavior from starting another load
            // while one is still running.
            infiniteScrollBehaviorToDataSource.SetBinding(InfiniteScrollBehavior.IsLoadingMoreProperty, "IsFetching");
            lstHeadlines.Behaviors.Add(infiniteScrollBehaviorToDataSource);

            // No need to await these.
            LoadHeadlinesInfinite(hitContent);
            // Runs right after the unawaited call starts, so it does not wait for the first batch
            // to be added.
            IsFetching = false;
        }

        /// <summary>
        /// Parses the first page's text, adds it to HeadlinesItems, and only then binds the list to
        /// HeadlinesItems.
        /// </summary>
        public async void LoadHeadlinesInfinite(string hitContent)
        {
            m_HitContent = hitContent;

            var items = await FillPageBucketsInfinite(m_HitContent);
            this.HeadlinesItems.AddRange(items);

            this.lstHeadlines.BindingContext = this;
            this.lstHeadlines.SetBinding(ListView.ItemsSourceProperty, "HeadlinesItems");
        }

        /// <summary>
        /// pageNo is not used; this re-parses the stored m_HitContent in the two-field format.
        /// </summary>
        public async void LoadHeadlines(int pageNo)
        {
            FillPageBuckets(m_HitContent);
        }

        /// <summary>
        /// Fetches page 1 through ApiFetchArticlesPage and parses it in the two-field format.
        /// </summary>
        public async void LoadHeadlines()
        {
            m_HitContent = await m_HMSysService.ApiFetchArticlesPage(1);
            FillPageBuckets(m_HitContent);
        }

        /// <summary>
        /// Parses records of the form "id:rating:docId-END_FIELD-text" into m_HeadNotes and shows
        /// them directly as the list's source; a failed number parse leaves 0.
        /// </summary>
        private async void FillPageBuckets(string hitResult)
        {
            string[] sep = { "-END_OF_RECORD-\r\n" };
            string[] sep2 = { "-END_FIELD-" };
            string[] sep3 = { ":" };
            int starRating, lfDocId;

            // A record ends with "-END_OF_RECORD-" followed by CRLF; empty pieces are dropped, so
            // text with no records gives an empty batch.
            string[] records = hitResult.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            m_HeadNotes.Clear();

            for (int ic = 0; ic < records.Length; ic++)
            {
                starRating = 0;
                lfDocId = 0;
                string[] fields = records[ic].Split(sep2, StringSplitOptions.RemoveEmptyEntries);
                // The first field must split on ":" into at least three parts: id, rating and doc
                // id.
                if (fields.Length == 2)
                {
                    string[] parts = fields[0].Split(sep3, StringSplitOptions.RemoveEmptyEntries);
                    Int32.TryParse(parts[1].Trim(), out starRating);    
                    Int32.TryParse(parts[2].Trim(), out lfDocId);
                    m_HeadNotes.Add(new Headnote(parts[0], fields[1], lfDocId, starRating));
                }
                else
                {
                    // Any other record becomes one headline holding its first field as text. It
                    // also sets the match count to 1 through the backing field, which raises no
                    // QueryMatches change.
                    m_HeadNotes.Add(new Headnote("0", fields[0], 0, 0));
                    m_Matches = 1;
                }

            }
            // Binds the list to the scratch batch itself and not to HeadlinesItems.
            this.lstHeadlines.ItemsSource = m_HeadNotes;

        }

        /// <summary>
        /// Parses one result page into Headnote items for the infinite list. Each record needs at
        /// least seven fields: "id:rating:docId", the headline text, the court, the date of
        /// decision, the report info, the citation and the judge.
        /// </summary>
        private async Task<ObservableCollection<Headnote>> FillPageBucketsInfinite(string hitResult)
        {
            string[] sep = { "-END_OF_RECORD-\r\n" };
            string[] sep2 = { "-END_FIELD-" };
            string[] sep3 = { ":" };
            int starRating;

            string[] records = hitResult.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            // Cleared first so that the returned batch and its Count cover only this page.
            m_HeadNotes.Clear();

            for (int ic = 0; ic < records.Length; ic++)
            {
                starRating = 0;
                string[] fields = records[ic].Split(sep2, StringSplitOptions.RemoveEmptyEntries);
                // Records with fewer than seven fields add no item and only show a toast.
                if (fields.Length >= 7)
                {
                    string[] parts = fields[0].Split(sep3, StringSplitOptions.RemoveEmptyEntries);
                    string headlineId = parts[0];
                    Int32.TryParse(parts[1].Trim(), out starRating);
                    // Convert.ToInt64 throws on a non-numeric doc id, and the headline id below is
                    // converted the same way; only the rating falls back to 0.
                    long lfDocId = System.Convert.ToInt64(parts[2]);

                    Color bgcolor = ColorConverters.FromHex("#FFFFFF");
                    bool shareButtonVisibility = true;
                    bool favoriteButtonVisibility = false;
                    bool fullTextButtonVisibility = true;
                    bool showInListVisible = true;
                    string court = fields[2].Trim();
                    string dod = fields[3].Trim();
                    // Line breaks in the report info become paragraph tags so that it renders as
                    // separate paragraphs.
                    string rptInfo = fields[4].Replace("\r\n", "<p>");
                    string citation = fields[5].Trim();
                    string judge = fields[6].Trim();
                    string lfDocLine = "© JalvaNo Doc Id # " + lfDocId;
                    bool citationLineVisible = string.IsNullOrWhiteSpace(citation) ? false : true;
                    bool reportLineVisible = string.IsNullOrWhiteSpace(rptInfo)? false : true;

                    //ic = 19, page 1 -> 20     ---> ic + 1 + (1 - 1) * 10
                    //ic = 9,  page 1 -> 10

                    //ic = 19, page 2 -> 30     --> ic + 1 + (2 - 1) * 10       
                    //ic = 9,  page 2 -> 20

                    //ic = 19, page 3 -> 40     --> ic + 1 + (3 - 1) * 10
                    //ic = 9,  page 3 -> 30

                    long excerptPgCt = ic + 1 + (m_CurrentPage-1) * 10;
                    // With m_CurrentPage at 3, the first record (ic = 0) is labelled "Page 21".
                    string pageNo = "Page " + excerptPgCt.ToString();

                    // Must run before the Star and StarGray properties below, since they read the
                    // flags this sets for the current record.
                    UpdateStarsVisibilityStatus(starRating);

                    m_HeadNotes.Add(new Headnote()
                    {
                        HeadnoteText = fields[1],
                        HeadnoteId = headlineId,
                        HeadlineId = System.Convert.ToInt64(headlineId),
                        LFDocId = lfDocId,
                        StarRating = starRating,
                        BackgroundColor = bgcolor,
                        ShareVisible = shareButtonVisibility,
                        FavoriteVisible = favoriteButtonVisibility,
                        FullTextVisible = fullTextButtonVisibility,
                        ShowInList  = showInListVisible,
                        Court = court,
                        Judge = judge,
                        DOD = dod,
                        ReportedIn = rptInfo,
                        Citation = citation,
                        JalvaNoDocIdLine = lfDocLine,
                        CitationVisible = citationLineVisible,
                        ReportLineVisible = reportLineVisible,
                        PageNumber = pageNo,
                        Star1 = GetStarYellowVisibility(1),
                        Star2 = GetStarYellowVisibility(2),
                        Star3 = GetStarYellowVisibility(3),
                        Star4 = GetStarYellowVisibility(4),
                        Star5 = GetStarYellowVisibility(5),
                        Star6 = GetStarYellowVisibility(6),
                        Star7 = GetStarYellowVisibility(7),
                        Star8 = GetStarYellowVisibility(8),
                        Star9 = GetStarYellowVisibility(9),
                        Star10 = GetStarYellowVisibility(10),
                        StarGray1 = GetStarGrayVisibility(1),
                        StarGray2 = GetStarGrayVisibility(2),
                        StarGray3 = GetStarGrayVisibility(3),
                        StarGray4 = GetStarGrayVisibility(4),
                        StarGray5 = GetStarGrayVisibility(5),
                        StarGray6 = GetStarGrayVisibility(6),
                        StarGray7 = GetStarGrayVisibility(7),
                        StarGray8 = GetStarGrayVisibility(8),
                        StarGray9 = GetStarGrayVisibility(9),
                        StarGray10 = GetStarGrayVisibility(10)
                    }); ;
                }
                else
                {
                    // Shown once for each record that has too few fields.
                    DependencyService.Get<IMessage>().LongAlert("Processing result. Please wait...");
                }

            }

            // Returns the shared m_HeadNotes object, which the next parse will clear.
            return await Task.FromResult(m_HeadNotes);

        }

        /// <summary>
        /// Turns a rating into a count of yellow stars and sets the flag lists: 1 gives 1 star, 2
        /// to 10 give 2, each further band of ten up to 50 adds one, 51 to 70 give 7, 71 to 90 give
        /// 8, 91 to 100 give 9, and above 100 gives 10. For example, a rating of 35 gives 5 yellow
        /// stars and 5 gray ones.
        /// </summary>
        private void UpdateStarsVisibilityStatus(int starRating)
        {
            int starPos = 0;

            if(starRating > 0)
            {
                if(starRating == 1)
                {
                    starPos = 1;
                }
                else if (starRating > 1 && starRating <=10)
                {
                    starPos = 2;
                }
                else if (starRating > 10 && starRating <=20)
                {
                    starPos = 3;
                }
                else if (starRating > 20 && starRating <= 30)
                {
                    starPos = 4;
                }
                else if (starRating > 30 && starRating <= 40)
                {
                    starPos = 5;
                }
                else if (starRating > 40 && starRating <= 50)
                {
                    starPos = 6;
                }
                else if (starRating > 50 && starRating <= 70)
                {
                    starPos = 7;
                }
                else if (starRating > 70 && starRating <= 90)
                {
                    starPos = 8;
                }
                else if (starRating > 90 && starRating <= 100)
                {
                    starPos = 9;
                }
                else if (starRating > 100)
                {
                    starPos = 10;
                }
            }

            // All stars are reset to gray first so that no flag is left over from the previous
            // record.
            for (int ic=0; ic<m_ImgStars.Count; ic++)
            {
                this.m_ImgStars[ic] = false;
                this.m_ImgStarsGray[ic] = true;
            }

            // Only the first starPos entries turn yellow; a rating of 0 or below keeps all ten
            // gray.
            if (starRating > 0)
            {
                for (int ic = 0; ic < starPos; ic++)
                {
                    this.m_ImgStarsGray[ic] = false;
                    this.m_ImgStars[ic] = true;
                }
            }
            else
            {
                for (int ic = 0; ic < m_ImgStars.Count; ic++)
                {
                    this.m_ImgStars[ic] = false;
                    this.m_ImgStarsGray[ic] = true;
                }
            }
        }

        /// <summary>
        /// starPos counts from 1, so it must lie between 1 and 10 to index the ten-entry list.
        /// </summary>
        private bool GetStarYellowVisibility(int starPos)
        {
            return this.m_ImgStars[starPos-1];
        }

        private bool GetStarGrayVisibility(int starPos)
        {
            return this.m_ImgStarsGray[starPos-1];
        }

        private void ImageButton_Clicked(object sender, EventArgs e)
        {
            ImageButton btn = (ImageButton)sender;
            string id = btn.ClassId;

        }

        /// <summary>
        /// The tapped label's ClassId holds the headline id; the first item with that id gives the
        /// text and document URL to share.
        /// </summary>
        private async void TapGestureRecognizerShare_Tapped(object sender, EventArgs e)
        {
            Label lb = (Label)sender;
            string id = lb.ClassId;

            string headNoteText = "";
            string docUrl = "";

            // If no item matches, both stay empty and the shared text holds only the heading line.
            foreach(Headnote h in HeadlinesItems.Where(h => h.HeadlineId.ToString() == id))
            {
                headNoteText = h.HeadnoteText;
                docUrl = h.DocURL;
                break;
            }


            // we need to convert to raw text
            HtmlDocument htmlDoc = new HtmlDocument();
            // HtmlAgilityPack's InnerText drops the markup, such as the paragraph tags inserted
            // while parsing, and keeps the text.
            htmlDoc.LoadHtml(headNoteText);
            string output = htmlDoc.DocumentNode.InnerText;
            headNoteText = "JalvaNo Headlines \r\n" + output + "\r\n" + docUrl;

            await this.ShareText(headNoteText);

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
            var item = e.Item as Headnote;
        }

        /// <summary>
        /// The label's ClassId must hold a numeric doc id, because long.Parse throws on anything
        /// else.
        /// </summary>
        private void TapGestureRecognizerFullText_Tapped(object sender, EventArgs e)
        {
            Label lb = (Label)sender;
            long lfDocId = long.Parse(lb.ClassId);

            // Stored before the call, because ApiShowDocument reads this field rather than taking
            // the id.
            m_LFDocId = lfDocId;

            DisplayFullText(lfDocId);
        }

        /// <summary>
        /// Builds the judgment URL for the doc id, asks the server for the app mode, and decides
        /// what to open from that result. The busy indicator stays on until the whole chain of
        /// checks finishes.
        /// </summary>
        private async void DisplayFullText(long lfDocId)
        {
            string token = "";
            // For doc id 42 the key is "(BS42):Record".
            string fetchKey = "(BS" + lfDocId.ToString() + "):Record";
            string judgmentVerb = m_HMSysService.MakeEncryptedVerb(fetchKey, m_PageNext, LfQueryType.Docid, 0, 0, "R", "MEGADIG", 0, "F", "HMKAPIHD");
            m_DocumentUrl = m_HMLawService.GetJudgmentUrl(judgmentVerb);

            SetUIBusy(true);

            // The mode read here is also saved through PersistAppMode.
            string appMode = await m_HMSysService.ApiGetAppMode();
            m_HMSysService.PersistAppMode(appMode);

            // Free mode opens the document at once. Paid mode needs a valid token and then a valid
            // license. A mode that is neither opens nothing.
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
                        // Without a license the package list is loaded first so that PackagePage
                        // can offer it, with the URL to open afterwards.
                        await FetchPackageDetails();
                        await Navigation.PushAsync(new PackagePage(m_PackDetails, m_HMLawService, m_DocumentUrl));
                    }
                }
                else
                {
                    // With a token that fails the check, the login page gets the URL to open after
                    // signing in.
                    await Navigation.PushAsync(new LoginPage(m_HMLawService, m_DocumentUrl));
                }
            }

            SetUIBusy(false);
        }


        /// <summary>
        /// Opens the judgment with the doc id stored by the last full-text tap; the push is not
        /// awaited.
        /// </summary>
        private void ApiShowDocument(string docUrl)
        {
            Navigation.PushAsync(new JudgmentPage(docUrl, m_LFDocId, m_HMLawService));

        }


        /// <summary>
        /// Fetches one hitlist page for the stored query under the current SortType. It returns the
        /// raw text or "" after showing an alert, and IsFetching is cleared on every path.
        /// </summary>
        public async Task<string> FetchHitlistPage(int pageNo)
        {
            string hitlistVerb = "";

            IsFetching = true;

            // The page number and sort type set here decide which slice and which order the server
            // returns.
            hitlistVerb = m_HMSysService.MakeEncryptedVerb(m_CplQuery, pageNo, LfQueryType.Main, 0, 0, this.SortType, "MEGADIG", 0, "F", "FAPI", "V");

            string hitlistResult = await m_HMSysService.ApiFetchHitlistPage(hitlistVerb);
            // The service reports failure as "ERRORNET" (no network) or "ERROR" (server busy) in
            // place of hit text.
            if (hitlistResult.ToString().Equals("ERRORNET"))
            {
                IsFetching = false;
                await DisplayAlert("Headlines", "No Internet", "OK");
                // On an error m_HitContent keeps its earlier text, but callers that assign the
                // result store the "" returned here.
                return "";
            }
            else if (hitlistResult.ToString().Equals("ERROR"))
            {
                IsFetching = false;
                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                return "";
            }
            else
            {
                m_HitContent = hitlistResult;
            }

            IsFetching = false;

            return m_HitContent;
        }


        /// <summary>
        /// The toolbar item's ClassId holds the sort to switch to: "D" means date. After a
        /// successful fetch the list is replaced and ClassId and the button text change to offer
        /// the other sort.
        /// </summary>
        private async void toolbarSort_Clicked(object sender, EventArgs e)
        {
            ToolbarItem tb = (ToolbarItem)sender;
            // The reset comes before the fetch so that the new list is numbered from "Page 1".
            m_CurrentPage = 1;
            if (tb.ClassId == "D")
            {
                this.SortType = "D";

                // The sort is restarted from page 1 under the new SortType. A failed fetch keeps
                // the list and the previous sort.
                m_HitContent = await FetchHitlistPage(1);
                if (m_HitContent == "") { this.SortType = "R"; return; }
                
                var items = await FillPageBucketsInfinite(m_HitContent);

                // The list is cleared and refilled with the first page, and infinite scrolling
                // then continues from a count of 10.
                this.HeadlinesItems.Clear();
                this.HeadlinesItems.AddRange(items);

                // ClassId is flipped only after success, so a failed fetch leaves the button
                // offering the same sort.
                tb.ClassId = "R";
                this.toolbarSort.Text = "Sort By Relevance";
                lblMatches.Text = m_Matches.ToString() + " Headlines found, sorted by Date";
            }
            else
            {
                this.SortType = "R";

                m_HitContent = await FetchHitlistPage(1);
                if (m_HitContent == "") { this.SortType = "D"; return; }

                var items = await FillPageBucketsInfinite(m_HitContent);

                this.HeadlinesItems.Clear();
                this.HeadlinesItems.AddRange(items);

                tb.ClassId = "D";
                this.toolbarSort.Text = "Sort By Date";
                lblMatches.Text = m_Matches.ToString() + " Headlines found, sorted by Relevancy";
            }
        }

        /// <summary>
        /// Replaces this page with a new HomePage; the order of steps differs by platform.
        /// </summary>
        private async void toolbarHome_Clicked(object sender, EventArgs e)
        {
            // Outside Android the home page is pushed first and this page removed after; on
            // Android this page is popped (not awaited) before the push.
            if (Device.RuntimePlatform != Device.Android)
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
        /// Sets the page's IsBusy and shows or hides the indicator directly, apart from the
        /// IsFetching binding.
        /// </summary>
        private void SetUIBusy(bool isDoingWork)
        {
            base.IsBusy = isDoingWork;
            activityInd.IsVisible = isDoingWork;
            activityInd.IsRunning = isDoingWork;

        }

        /// <summary>
        /// Loads the license packages into m_PackDetails and shows the indicator while it works. It
        /// returns false after showing an alert on a network or server error, otherwise true.
        /// </summary>
        private async Task<bool> FetchPackageDetails()
        {
            string hitResult = "";
            string[] sep = { "-END_OF_RECORD-\r\n" };
            string[] sep2 = { "-END_FIELD-" };
            long licenseId = 0;
            string licensePackageName = "";

            activityInd.IsVisible = true;
            activityInd.IsRunning = true;

            hitResult = await m_HMSysService.ApiFetchPackageDetails();
            // Same error replies as the hitlist fetch, each with its own alert.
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

            string[] records = hitResult.Split(sep, StringSplitOptions.RemoveEmptyEntries);

            foreach (string record in records)
            {
                string[] fields = record.Split(sep2, StringSplitOptions.RemoveEmptyEntries);
                // A record needs exactly two fields, id and name; a bad id parses to 0, and any
                // other shape adds a Pack with id 0 named "Unknown".
                if (fields.Length == 2)
                {
                    Int64.TryParse(fields[0], out licenseId);
                    licensePackageName = fields[1];
                    // The list is not cleared here, so packages from earlier calls stay in it.
                    m_PackDetails.Add(new Pack(licenseId, licensePackageName));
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

        
        /// <summary>
        /// Goes back to the page below this one on the stack.
        /// </summary>
        private async void ToolbarItemSearch_Clicked(object sender, EventArgs e)
        {
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Returns to the root page without awaiting the navigation.
        /// </summary>
        private void toolbarNews_Clicked(object sender, EventArgs e)
        {
            Navigation.PopToRootAsync();
        }
    }

}

/*
 * Shows legal headlines in a list that keeps loading as the user scrolls, fetched from a service
 * that returns a delimited text format, which is parsed into Headnote items. The constructor wires
 * up the InfiniteScrollCollection callbacks and the IsFetching bindings, then starts a one-shot
 * 3-second timer that loads page 1 and a one-shot 30-second timer that checks the app version.
 * Court filter choices are held only in the court labels' text colours; CourtFilterApplied reads
 * them back to choose between the filtered and unfiltered fetch calls. Each parse refills the
 * shared m_HeadNotes buffer and returns it. Tapping a full-text label either opens the document
 * URL directly or runs app-mode, token and licence checks first.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Xamarin.Forms.Internals;

using System.Collections.ObjectModel;

using Xamarin.Forms.Extended;
using ValmeRia.Services;
using Xamarin.Essentials;
using ValmeRia.Models;
using HtmlAgilityPack;
using System.Linq;

namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Headlines : ContentPage
    {
        /// <summary>
        /// Backing field for IsFetching; it starts false so the footer spinner is hidden until the
        /// first load.
        /// </summary>
        bool _isFetching = false;

        /// <summary>
        /// Raises PropertyChanged so that the footer, the activity indicator and the
        /// InfiniteScrollBehavior's IsLoadingMore binding all follow this one flag.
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

        string m_SelectedCourt = "";
        /// <summary>
        /// The setter also writes the court name into lblUserCourt. An empty value means no court
        /// has been chosen yet, and the court tap handler then opens CourtsPage instead of toggling
        /// the filter.
        /// </summary>
        public string SelectedCourt
        {
            get => m_SelectedCourt;

            set
            {
                m_SelectedCourt = value;
                lblUserCourt.Text = m_SelectedCourt;
            }
        }

        public InfiniteScrollCollection<Headnote> HeadlinesItems { get; }

        /// <summary>
        /// Sets the page's IsBusy and shows or hides the activity indicator directly. This is
        /// separate from IsFetching, so callers usually reset both.
        /// </summary>
        private void SetUIBusy(bool isDoingWork)
        {
            this.IsBusy = isDoingWork;
            activityInd.IsVisible = isDoingWork;
            activityInd.IsRunning = isDoingWork;
        }

        /// <summary>
        /// Set to 1 when a parsed record is a plain message rather than a headline row.
        /// </summary>
        int m_Matches = 0;
        string m_HitContent = "";
        int m_PageInit = 1;
        int m_TotalPages = 1;
        int m_PagePrevious = 1;
        int m_PageNext = 1;
        bool m_PageNextVisible = false;
        bool m_PagePreviousVisible = false;

        string m_VerbNext = "";
        string m_VerbPrev = "";
        long m_LFDocId = 0;
        /// <summary>
        /// Shared parse buffer. Both parsers clear and refill it, FillPageBucketsInfinite returns
        /// it, and OnCanLoadMore reads its Count to tell whether the last page was full.
        /// </summary>
        private ObservableCollection<Headnote> m_HeadNotes = new ObservableCollection<Headnote>();
        int m_HeadNoteIndex = 0;

        private List<string> m_StarRating = new List<string>();

        private string m_DocumentUrl = "";
        List<Pack> m_PackDetails = new List<Pack>();

        /// <summary>
        /// Court filter values sent to the filtered fetch. The court tap handler sets each one to
        /// "NA" when its label is not selected.
        /// </summary>
        string m_FilterUserCourt = "";
        string m_FilterSC = "";

        /// <summary>
        /// Replaced in the constructor by an instance built with m_HMLawService, so both services
        /// share the same law service object.
        /// </summary>
        MDSystemService m_HMSysService = new MDSystemService();
        JalvaNoService m_HMLawService = new JalvaNoService();

        System.Collections.Generic.IDictionary<string, object> m_AppProperties;

        /// <summary>
        /// Sets the court label, then builds the scroll collection and its bindings, and finally
        /// starts the timers. The binding setup has to come after InitializeComponent, because it
        /// uses the named XAML controls.
        /// </summary>
        public Headlines(string court)
        {
            InitializeComponent();

            SelectedCourt = court;
            // The setter has already written the empty string into the label, so placeholder text
            // replaces it here.
            if (SelectedCourt == "")
            {
                lblUserCourt.Text = "Select Court";
            }

            m_HMSysService = new MDSystemService(m_HMLawService);
            m_AppProperties = Application.Current.Properties;

            HeadlinesItems = new InfiniteScrollCollection<Headnote>
            {
                OnLoadMore = async () =>
                {

                    IsFetching = true;

                    // Page numbers start at 1 and assume 20 items per page. For example, with 60
                    // items loaded, 60 / 20 = 3, which increments to page 4.
                    var page = HeadlinesItems.Count / 20;
                    page++;

                    // Continues with whichever filter the court labels currently show, so later
                    // pages match the first filtered page.
                    if (CourtFilterApplied == true)
                    {
                        m_HitContent = await m_HMSysService.ApiFetchHeadlinesPageFiltered(page, "MAINAPP", m_FilterUserCourt, m_FilterSC);

                    }
                    else
                    {
                        m_HitContent = await m_HMSysService.ApiFetchHeadlinesPage(page, "MAINAPP");

                    }

                    // Clears the busy state before checking the result, so the spinner stops on
                    // error replies as well.
                    SetUIBusy(false);
                    IsFetching = false;

                    // The service signals failure in-band with the literal strings "ERRORNET" and
                    // "ERROR". On either one, an alert is shown and null is returned with no new
                    // items.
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
                    else
                    {
                        // The parsed page is returned to the collection, which adds it to the
                        // list.
                        var result = await FillPageBucketsInfinite(m_HitContent);

                        IsFetching = false;
                        return result;
                    }
                },

                OnCanLoadMore = () =>
                {

                    // More pages are requested only while fewer than 200 items are loaded and the
                    // last parsed page had exactly 20 entries. For example, a final page of 7 rows
                    // stops paging, and so does reaching 200 items after ten full pages.
                    if ((HeadlinesItems.Count < 200) && (m_HeadNotes.Count == 20))
                        return true;
                    else
                    {
                        return false;
                    }
                }
            };

            // The footer and the indicator bind to this page, so their visibility follows
            // IsFetching.
            gridFooter.BindingContext = this;
            activityInd.BindingContext = this;

            gridFooter.SetBinding(IsVisibleProperty, new Binding("IsFetching"));
            activityInd.SetBinding(IsVisibleProperty, new Binding("IsFetching"));

            // The behavior's IsLoadingMore is bound to IsFetching, so it sees when a load is in
            // progress.
            var behavior = new InfiniteScrollBehavior();
            behavior.BindingContext = this;
            behavior.SetBinding(InfiniteScrollBehavior.IsLoadingMoreProperty, "IsFetching");

            lstHeadlines.Behaviors.Add(behavior);

            // Both timers fire once, after 3 and 30 seconds.
            StartTimer();
            StartTimerVersion();
        }


        public void StartTimer()
        {

            // The callback returns false, so it runs only once. The first page is therefore loaded
            // 3 seconds after the page is built, not in the constructor itself.
            Device.StartTimer(TimeSpan.FromSeconds(3), () =>
            {
                // The work is marshalled to the UI thread because it touches controls and the
                // bound IsFetching flag.
                Device.BeginInvokeOnMainThread(() =>
                {
                    IsFetching = true;
                    SetUIBusy(true);
                    LoadHeadlinesInfinite();
                });

                return false; // True = Repeat again, False = Stop the timer
            });

        }

        public void StartTimerVersion()
        {

            Device.StartTimer(TimeSpan.FromSeconds(30), () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    CheckAppVersion();
                });

                return false; // True = Repeat again, False = Stop the timer
            });

        }

        /// <summary>
        /// Compares the server's version number with AppConstants.AppVersion and offers to open the
        /// platform store when the server's number is higher.
        /// </summary>
        private async void CheckAppVersion()
        {
            long latestVersion = 0;
            string updateUrl = "";

            // Android passes a package identifier and iOS passes a store URL. On any other
            // platform updateUrl stays empty.
            if (Device.RuntimePlatform == "Android")
            {
                updateUrl = "com.lawheadlines.app";
            }
            else if (Device.RuntimePlatform == "iOS")
            {
                updateUrl = "https://apps.apple.com/us/app/jalvano-headlines/id1377066642";
            }

            // If the reply does not parse, latestVersion stays 0 and no prompt appears.
            long.TryParse(await m_HMSysService.ApiGetAppVersion(), out latestVersion);
            string message = "You are using an outdated version of " + AppConstants.AppDisplayName + ". Please update your app.";
            if (latestVersion > AppConstants.AppVersion)
            {
                var result = await DisplayAlert("Update", message, "Update Now", "Later");
                if (result == true)
                {
                    DependencyService.Get<IOpenAppService>().LaunchPlayStore(updateUrl);

                }

            }
        }

        /// <summary>
        /// Fetches page 1 without a filter and replaces the whole list with it. The infinite scroll
        /// then continues from item count / 20 + 1.
        /// </summary>
        public async void LoadHeadlinesInfinite()
        {

            SetUIBusy(true);
            m_HitContent = await m_HMSysService.ApiFetchHeadlinesPage(1, "MAINAPP");

            SetUIBusy(false);
            IsFetching = false;

            if (m_HitContent.ToString().Equals("ERRORNET"))
            {
                await DisplayAlert("Headlines", "No Internet", "OK");
            }
            else if (m_HitContent.ToString().Equals("ERROR"))
            {
                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
            }
            else
            {
                var result = await FillPageBucketsInfinite(m_HitContent);
                // The list is cleared before the new page is added, so switching filters does not
                // mix old and new results.
                HeadlinesItems.Clear();
                HeadlinesItems.AddRange(result);
                // ItemsSource is bound to HeadlinesItems here rather than in the constructor, so
                // the list is first attached once a page has loaded successfully.
                lstHeadlines.BindingContext = this;
                lstHeadlines.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "HeadlinesItems");
            }


        }

        /// <summary>
        /// Same as LoadHeadlinesInfinite, but sends the current m_FilterUserCourt and m_FilterSC.
        /// The court tap handler sets both before calling this.
        /// </summary>
        public async void LoadHeadlinesInfiniteFiltered()
        {

            SetUIBusy(true);
            m_HitContent = await m_HMSysService.ApiFetchHeadlinesPageFiltered(1, "MAINAPP", m_FilterUserCourt, m_FilterSC);

            SetUIBusy(false);
            IsFetching = false;

            if (m_HitContent.ToString().Equals("ERRORNET"))
            {
                await DisplayAlert("Headlines", "No Internet", "OK");
            }
            else if (m_HitContent.ToString().Equals("ERROR"))
            {
                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
            }
            else
            {
                var result = await FillPageBucketsInfinite(m_HitContent);
                HeadlinesItems.Clear();
                HeadlinesItems.AddRange(result);
                lstHeadlines.BindingContext = this;
                lstHeadlines.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "HeadlinesItems");
            }


        }

        /// <summary>
        /// Re-parses the most recently fetched m_HitContent with the older two-field parser; pageNo
        /// is not read.
        /// </summary>
        public async void LoadHeadlines(int pageNo)
        {
            FillPageBuckets(m_HitContent);
        }

        /// <summary>
        /// Fetches page 1 unfiltered and shows it with the older parser, which sets ItemsSource
        /// directly to m_HeadNotes.
        /// </summary>
        public async void LoadHeadlines()
        {
            m_HitContent = await m_HMSysService.ApiFetchHeadlinesPage(1, "MAINAPP");
            FillPageBuckets(m_HitContent);
        }

        /// <summary>
        /// Older two-field format: field 0 is "text:starRating:lfDocId" and field 1 is the body. A
        /// non-two-field row becomes a message item and sets m_Matches.
        /// </summary>
        private async void FillPageBuckets(string hitResult)
        {
            string[] sepRec = { "-END_OF_RECORD-\r\n" };
            string[] sepData = { "-END_FIELD-" };
            string[] sepTag = { ":" };
            int starRating, lfDocId;

            // Empty pieces are dropped, so a trailing record separator does not produce an empty
            // record.
            string[] records = hitResult.Split(sepRec, StringSplitOptions.RemoveEmptyEntries);

            m_HeadNotes.Clear();

            for (int i = 0; i < records.Length; i++)
            {
                starRating = 0;
                lfDocId = 0;
                string[] fields = records[i].Split(sepData, StringSplitOptions.RemoveEmptyEntries);
                // For example, field 0 "Title:3:456" splits into parts "Title", "3" and "456",
                // giving star rating 3 and document id 456. A part that does not parse leaves its
                // value at 0.
                if (fields.Length == 2)
                {

                    string[] parts = fields[0].Split(sepTag, StringSplitOptions.RemoveEmptyEntries);
                    int.TryParse(parts[1].Trim(), out starRating);
                    int.TryParse(parts[2].Trim(), out lfDocId);

                    m_HeadNotes.Add(new Headnote(parts[0], fields[1], lfDocId, starRating));
                }
                else
                {
                    // Any other record is shown as a message item whose text is its first field.
                    m_HeadNotes.Add(new Headnote("0", fields[0], 0, 0) );
                    m_Matches = 1;
                }

            }

            // The ListView is pointed straight at the shared buffer, not at HeadlinesItems.
            lstHeadlines.ItemsSource = m_HeadNotes;

        }

        /// <summary>
        /// Parses the server's text format. Records are separated by "-END_OF_RECORD-" plus CRLF
        /// and fields by "-END_FIELD-". Field 0 is "headlineId:lfDocId", and fields 1 and 3 to 9
        /// are text, background hex, four booleans, publish date and document URL. A row with fewer
        /// than 10 fields becomes a plain message item.
        /// </summary>
        private async Task<ObservableCollection<Headnote> > FillPageBucketsInfinite(string hitResult)
        {
            string[] sepRec = { "-END_OF_RECORD-\r\n" };
            string[] sepData = { "-END_FIELD-" };
            string[] sepTag = { ":" };
            long headlineId = 0, lfDocId = 0;


            // Empty pieces are dropped, so a trailing record separator does not create an extra
            // record.
            string[] records = hitResult.Split(sepRec, StringSplitOptions.RemoveEmptyEntries);

            // Clearing here also empties the collection returned by the previous call, because the
            // same instance is returned each time.
            m_HeadNotes.Clear();

            for (int i = 0; i < records.Length; i++)
            {
                var dataRow = records[i].Split(sepData, StringSplitOptions.RemoveEmptyEntries);
                // A full row has 10 fields; dataRow[9] is read below.
                if (dataRow.Length >= 10)
                {

                    // For example, "123:456" gives headlineId 123 and lfDocId 456. Both use
                    // Convert.ToInt64, so a part that is not a number throws.
                    var dataIdentifier = dataRow[0].Split(sepTag, StringSplitOptions.RemoveEmptyEntries);
                    headlineId = Convert.ToInt64(dataIdentifier[0]);
                    lfDocId = Convert.ToInt64(dataIdentifier[1]);

                    Color bkg = ColorConverters.FromHex(dataRow[3].Trim());
                    Boolean shareVisible = Convert.ToBoolean(dataRow[4].Trim());
                    Boolean favoriteVisible = Convert.ToBoolean(dataRow[5].Trim());
                    Boolean fullTextVisible = Convert.ToBoolean(dataRow[6].Trim());
                    Boolean showInList = Convert.ToBoolean(dataRow[7].Trim());
                    string pubDate = dataRow[8].Trim();

                    // Packs the document id and URL into one string, for example
                    // "456-END_FIELD-<url>". TapGestureRecognizerFullText_Tapped splits it back
                    // apart from the label's ClassId.
                    string lfDocInfo = "" + lfDocId.ToString() + "-END_FIELD-" + dataRow[9].Trim();

                    // A positive lfDocId gets the full-text label. Other values are compared with
                    // the advertisement, article and bare-act constants, and a value that matches
                    // none of them leaves the label empty.
                    string fullTextLabel = "";
                    if (lfDocId > 0)
                        fullTextLabel = AppConstants.LABEL_FULLTEXT;
                    else if (lfDocId == AppConstants.CONTENT_ADVT)
                        fullTextLabel = AppConstants.LABEL_ADVT;
                    else if (lfDocId == AppConstants.CONTENT_ARTICLE)
                        fullTextLabel = AppConstants.LABEL_ARTICLE;
                    else if (lfDocId == AppConstants.CONTENT_BAREACT)
                        fullTextLabel = AppConstants.LABEL_BAREACT;

                    // Rows sent with a white background get alternating tints by record index: odd
                    // indexes use "#DDE8F9" and even ones use "#F3F7FD". Any other colour is kept
                    // as sent.
                    if (dataRow[3].Trim() == "#FFFFFF")
                    {
                        if ((i % 2) != 0)
                            bkg = ColorConverters.FromHex("#DDE8F9");
                        else
                            bkg = ColorConverters.FromHex("#F3F7FD");
                    }

                    // The object initializer fills the Headnote fields the list binds to, and the
                    // font size is fixed at 16.
                    m_HeadNotes.Add(
                                    new Headnote
                                    {
                                        HeadnoteText = dataRow[1],
                                        HeadlineId = headlineId,
                                        LFDocId = lfDocId,
                                        LFDocInfo = lfDocInfo,
                                        BackgroundColor = bkg,
                                        ShareVisible = shareVisible,
                                        FavoriteVisible = favoriteVisible,
                                        FullTextVisible = fullTextVisible,
                                        ShowInList = showInList,
                                        PublishDate = pubDate,
                                        FullTextLabel = fullTextLabel,
                                        TextFontSize = 16
                                    }
                                    );
                }
                else
                {
                    // A short record becomes a message item from its first field, and paging
                    // through OnCanLoadMore still counts it as an entry.
                    m_HeadNotes.Add(new Headnote("0", dataRow[0], 0, 0));
                    m_Matches = 1;
                }

            }

            // Returns the shared m_HeadNotes instance, not a copy.
            return m_HeadNotes;

        }

        private void ImageButton_Clicked(object sender, EventArgs e)
        {

            ImageButton btnShare = (ImageButton)sender;
            var Id = btnShare.ClassId;

        }

        /// <summary>
        /// The label's ClassId holds the headline id. The first matching item in HeadlinesItems
        /// supplies the text, with its document id appended when that id is positive; if nothing
        /// matches, only the heading is shared.
        /// </summary>
        private async void TapGestureRecognizerShare_Tapped(object sender, EventArgs e)
        {

            Label shareLabel = (Label)sender;
            var id = Convert.ToInt64(shareLabel.ClassId);

            string text = "";
            foreach (var hl in HeadlinesItems.Where(h => h.HeadlineId == id))
            {
                text = hl.HeadnoteText;
                if (hl.LFDocId > 0)
                {
                    text = text + "\r\nLaw Finder Doc Id # " + hl.LFDocId.ToString();
                }
                break;
            }

            // The headline text may contain HTML, so it is parsed with HtmlAgilityPack and only
            // InnerText is shared.
            var doc = new HtmlDocument();
            doc.LoadHtml(text);

            var shareText = doc.DocumentNode.InnerText;
            text = "JalvaNo Headlines \r\n" + shareText;
            await ShareText(text);

        }

        /// <summary>
        /// Opens the platform share sheet through Xamarin.Essentials with the given text and a
        /// fixed title.
        /// </summary>
        public async Task ShareText(string text)
        {
            var request = new ShareTextRequest
            {
                Text = text,
                Title = "Share Headline"
            };

            await Share.RequestAsync(request);
        }


        private void lstHeadlines_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            Headnote selectedItem = (Headnote)e.Item;

        }


        /// <summary>
        /// ClassId carries the LFDocInfo string built by the parser. A positive id goes through
        /// DisplayFullText and its access checks; any other id opens the URL directly.
        /// </summary>
        private void TapGestureRecognizerFullText_Tapped(object sender, EventArgs e)
        {
            var lbl = (Label)sender;
            var id = lbl.ClassId;
            long lfDocId = 0;
            string docUrl = "";

            var sep = new string[] { "-END_FIELD-" };
            // StringSplitOptions.None keeps empty pieces, so "456-END_FIELD-" still gives arg[1]
            // as an empty string.
            var arg = id.Split(sep, StringSplitOptions.None);

            long.TryParse(arg[0], out lfDocId);
            // Stored in a field because ApiShowDocument reads m_LFDocId, not a parameter.
            m_LFDocId = lfDocId;
            docUrl = arg[1];
            m_DocumentUrl = docUrl;

            if (lfDocId > 0)
            {
                DisplayFullText(lfDocId);
            }
            else
            {
                ApiShowDocument(m_DocumentUrl);
            }
        }

        /// <summary>
        /// Builds the document URL from an encrypted verb for the key "(BS&lt;id&gt;):Record". For
        /// example, id 456 gives "(BS456):Record". The app mode then decides the route: free opens
        /// the document, and paid needs a valid token and licence. Any other mode opens nothing.
        /// </summary>
        private async void DisplayFullText(long lfDocId)
        {
            var fetchKey = "(BS" + lfDocId.ToString() + "):Record";
            var judgmentVerb = m_HMSysService.MakeEncryptedVerb(fetchKey, m_PageNext, LfQueryType.Docid, 0, 0, "R", AppConstants.InternalDatabaseName, 0, "F", "HMKAPIHD");

            m_DocumentUrl = m_HMLawService.GetJudgmentUrl(judgmentVerb);

            SetUIBusy(true);

            var appMode = await m_HMSysService.ApiGetAppMode();
            // The mode is saved before branching, so other code that reads the saved mode sees the
            // latest server value.
            m_HMSysService.PersistAppMode(appMode);
            if (appMode == AppConstants.APPMODE_FREE)
            {
                ApiShowDocument(m_DocumentUrl);
            }
            else if (appMode == AppConstants.APPMODE_PAID)
            {
                var authToken = m_HMSysService.GetAuthenticationToken();
                Boolean tokenOk = await m_HMSysService.ApiVerifyToken(authToken);

                if (tokenOk == true)
                {
                    var licOk = await m_HMSysService.ApiVerifyUserLicense(authToken);
                    if (licOk == true)
                    {
                        ApiShowDocument(m_DocumentUrl);
                    }
                    else
                    {
                        // With a valid token but no licence, the package list is loaded first so
                        // that PackagePage can show it along with the document URL to open
                        // afterwards.
                        await FetchPackageDetails();
                        await Navigation.PushAsync(new PackagePage(m_PackDetails, m_HMLawService, m_DocumentUrl));
                    }

                }
                else
                {
                    // With an invalid token the user is sent to LoginPage, which is given the
                    // document URL.
                    await Navigation.PushAsync(new LoginPage(m_HMLawService, m_DocumentUrl));

                }
            }

            // Reached after every branch, including the pushes, so the indicator always stops when
            // the method finishes without an exception.
            SetUIBusy(false);

        }

        /// <summary>
        /// Fetches the package list, shows the same error alerts as the headline fetches, and
        /// returns false on "ERRORNET" or "ERROR" and true otherwise. The indicator is driven
        /// directly here, not through SetUIBusy.
        /// </summary>
        private async System.Threading.Tasks.Task<Boolean> FetchPackageDetails()
        {
            var xml = "";
            var sep = new string[] { "-END_OF_RECORD-\r\n" };
            var sep2 = new string[] { "-END_FIELD-" };
            long id = 0;
            string packName = "";

            activityInd.IsVisible = true;
            activityInd.IsRunning = true;

            xml = await m_HMSysService.ApiFetchPackageDetails();

            if (xml.ToString().Equals("ERRORNET"))
            {
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;
                await DisplayAlert("Headlines", "No Internet", "OK");
                return false;
            }
            else if (xml.ToString().Equals("ERROR"))
            {
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;
                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                return false;
            }
            else
            {
                var rows = xml.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                foreach (var r in rows)
                {
                    var arg = r.Split(sep2, StringSplitOptions.RemoveEmptyEntries);
                    // A two-field row becomes Pack(id, name), with id 0 when the id does not
                    // parse. Any other row becomes Pack(0, "Unknown").
                    if (arg.Length == 2)
                    {
                        long.TryParse(arg[0], out id);

                        packName = arg[1];

                        m_PackDetails.Add(new Pack(id, packName));
                    }
                    else
                    {
                        m_PackDetails.Add(new Pack(0, "Unknown"));
                    }
                }
            }


            activityInd.IsVisible = false;
            activityInd.IsRunning = false;

            return true;
        }

        /// <summary>
        /// Opens JudgmentPage for the URL together with the most recently stored m_LFDocId.
        /// </summary>
        private void ApiShowDocument(string docUrl)
        {
            Navigation.PushAsync(new JudgmentPage(docUrl, m_LFDocId, m_HMLawService));
        }

        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            var court = "All Courts";
            // An existing SearchPage in the stack is reused, with its court reset, rather than a
            // new one being created; it is taken out of the stack before it is pushed again.
            var pages = Navigation.NavigationStack.Where(p => p is SearchPage).ToList();
            if (pages.Count > 0)
            {
                SearchPage page = (SearchPage)pages[0];
                page.SelectedCourt = court;
                Navigation.RemovePage(page);
                await Navigation.PushAsync(page);
            }
            else
            {
                // No SearchPage is in the stack yet, so a new one is created for "All Courts".
                await Navigation.PushAsync(new SearchPage(court, m_HMLawService));
            }

        }

        /// <summary>
        /// On Android the current page is popped before HomePage is pushed. On other platforms
        /// HomePage is pushed on top of this page.
        /// </summary>
        private async void ToolBarItemHome_Clicked(object sender, EventArgs e)
        {

            if (Device.RuntimePlatform != Device.Android)
            {
                await Navigation.PushAsync(new HomePage(m_HMLawService), true);
            }
            else
            {

                await Navigation.PopAsync(true);
                await Navigation.PushAsync(new HomePage(m_HMLawService), true);
            }

        }

        /// <summary>
        /// ClassId holds the headline id, which Int64.Parse converts. The token is checked before
        /// saving, and an invalid token leads to LoginPage.
        /// </summary>
        private async void TapGestureRecognizerFavorite_Tapped(object sender, EventArgs e)
        {
            var xml = "";
            Label favLabel = (Label)sender;
            var id = favLabel.ClassId;
            var headlineId = Int64.Parse(id);

            SetUIBusy(true);
            var authToken = m_HMSysService.GetAuthenticationToken();
            var tokenOk = await m_HMSysService.ApiVerifyToken(authToken);
            SetUIBusy(false);

            if (tokenOk == true)
            {
                xml = await m_HMSysService.ApiSaveFavorite(headlineId, authToken, "MAINAPP");
                long favoriteId;
                // The server replies with the new favorite id as text. A reply that does not parse
                // leaves favoriteId at 0.
                long.TryParse(xml, out favoriteId);

                // The confirmation toast is shown only when the server saved the favorite.
                if (favoriteId > 0)
                    DependencyService.Get<IMessage>().LongAlert("Marked as favorite");
            }
            else
            {
                await Navigation.PushAsync(new LoginPage(m_HMLawService, m_DocumentUrl));
            }

        }

        /// <summary>
        /// Handles three cases. "All" selects All, clears the other labels and reloads unfiltered.
        /// "UserCourt" with no court chosen opens CourtsPage. Any other tap toggles that label and
        /// then reloads, filtered or unfiltered.
        /// </summary>
        private void TapGestureRecognizerCourt_Tapped(object sender, EventArgs e)
        {
            var lbl = sender as Label;

            if (lbl.ClassId == "All")
            {
                lblAllCourts.TextColor = m_ForeSel;
                lblAllCourts.BackgroundColor = m_BackSel;
                DeselectOtherCourts();
                LoadHeadlinesInfinite();

            }
            else if ((lbl.ClassId == "UserCourt") && (SelectedCourt == ""))
            {
                Navigation.PushAsync(new CourtsPage(this), true);
            }
            else
            {
                ToggleLabel(lbl);
                // For example, with only the Supreme Court label selected, m_FilterSC becomes
                // "Supreme" and m_FilterUserCourt becomes "NA", and All is shown as not selected.
                if (CourtFilterApplied == true)
                {
                    lblAllCourts.TextColor = m_ForeSelNot;
                    lblAllCourts.BackgroundColor = m_BackSelNot;

                    if (lblSC.TextColor == m_ForeSel)
                    {
                        m_FilterSC = "Supreme";
                    }
                    else
                    {
                        m_FilterSC = "NA";
                    }

                    if (lblUserCourt.TextColor == m_ForeSel)
                    {
                        m_FilterUserCourt = SelectedCourt;
                    }
                    else
                    {
                        m_FilterUserCourt = "NA";
                    }

                    LoadHeadlinesInfiniteFiltered();

                }
                else
                {
                    lblAllCourts.TextColor = m_ForeSel;
                    lblAllCourts.BackgroundColor = m_BackSel;
                    LoadHeadlinesInfinite();

                }

            }


        }


        /// <summary>
        /// The filter state is derived only from label text colours. A label counts as selected
        /// when its text colour equals m_ForeSel.
        /// </summary>
        private bool CourtFilterApplied
        {
            get => (lblUserCourt.TextColor == m_ForeSel) || (lblSC.TextColor == m_ForeSel);

        }

        /// <summary>
        /// The selected colours are the reverse of the unselected ones, and ToggleLabel swaps a
        /// label between the two pairs.
        /// </summary>
        Color m_ForeSel = Color.White;
        Color m_BackSel = Color.FromHex("FF1616");
        Color m_ForeSelNot = Color.FromHex("FF1616");
        Color m_BackSelNot = Color.White;

        private void ToggleLabel(Label tstLabel)
        {
            if (IsLabelSelected(tstLabel))
            {
                tstLabel.TextColor = m_ForeSelNot;
                tstLabel.BackgroundColor = m_BackSelNot;
            }
            else
            {
                tstLabel.TextColor = m_ForeSel;
                tstLabel.BackgroundColor = m_BackSel;
            }

        }

        /// <summary>
        /// Compares with Color.White, which is the same value as m_ForeSel, so this agrees with
        /// CourtFilterApplied.
        /// </summary>
        private Boolean IsLabelSelected(Label testLbl)
        {
            if (testLbl.TextColor == Color.White)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Resets both court labels to the unselected colours, so CourtFilterApplied becomes false.
        /// </summary>
        private void DeselectOtherCourts()
        {
            lblUserCourt.TextColor = m_ForeSelNot;
            lblSC.TextColor = m_ForeSelNot;
            lblUserCourt.BackgroundColor = m_BackSelNot;
            lblSC.BackgroundColor = m_BackSelNot;

        }

        /// <summary>
        /// Opens CourtsPage and passes this page to it, the same call the court label makes when no
        /// court is set.
        /// </summary>
        private void menuChangeCourt_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new CourtsPage(this), true);

        }

    }
}

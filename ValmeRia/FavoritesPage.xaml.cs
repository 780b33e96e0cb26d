/*
 * Shows the signed-in user's favorite headnotes in a list that grows as the user scrolls. The
 * constructor starts a one-shot timer that checks the stored token. A valid token is kept in
 * m_AuthToken and page 1 is loaded; otherwise the page is swapped for the login page. Each fetch
 * returns a delimited text blob that FillPageBucketsInfinite parses into Headnote rows in
 * m_HeadNotes, and the scroll callbacks read that collection to decide whether more pages exist.
 * Row taps share the cleaned text, open the full judgment after app-mode and license checks, or
 * delete the favorite on the server and drop the row.
 */
using HtmlAgilityPack;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.IO;

using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ValmeRia.Models;
using ValmeRia.Services;
using Xamarin.Forms.Extended;

namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class FavoritesPage : ContentPage
    {
        bool _isFetching;
        private string m_SelectedCourt = "";
        private int m_PageInit = 1;
        private int m_TotalPages = 1;
        private int m_Matches = 0;
        private string m_HitContent;
        private int m_PagePrevious = 1;
        private int m_PageNext = 1;
        private string m_VerbNext = "";
        private string m_VerbPrev = "";
        private long m_LFDocId = 0;
        private bool m_PageNextVisible = false;
        private bool m_PagePreviousVisible = false;
        /// <summary>
        /// Stays empty until the startup timer has verified a token, and every favorites fetch and
        /// delete sends it.
        /// </summary>
        private string m_AuthToken = "";
        /// <summary>
        /// Both parse methods clear this collection before filling it, so it holds only the rows of
        /// the most recent page.
        /// </summary>
        private ObservableCollection<Headnote> m_HeadNotes = new ObservableCollection<Headnote>();
        private List<String> m_StarRating = new List<String>();
        private string m_DocumentUrl = "";
        private int m_HeadNoteIndex = 0;
        private MDSystemService m_HMSysService;
        private JalvaNoService m_HMLawService;
        /// <summary>
        /// Filled by FetchPackageDetails and handed to PackagePage when a paid user has no license.
        /// </summary>
        private List<Pack> m_PackDetails = new List<Pack>();
        private IDictionary<string, object> m_AppProperties;
        /// <summary>
        /// Raising the change notification lets the footer, the activity indicator and the scroll
        /// behavior, all bound to this property, follow the loading state.
        /// </summary>
        public bool IsFetching
        {
            get { return _isFetching; }
            set { _isFetching = value; OnPropertyChanged("IsFetching"); }
        }
        /// <summary>
        /// The list's item source; the infinite-scroll callbacks append to it page by page.
        /// </summary>
        public InfiniteScrollCollection<Headnote> HeadlinesItems { get; }
        public FavoritesPage(Object jalvaNo)
        {
            InitializeComponent();
            // The argument must be a JalvaNoService; any other type throws InvalidCastException at
            // this cast.
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);
            m_AppProperties = Application.Current.Properties;
            HeadlinesItems = new InfiniteScrollCollection<Headnote>
            {
                OnLoadMore = async () =>
                {
                    IsFetching = true;
                    // The next page number comes from the rows already shown at 20 per page; with
                    // 40 rows, 40 / 20 = 2, plus one, so page 3 is requested.
                    int page = HeadlinesItems.Count / 20;
                    page++;
                    m_HitContent = await m_HMSysService.ApiFetchFavoritesPage(page, m_AuthToken, "MAINAPP");
                    SetUIBusy(false);
                    IsFetching = false;
                    // The service reports failures with the sentinel strings "ERRORNET" and
                    // "ERROR". In those cases an alert is shown and nothing is parsed.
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
                    var returnList = await FillPageBucketsInfinite(m_HitContent);
                    IsFetching = false;
                    return returnList;
                },
                OnCanLoadMore = () =>
                {
                    // Loading continues only while fewer than 200 rows are shown and the last
                    // parsed page had exactly 20 rows. For example, a final page of 13 rows gives
                    // 13 != 20, so scrolling stops asking for more.
                    return HeadlinesItems.Count < 200 && m_HeadNotes.Count == 20;
                }
            };
            
            gridFooter.BindingContext = this;
            activityInd.BindingContext = this;
            // The footer and the indicator are visible only while IsFetching is true.
            gridFooter.SetBinding(IsVisibleProperty, new Binding { Path = nameof(IsFetching) });
            activityInd.SetBinding(IsVisibleProperty, new Binding { Path = nameof(IsFetching) });
            var infiniteScrollBehavior = new InfiniteScrollBehavior();
            infiniteScrollBehavior.BindingContext = this;
            // Binding IsLoadingMore to IsFetching lets the behavior see when a load is already
            // running.
            infiniteScrollBehavior.SetBinding(InfiniteScrollBehavior.IsLoadingMoreProperty, nameof(IsFetching));
            lstHeadlines.Behaviors.Add(infiniteScrollBehavior);
            StartTimer();
        }
        public void StartTimer()
        {
            // The delay is one second. Returning false makes the timer fire once. The work is
            // marshaled to the main thread because it updates UI and navigates.
            Device.StartTimer(new TimeSpan(0, 0, 1), () =>
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    SetUIBusy(true);
                    string token = m_HMSysService.GetAuthenticationToken();
                    bool isvalid = await m_HMSysService.ApiVerifyToken(token);
                    SetUIBusy(false);
                    if (isvalid)
                    {
                        m_AuthToken = token;
                    }
                    else
                    {
                        // An invalid token replaces this page with the login page, which is told
                        // to come back to favorites.
                        Navigation.PopAsync();
                        await Navigation.PushAsync(new LoginPage(m_HMLawService, ReturningLinkRoute.FAVORITE));
                        return;
                    }
                    // The busy state set here is cleared by LoadHeadlinesInfinite once the first
                    // fetch returns.
                    SetUIBusy(true);
                    IsFetching = true;
                    LoadHeadlinesInfinite();
                });
                return false;
            });

        }
        /// <summary>
        /// Drives the page's IsBusy and the activity indicator together.
        /// </summary>
        private void SetUIBusy(bool isDoingWork)
        {
            IsBusy = isDoingWork;
            activityInd.IsVisible = isDoingWork;
            activityInd.IsRunning = isDoingWork;
        }
        /// <summary>
        /// Loads page 1, appends its rows to HeadlinesItems and only then binds the list. On a
        /// sentinel error the list is never bound.
        /// </summary>
        public async void LoadHeadlinesInfinite()
        {
            m_HitContent = await m_HMSysService.ApiFetchFavoritesPage(1, m_AuthToken, "MAINAPP");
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
            var headnotes = await FillPageBucketsInfinite(m_HitContent);
            HeadlinesItems.AddRange(headnotes);
            lstHeadlines.BindingContext = this;
            lstHeadlines.SetBinding(ItemsView<Cell>.ItemsSourceProperty, "HeadlinesItems", BindingMode.Default);
        }
        public async void LoadHeadlines(int pageNo)
        {
            FillPageBuckets(m_HitContent);
        }
        /// <summary>
        /// Fetches the first article page and parses it with the colon-based format of
        /// FillPageBuckets, not the favorites format.
        /// </summary>
        public async void LoadHeadlines()
        {
            m_HitContent = await m_HMSysService.ApiFetchArticlesPage(1);
            FillPageBuckets(m_HitContent);
        }
        /// <summary>
        /// Records end with "-END_OF_RECORD-\r\n" and hold two "-END_FIELD-" fields. The first
        /// field is "id:stars:docid" and the second is the text. For example,
        /// "17:4:9021-END_FIELD-text" becomes Headnote("17", "text", 9021, 4). A failed TryParse
        /// leaves 0. Any other field count becomes a text-only row and sets m_Matches to 1. The
        /// result is assigned to the list directly rather than through HeadlinesItems.
        /// </summary>
        private async void FillPageBuckets(string hitResult)
        {
            string[] sep = { "-END_OF_RECORD-\r\n" };
            string[] sep2 = { "-END_FIELD-" };
            string[] sep3 = { ":" };
            int starRating = 0;
            int lfDocId = 0;

            string[] lines = hitResult.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            m_HeadNotes.Clear();
            for (int i = 0; i < lines.Length; i++)
            {
                starRating = 0;
                lfDocId = 0;
                string[] fields = lines[i].Split(sep2, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 2)
                {
                    string[] parts = fields[0].Split(sep3, StringSplitOptions.RemoveEmptyEntries);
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
            lstHeadlines.ItemsSource = m_HeadNotes;
        }
        /// <summary>
        /// Each record holds fields separated by "-END_FIELD-". The fields are used as headline id,
        /// document id, headnote text, then index 4 as the favorite id and index 5 as the publish
        /// date, so a record needs six fields to be read. The Convert calls throw on non-numeric ids.
        /// </summary>
        async Task<ObservableCollection<Headnote>> FillPageBucketsInfinite(string hitResult)
        {
            // The record separator includes "\r\n", so records must end with CRLF to be split
            // apart.
            string[] sep = { "-END_OF_RECORD-\r\n" };
            string[] sep2 = { "-END_FIELD-" };
            string[] sep3 = { ":" };
            int lfDocId = 0;
            int favoriteId = 0;

            string[] lines = hitResult.Split(sep, StringSplitOptions.RemoveEmptyEntries);

            m_HeadNotes.Clear();
            for (int i = 0; i < lines.Length; i++)
            {
                lfDocId = 0;
                favoriteId = 0;
                string[] fields = lines[i].Split(sep2, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length >= 6)
                {
                    Int64 headlineId = Convert.ToInt64(fields[0]);
                    lfDocId = Convert.ToInt32(fields[1]);
                    favoriteId = Convert.ToInt32(fields[4]);
                    string sdate = fields[5].Trim();
                    Color backClr = ColorConverters.FromHex("#FFFFFF");
                    bool showShare = true;
                    bool showFavorite = true;
                    bool showFullText = true;
                    bool showInList = true;
                    // Rows alternate by their position within this page: odd indexes get #DDE8F9
                    // and even indexes #F3F7FD. The pattern restarts at index 0 on every page.
                    if (i % 2 != 0)
                    {
                        backClr = ColorConverters.FromHex("#DDE8F9");
                    }
                    else
                    {
                        backClr = ColorConverters.FromHex("#F3F7FD");
                    }
                    Headnote hn = new Headnote()
                    {
                        HeadnoteText = fields[2],
                        HeadlineId = headlineId,
                        LFDocId = lfDocId,
                        BackgroundColor = backClr,
                        ShareVisible = showShare,
                        FavoriteVisible = showFavorite,
                        FullTextVisible = showFullText,
                        ShowInList = showInList,
                        DocURL = "",
                        FavoriteId = favoriteId,
                        PublishDate = sdate,
                    };
                    m_HeadNotes.Add(hn);
                }
                else
                {
                    // A record with fewer than six fields is shown as a plain text row with zero
                    // ids. This row can carry a server message such as "no matches".
                    m_HeadNotes.Add(new Headnote("0", fields[0], 0, 0));
                    m_Matches = 1;

                }
            }
            // The returned collection is m_HeadNotes itself, which is why OnCanLoadMore can test
            // the size of the page just parsed.
            return m_HeadNotes;
        }
        private void ImageButton_Clicked(object sender, EventArgs e)
        {
            ImageButton imgBtn = (ImageButton)sender;
            string strHeadline = imgBtn.ClassId;
        }

        private async void TapGestureRecognizerShare_Tapped(object sender, EventArgs e)
        {
            Label lbl = (Label)sender;
            string sHeadlineId = lbl.ClassId;
            string strHeadNoteText = "";
            string strJalvaNoId = "";
            // The label's ClassId is matched against each row's HeadlineId as a string, and the
            // first match is used. With no match, the shared text carries an empty body and no
            // document id.
            foreach (var headnoteItem in (from h in HeadlinesItems where h.HeadlineId.ToString() == sHeadlineId select h))
            {
                strHeadNoteText = headnoteItem.HeadnoteText;
                strJalvaNoId = "JalvaNo Doc Id # " + headnoteItem.LFDocId.ToString();
                break;
            }
            // The headnote is HTML, so its InnerText is used to strip tags; "<b>Held</b> that"
            // becomes "Held that".
            HtmlAgilityPack.HtmlDocument doc = new HtmlAgilityPack.HtmlDocument();
            doc.LoadHtml(strHeadNoteText);
            var strCleanString = doc.DocumentNode.InnerText;

            strHeadNoteText = "JalvaNo Headlines \r\n" + strCleanString + "\r\n" + strJalvaNoId;
            await ShareText(strHeadNoteText);
        }
        public async Task ShareText(string text)
        {
            // Opens the platform share sheet with the composed text.
            await Share.RequestAsync(new ShareTextRequest
            {
                Text = text,
                Title = "Share Headline"
            });
        }

        private void lstHeadlines_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            Headnote hn = (Headnote)e.Item;
        }

        private void TapGestureRecognizerFullText_Tapped(object sender, EventArgs e)
        {
            Label lbl = (Label)sender;
            string strLFDocId = lbl.ClassId;
            // The ClassId must be numeric or long.Parse throws. The value is kept in m_LFDocId
            // because ApiShowDocument passes it to JudgmentPage.
            long lfDocId = long.Parse(strLFDocId);
            m_LFDocId = lfDocId;
            DisplayFullText(lfDocId);
        }
        private async void DisplayFullText(long lfDocId)
        {
            string fetchKey = "";
            string judgmentVerb = "";

            // For document 9021 the fetch key is "(BS9021):Record". It is wrapped into an
            // encrypted verb, and that verb is turned into the judgment URL.
            fetchKey = "(BS" + lfDocId.ToString() + "):Record";
            judgmentVerb = m_HMSysService.MakeEncryptedVerb(fetchKey, m_PageNext, LfQueryType.Docid, 0, 0, "R", "MEGADIG", 0, "F", "FAPI");
            m_DocumentUrl = m_HMLawService.GetJudgmentUrl(judgmentVerb);
            SetUIBusy(true);
            // The app mode is fetched and persisted on every tap. Free mode opens the document at
            // once. Paid mode needs a valid token and then a license. If the mode is neither,
            // nothing opens and only the busy state is cleared.
            string appMode = await m_HMSysService.ApiGetAppMode();
            m_HMSysService.PersistAppMode(appMode);
            if (appMode == AppConstants.APPMODE_FREE)
            {
                ApiShowDocument(m_DocumentUrl);
            }
            else if (appMode == AppConstants.APPMODE_PAID)
            {
                string token = m_HMSysService.GetAuthenticationToken();
                bool isValidToken = await m_HMSysService.ApiVerifyToken(token);
                if (isValidToken)
                {
                    bool userHasLicense = await m_HMSysService.ApiVerifyUserLicense(token);
                    if (userHasLicense)
                    {
                        ApiShowDocument(m_DocumentUrl);
                    }
                    else
                    {
                        // The package page is pushed after this call whatever it returns, so on a
                        // network error it receives whatever packs the list already holds.
                        await FetchPackageDetails();
                        await Navigation.PushAsync(new PackagePage(m_PackDetails, m_HMLawService, m_DocumentUrl));
                    }
                }
                else
                {
                    // The document URL is passed to the login page, presumably so it can be
                    // reopened after sign-in.
                    await Navigation.PushAsync(new LoginPage(m_HMLawService, m_DocumentUrl));
                }
            }
            SetUIBusy(false);
        }
        private void ApiShowDocument(string docUrl)
        {
            Navigation.PushAsync(new JudgmentPage(docUrl, m_LFDocId, m_HMLawService));
        }
        /// <summary>
        /// Toggles the indicator directly and does not set the page's IsBusy.
        /// </summary>
        public async Task<bool> VerifyToken(string token)
        {
            activityInd.IsVisible = true;
            activityInd.IsRunning = true;
            bool isvalid = await m_HMSysService.ApiVerifyToken(token);
            activityInd.IsVisible = false;
            activityInd.IsRunning = false;
            return isvalid;
        }

        private async void TapGestureRecognizerUnfavorite_Tapped(object sender, EventArgs e)
        {
            Label lbl = (Label)sender;
            string strFavoriteId = lbl.ClassId;
            // The label's ClassId holds the favorite id and must be numeric.
            Int64 favoriteId = Int64.Parse(strFavoriteId);
            Int64 unfavoriteResponse = 0;
            // The server answer is read as a number. Only a positive value counts as a deletion;
            // an answer that does not parse stays 0, and the list is left unchanged.
            Int64.TryParse(await m_HMSysService.ApiDeleteFavorite(favoriteId, m_AuthToken, "MAINAPP"), out unfavoriteResponse);
            try
            {
                if (unfavoriteResponse > 0)
                {
                    // Only the first row whose FavoriteId matches is removed from HeadlinesItems.
                    foreach (var headnote in (from h in HeadlinesItems where h.FavoriteId.ToString() == strFavoriteId select h))
                    {
                        HeadlinesItems.Remove(headnote);
                        break;
                    }
                    // The toast is shown only when the server reported a deletion.
                    DependencyService.Get<IMessage>().ShortAlert("Favorite removed");
                }
            }
            catch (Exception)
            {
            }
        }
        private async void toolbarHome_Clicked(object sender, EventArgs e)
        {
            // On platforms other than Android, Home is pushed and then this page is removed. On
            // Android this page is popped first and then Home is pushed.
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
        /// <summary>
        /// Parses "id-END_FIELD-name" records into m_PackDetails. A record without exactly two
        /// fields becomes Pack(0, "Unknown"). The method returns false after showing an alert for
        /// either sentinel string. The list is not cleared first, so repeated calls append to it.
        /// </summary>
        private async Task<bool> FetchPackageDetails()
        {
            string hitResult = "";
            string[] sep = { "-END_OF_RECORD-\r\n" };
            string[] sep2 = { "-END_FIELD-" };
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
            string[] lines = hitResult.Split(sep, StringSplitOptions.RemoveEmptyEntries);
            foreach (string line in lines)
            {
                string[] fields = line.Split(sep2, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 2)
                {
                    Int64.TryParse(fields[0], out packId);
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

/*
 * Shows bare-act headlines in an infinitely scrolling list, fetched page by page as delimited text
 * from the system service, and lets the user share an item or open its document. The constructor
 * sets up an InfiniteScrollCollection. Its load-more callback works out the next page number from
 * the item count, fetches that page and parses it with FillPageBucketsInfinite. A one-shot timer
 * then loads the first page on the main thread. IsFetching drives the footer, the spinner and the
 * scroll behaviour through bindings. Each parse clears and refills the shared m_HeadNotes
 * collection, and its count also decides whether more pages may load.
 */
using ValmeRia.Models;
using ValmeRia.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;
using System.Collections;
using System.Net.NetworkInformation;
using HtmlAgilityPack;
using Xamarin.Essentials;
using System.Net.Http;
using Xamarin.Forms.Extended;

namespace ValmeRia
{
    public partial class BareActPage : ContentPage
    {
        bool _isFetching;
        /// <summary>
        /// The setter raises PropertyChanged so the bound footer, spinner and scroll behaviour
        /// follow every change in fetch state.
        /// </summary>
        public bool IsFetching
        {
            get { return _isFetching; }
            set
            {
                _isFetching = value;
                OnPropertyChanged(nameof(IsFetching));
            }
        }
        int m_Matches = 0;
        string m_HitContent = "";
        string m_SelectedCourt = "";
        int m_PageInit = 1, m_TotalPages = 1, m_PagePrevious = 1, m_PageNext = 1;
        bool m_PageNextVisible, m_PagePreviousVisible;
        string m_VerbNext = "", m_VerbPrev = "";
        int m_HeadNoteIndex;
        JalvaNoService m_HMLawService = null;
        MDSystemService m_HMSysService = null;
        /// <summary>
        /// Holds only the most recently parsed page, because each parse clears it first;
        /// OnCanLoadMore reads its count for that reason.
        /// </summary>
        ObservableCollection<Headnote> m_HeadNotes = new ObservableCollection<Headnote>();
        List<string> m_StarRating = new List<string>();
        string m_DocumentUrl = "";
        IDictionary<string, object> m_AppProperties;

        /// <summary>
        /// Becomes the list's ItemsSource only after the first page arrives; later pages are added
        /// to it from the result of OnLoadMore.
        /// </summary>
        public InfiniteScrollCollection<Headnote> HeadlinesItems { get; }

        /// <summary>
        /// Sets the page's IsBusy and the spinner directly, although activityInd.IsVisible is also
        /// bound to IsFetching.
        /// </summary>
        private void SetUIBusy(bool isDoingWork)
        {
            IsBusy = isDoingWork;
            activityInd.IsVisible = isDoingWork;
            activityInd.IsRunning = isDoingWork;
        }

        public BareActPage(object jalvaNo)
        {
            InitializeComponent();

            // The argument must be a JalvaNoService; any other type makes this cast throw
            // InvalidCastException.
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);

            m_AppProperties = Application.Current.Properties;

            // OnCanLoadMore allows another page only while fewer than 200 items are shown and the
            // last parsed page held exactly 20 records, so a shorter page ends the scrolling.
            HeadlinesItems = new InfiniteScrollCollection<Headnote>
            {
                OnLoadMore = async () =>
                {
                    IsFetching = true;
                    // Assumes 20 records per page, with the banner item counted too: after the
                    // first load there are 21 items, 21 / 20 = 1, so page 2 is requested; with 41
                    // items, page 3 is requested.
                    var _page = HeadlinesItems.Count / 20;
                    _page = _page + 1;
                    m_HitContent = await m_HMSysService.ApiFetchBareActsPage(_page);
                    SetUIBusy(false);
                    IsFetching = false;
                    // The service returns the markers ERRORNET or ERROR instead of content; either
                    // one shows an alert and no items are added.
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

                    var result = await FillPageBucketsInfinite(m_HitContent);
                    IsFetching = false;
                    return result;
                },
                OnCanLoadMore = () => { return HeadlinesItems.Count < 200 && m_HeadNotes.Count == 20; }
            };
            gridFooter.BindingContext = this;
            activityInd.BindingContext = this;
            gridFooter.SetBinding(IsVisibleProperty, nameof(IsFetching));
            activityInd.SetBinding(IsVisibleProperty, nameof(IsFetching));
            var infiniteScrollBehavior = new InfiniteScrollBehavior();
            infiniteScrollBehavior.BindingContext = this;
            // Ties the behaviour's loading state to IsFetching, the same flag the footer shows.
            infiniteScrollBehavior.SetBinding(InfiniteScrollBehavior.IsLoadingMoreProperty, nameof(IsFetching));
            lstHeadlines.Behaviors.Add(infiniteScrollBehavior);

            StartTimer();
        }

        public void StartTimer()
        {
            // The callback moves to the main thread because it changes bound properties and list
            // controls.
            Device.StartTimer(new TimeSpan(0, 0, 1), () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                     IsFetching = true;
                // start the spinner
                     SetUIBusy(true);
                    LoadHeadlinesInfinite();
                });
                // Returning false stops the timer, so the first page loads only once, about one
                // second after construction.
                return false;
            });
        }

        public async void LoadHeadlinesInfinite()
        {
            // The first load always asks for page 1; OnLoadMore requests the pages after it.
            m_HitContent = await m_HMSysService.ApiFetchBareActsPage(1);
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

            var result = await FillPageBucketsInfinite(m_HitContent);

            HeadlinesItems.AddRange(result);
            // The banner item is inserted at index 0 after the parsed records, so it heads the
            // list; its HeadlineId is 0 and sharing is hidden.
            HeadlinesItems.Insert(0, new Headnote { HeadnoteText = "Visit StatuteShelf.example for over 16000+ Central and State Bare Acts - Regularly amended", HeadlineId = 0, LFDocId = 0, BackgroundColor = ColorConverters.FromHex("#00ffbf"), ShareVisible = false, FavoriteVisible = false, FullTextVisible = true, ShowInList = true, DocURL = "http://www.statuteshelf.example/" });

            lstHeadlines.BindingContext = this;
            // The binding is made only here, so the list stays empty until the first fetch
            // succeeds.
            lstHeadlines.SetBinding(ItemsView<Cell>.ItemsSourceProperty, nameof(HeadlinesItems));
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
        /// Records are split on "-END_OF_RECORD-\r\n" and fields on "-END_FIELD-". A two-field
        /// record has a colon header and a text: "7:3:120-END_FIELD-text" gives id "7", rating 3
        /// and document 120. The header needs at least three colon parts, and values that fail
        /// TryParse stay 0.
        /// </summary>
        private async void FillPageBuckets(string hitResult)
        {
            string[] StringSeparators = new string[] { "-END_OF_RECORD-\r\n" };
            string[] StringColon = new string[] { ":" };
            string[] lines = hitResult.Split(StringSeparators, StringSplitOptions.None | StringSplitOptions.RemoveEmptyEntries);
            int starRating = 0, lfDocId = 0;
            const string breakSeparators = "-END_FIELD-";
            m_HeadNotes.Clear();
            for (int i = 0; i < lines.Length; i++)
            {
                starRating = 0;
                lfDocId = 0;
                var fields = lines[i].Split(new string[] { breakSeparators }, StringSplitOptions.None | StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 2)
                {
                    var parts = fields[0].Split(StringColon, StringSplitOptions.None | StringSplitOptions.RemoveEmptyEntries);
                    int.TryParse(parts[1].Trim(), out starRating);
                    int.TryParse(parts[2].Trim(), out lfDocId);
                    m_HeadNotes.Add(new Headnote(parts[0], fields[1], lfDocId, starRating));
                }
                else
                {
                    // Any record without exactly two fields is shown as plain text with id "0" and
                    // sets m_Matches.
                    m_HeadNotes.Add(new Headnote("0", fields[0], 0, 0));
                    m_Matches = 1;
                }
            }
            lstHeadlines.ItemsSource = m_HeadNotes;
        }

        /// <summary>
        /// Returns m_HeadNotes itself, the same collection the next parse clears.
        /// </summary>
        async Task<ObservableCollection<Headnote>> FillPageBucketsInfinite(string hitResult)
        {

            string[] StringSeparators = new string[] { "-END_OF_RECORD-\r\n" };
            string[] fieldSeparators = new string[] { "-END_FIELD-" };
            string[] StringColon = new string[] { ":" };
            string[] lines = hitResult.Split(StringSeparators, StringSplitOptions.None | StringSplitOptions.RemoveEmptyEntries);
            m_HeadNotes.Clear();
            for (int i = 0; i < lines.Length; i++)
            {

                var fields = lines[i].Split(fieldSeparators, StringSplitOptions.None | StringSplitOptions.RemoveEmptyEntries);
                // A full record is "id-END_FIELD-url-END_FIELD-text"; Convert.ToInt64 throws if
                // the id is not numeric.
                if (fields.Length >= 3)
                {
                    long _headlineId = Convert.ToInt64(fields[0]);
                    var _docUrl = fields[1].Trim();
                    Color _backgroundColor = ColorConverters.FromHex("#FFFFFF");
                    bool _shareVisible = true, _favoriteVisible = false, _fullTextVisible = true, _showInList = true;
                    // Row colours alternate by record index: odd indexes get #DDE8F9 and even ones
                    // #F3F7FD.
                    if (i % 2 != 0)
                    {
                        _backgroundColor = ColorConverters.FromHex("#DDE8F9");
                    }
                    else
                    {
                        _backgroundColor = ColorConverters.FromHex("#F3F7FD");
                    }
                    
                    m_HeadNotes.Add(new Headnote { HeadnoteText = fields[2], HeadlineId = _headlineId, LFDocId = 0, BackgroundColor = _backgroundColor, ShareVisible = _shareVisible, FavoriteVisible = _favoriteVisible, FullTextVisible = _fullTextVisible, ShowInList = _showInList, DocURL = _docUrl });
                    
                }
                else
                {
                    // A record with fewer than three fields, such as a bare message, becomes a
                    // plain item with no URL.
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

            var lbl = (Label)sender;
            string id = lbl.ClassId;
            string _bareActsText = "";
            var _url = "";
            // The label's ClassId holds a HeadlineId as a string; only the first match is used,
            // and with no match the text and URL stay empty.
            var _bareAct = HeadlinesItems.Where(h => h.HeadlineId.ToString() == id);

            foreach (var headnote in _bareAct)
            {
                 _bareActsText = headnote.HeadnoteText;
                _url = headnote.DocURL;
                break;
            }

            HtmlAgilityPack.HtmlDocument htmlContent = new HtmlAgilityPack.HtmlDocument();
            // Headline text may contain HTML, so it is parsed and only InnerText is shared, with a
            // title line before it and the URL after it.
            htmlContent.LoadHtml(_bareActsText);
            var htmlStripped = htmlContent.DocumentNode.InnerText;
            _bareActsText = "JalvaNo Headlines \r\n" + htmlStripped + "\r\n" + _url;
            await ShareText(_bareActsText);
        }

        public async Task ShareText(string text)
        {
            await Share.RequestAsync(new ShareTextRequest
            {
                Text = text,
                Title = "Share Headline"
            });
        }

        private void lstHeadlines_ItemTapped(object sender, ItemTappedEventArgs e)
        {

            var headnote = (Headnote)e.Item;
        }

        private void TapGestureRecognizerFullText_Tapped(object sender, EventArgs e)
        {
            var lbl = (Label)sender;
            // For this label ClassId holds the document URL itself, not an id.
            string _url = lbl.ClassId;
            m_DocumentUrl = _url;
            ApiShowDocument();
        }

        async void DisplayFullText(long lfDocId)
        {
            string fetchKey;
            // For lfDocId 42 the key is "(BS42):Record"; it is wrapped into a verb that the law
            // service turns into a URL.
            fetchKey = "(BS" + lfDocId.ToString() + "):Record";
            var judgmentVerb = m_HMSysService.MakeEncryptedVerb(fetchKey, m_PageNext, LfQueryType.Docid, 0, 0, "R", "MEGADIG", 0, "F", "FAPI");
            m_DocumentUrl = m_HMLawService.GetJudgmentUrl(judgmentVerb);
            ApiShowDocument();
        }

        void ApiShowDocument()
        {
            // The push is not awaited, so callers go on before the navigation finishes.
            Navigation.PushAsync(new JudgmentPage(m_DocumentUrl, m_HMLawService));
        }

        private async void toolbarHome_Clicked(object sender, EventArgs e)
        {
            // if android then pop before push else vice versa
            if (Device.RuntimePlatform != Device.Android)
            {
                await this.Navigation.PushAsync(new HomePage(m_HMLawService), true);
                // Removing this page after the push leaves HomePage in its place, so going back
                // does not return here.
                Navigation.RemovePage(this);
            }
            else
            {
                Navigation.PopAsync(true);
                await this.Navigation.PushAsync(new HomePage(m_HMLawService), true);
            }
        }
    }
}

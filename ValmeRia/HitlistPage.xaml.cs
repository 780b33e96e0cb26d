/*
 * Shows search hits one headnote at a time, with a star rating, and lets the user step through
 * them or jump to one. Hits come from the server in buckets of ten as delimited text.
 * FillPageBuckets parses the current bucket into m_HeadNotes, and m_PageInit, a 1-based hit number
 * across all matches, is mapped both to a server page and to a slot inside the bucket. The next
 * and previous buttons call the server only when they cross a ten-hit boundary, using verbs
 * prebuilt by CreatePageNavigators, while a typed page number always refetches. The toolbar leads
 * to other pages, and the full-text action checks the stored token and licence before opening the
 * judgment, a package list or a login page.
 */
using ValmeRia.Models;
using ValmeRia.Services;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class HitlistPage : ContentPage
	{
        /// <summary>
        /// Query text reused in every encrypted verb, so each fetched bucket belongs to the same
        /// search.
        /// </summary>
        string m_CplQuery;
        string m_HitContent;
        /// <summary>
        /// Total hit count, which also serves as the page count because each headnote is one page.
        /// FillPageBuckets forces it to 1 when a record is not in the two-field form.
        /// </summary>
        int m_Matches;
        /// <summary>
        /// Current hit, 1-based across all matches. Hits 1 to 10 are on server page 1, hits 11 to
        /// 20 on page 2, and so on.
        /// </summary>
        int m_PageInit = 1;
        int m_TotalPages = 1;
        /// <summary>
        /// Server pages of the hits just before and after the current one, recomputed in
        /// CreatePageNavigators. m_PageNext is also passed into the full-text verb.
        /// </summary>
        int m_PagePrevious = 1;
        int m_PageNext = 1;
        /// <summary>
        /// Encrypted requests for those adjacent server pages. The buttons send them only when
        /// crossing a bucket boundary.
        /// </summary>
        string m_VerbNext = "";
        string m_VerbPrev = "";
        bool m_PageNextVisible;
        bool m_PagePreviousVisible;
        /// <summary>
        /// Slot of the shown headnote in m_HeadNotes, from 0 to 9. DisplayFullText reads it to pick
        /// the document id.
        /// </summary>
        int m_HeadNoteIndex;

        private JalvaNoService m_HMLawService;
        /// <summary>
        /// Replaced in the constructor by an instance built around the law service passed in.
        /// </summary>
        private MDSystemService m_HMSysService = new MDSystemService();
        /// <summary>
        /// Application.Current.Properties, where the auth token is kept under the key AuthToken.
        /// </summary>
        private IDictionary<string, object> m_AppProperties;
        
        /// <summary>
        /// Filled and gray star images share positions, and DisplayStars indexes both lists by star
        /// number, so each list needs seven entries.
        /// </summary>
        List<Image> m_ImgStars = new List<Image>();
        List<Image> m_ImgStarsGray = new List<Image>();
        /// <summary>
        /// Holds only the headnotes of the currently loaded server page and is rebuilt on each
        /// fetch.
        /// </summary>
        List<Headnote> m_HeadNotes = new List<Headnote>();
        List<String> m_StarRating = new List<String>();
        

        /// <summary>
        /// Set by DisplayFullText before ApiGetJudgment or the login page uses it.
        /// </summary>
        String m_JudgmentUrl = "";
        List<Pack> m_PackDetails = new List<Pack>();


        /// <summary>
        /// jalvaNo must be a JalvaNoService, or the cast throws. hitContent is the first server
        /// page, which is why m_PageInit starts at 1.
        /// </summary>
        public HitlistPage (string cplQuery, string hitContent, int matches, object jalvaNo)
		{
            InitializeComponent ();

            this.m_CplQuery = cplQuery;
            this.m_HitContent = hitContent;
            this.m_Matches = matches;
            this.m_HMLawService = (JalvaNoService)jalvaNo;
            this.m_HMSysService = new MDSystemService(this.m_HMLawService);
            this.m_AppProperties = Application.Current.Properties;

            m_ImgStars.Add(star1);
            m_ImgStars.Add(star2);
            m_ImgStars.Add(star3);
            m_ImgStars.Add(star4);
            m_ImgStars.Add(star5);
            m_ImgStars.Add(star6);
            m_ImgStars.Add(star7);            

            m_ImgStarsGray.Add(stargray1);
            m_ImgStarsGray.Add(stargray2);
            m_ImgStarsGray.Add(stargray3);
            m_ImgStarsGray.Add(stargray4);
            m_ImgStarsGray.Add(stargray5);
            m_ImgStarsGray.Add(stargray6);
            m_ImgStarsGray.Add(stargray7);

            // Order matters: parsing may reset m_Matches to 1 before the navigators read it, and
            // SetHeadnoteText needs m_HeadNotes filled.
            FillPageBuckets(hitContent);
            CreatePageNavigators();
            SetHeadnoteText(m_PageInit);

        }

        /// <summary>
        /// Fetches one server page with an already encrypted verb and reloads m_HeadNotes from it.
        /// On the ERRORNET or ERROR markers it shows an alert and returns false, leaving the
        /// previous content and headnotes as they were. It does not refresh the buttons or the
        /// headnote, so callers do that after a true result.
        /// </summary>
        public async Task<bool>ApiFetchHitlistPage(string verb)
        {
            activityInd.IsVisible = true;
            activityInd.IsRunning = true;

            string result = await m_HMLawService.GetApiResult(ApiServiceName.Hitlist, verb);

            if (result.ToString().Equals("ERRORNET"))
            {
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;
                await DisplayAlert("Headlines", "No Internet", "OK");
                return false;
            }
            else if (result.ToString().Equals("ERROR"))
            {
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;
                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                return false;
            }
            else
            {
                m_HitContent = result;
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;

                FillPageBuckets(m_HitContent);
                return true;
            }
        }


        /// <summary>
        /// Splits the response into records and each record into fields. RemoveEmptyEntries drops
        /// the empty piece after a trailing end-of-record marker. Both lists are cleared first, so
        /// the previous bucket is discarded even when the response has no records. A record without
        /// exactly two fields becomes one headnote with id 0 and rating 0 and sets m_Matches to 1,
        /// which disables navigation.
        /// </summary>
        private async void FillPageBuckets(string hitResult)
        {
            string[] sep = { "-END_OF_RECORD-\r\n" };
            string[] sep2 = { "-END_FIELD-" };
            string[] sep3 = { ":" };
            int starRating;
            int lfDocId;
            string[] hitArray = hitResult.Split(sep, StringSplitOptions.RemoveEmptyEntries);

            m_HeadNotes.Clear();
            m_StarRating.Clear();

            for (int i=0; i < hitArray.Length; i++)
            {
                starRating = 0;
                lfDocId = 0;
                // A normal record has two fields: a "name:rating:docId" header and the headnote
                // HTML. docDetail[1] and [2] are indexed without a length check, so a header with
                // fewer than three colon parts throws.
                string[] segments = hitArray[i].Split(sep2, StringSplitOptions.RemoveEmptyEntries);
                if (segments.Length == 2)
                {
                    string[] docDetail = segments[0].Split(sep3, StringSplitOptions.RemoveEmptyEntries);
                    // TryParse leaves zero on failure, so a bad rating or doc id becomes 0. A
                    // rating of 0 later shows no filled stars.
                    Int32.TryParse(docDetail[1].Trim(), out starRating);
                    Int32.TryParse(docDetail[2].Trim(), out lfDocId);
                    m_HeadNotes.Add(new Headnote(docDetail[0], segments[1], lfDocId, starRating));
                }
                else
                {
                    m_HeadNotes.Add(new Headnote("0", segments[0], 0, 0));
                    m_Matches = 1;
                }
            }
        }
        

        /// <summary>
        /// Enables the buttons for the current position and prebuilds verbs for the adjacent server
        /// pages. Example with 25 matches at hit 10: both buttons are enabled, m_PagePrevious is
        /// server page 1 and m_PageNext is server page 2, so the next click loads hits 11 to 20.
        /// </summary>
        private void CreatePageNavigators()
        {
            m_TotalPages = m_Matches;

            // With a single match both buttons are disabled and no verbs are built.
            if (m_TotalPages > 1)
            {
                if (m_PageInit == 1)
                {
                    m_PagePreviousVisible = false;
                    btnPrev.Source = "previousdis.png";
                    btnPrev.IsEnabled = false;
                }
                else
                {
                    m_PagePreviousVisible = true;
                    btnPrev.Source = "previousen.png";
                    btnPrev.IsEnabled = true;
                }
                if (m_PageInit == m_TotalPages)
                {
                    m_PageNextVisible = false;
                    btnNext.Source = "nextdis.png";
                    btnNext.IsEnabled = false;
                }
                else
                {
                    m_PageNextVisible = true;
                    btnNext.Source = "nexten.png";
                    btnNext.IsEnabled = true;
                }

                // At hit 1 the previous page is computed from hit 0, which gives 0. The previous
                // button is disabled there, so that verb is not sent.
                m_PagePrevious = ConvertToServerPage(m_PageInit - 1);
                m_PageNext = ConvertToServerPage(m_PageInit + 1);

                m_VerbNext = m_HMSysService.MakeEncryptedVerb(m_CplQuery, m_PageNext, LfQueryType.Main,
                    0, 0, "R", "ALNEREL", 0, "F", "FAPI");

                m_VerbPrev = m_HMSysService.MakeEncryptedVerb(m_CplQuery, m_PagePrevious, LfQueryType.Main,
                    0, 0, "R", "ALNEREL", 0, "F", "FAPI");

            }
            else
            {
                m_PagePreviousVisible = false;
                btnPrev.Source = "previousdis.png";
                btnPrev.IsEnabled = false;
                m_PageNextVisible = false;
                btnNext.Source = "nextdis.png";
                btnNext.IsEnabled = false;
            }
            // With 25 matches at hit 3, for example, the footer reads Go to 3 of 25.
            txtFooter.Text = "Go to " + m_PageInit.ToString() + " of " + m_Matches.ToString();
        }

        /// <summary>
        /// Maps a 1-based hit number to its server page of ten hits. A multiple of ten stays on the
        /// page it closes: 10 gives 20/10 - 1 = 1, while 11 gives 21/10 = 2 and 1 gives 11/10 = 1.
        /// Integer division truncates, so for positive input the result equals hit / 10 rounded up.
        /// </summary>
        private int ConvertToServerPage(int pageInit)
        {
            int pageValue = 0;
            if (pageInit % 10 == 0)
            {
                pageValue = (pageInit + 10) / 10 - 1;
            }
            else
            {
                pageValue = (pageInit + 10) / 10;
            }

            return pageValue;
        }

         /// <summary>
         /// Shows the headnote for a 1-based hit by turning it into its slot in the loaded bucket.
         /// Hits 10 and 20 map to 9, 11 maps to 0, and 23 maps to 2. The bucket must already hold
         /// that slot, so the matching server page has to be loaded first.
         /// </summary>
         private void SetHeadnoteText(int pos)
        {
            int index = 0;
            string content = "";

            if ((pos % 10) == 0 )
            {
                index = 9;
            }
            else
            {
                index = (pos % 10) - 1;
            }

            m_HeadNoteIndex = index;

            HtmlWebViewSource source = new HtmlWebViewSource();
            content = m_HeadNotes[index].HeadnoteText;
            // On UWP the inline font sizes in the HTML are enlarged, 12pt to 18pt and 16pt to
            // 24pt. Only those exact style strings are changed.
            if (Device.RuntimePlatform == "UWP")
            {
                content = content.Replace("font-size: 12pt","font-size: 18pt");
                content = content.Replace("font-size: 16pt", "font-size: 24pt");
            }
            source.Html = content;
            hmCaroView.Source = source;
            DisplayStars(m_HeadNotes[index].StarRating);
        }

        /// <summary>
        /// Turns the rating into 0 to 7 stars: 1 gives one star, 2 to 20 two, 21 to 40 three, 41 to
        /// 60 four, 61 to 80 five, 81 to 100 six and above 100 seven. A rating of 55, for example,
        /// shows four filled stars followed by three gray ones.
        /// </summary>
        private void DisplayStars(int starRating)
        {
            int numStars = 0;
            if(starRating > 0)
            {
                if(starRating == 1)
                {
                    numStars = 1;
                }else if(starRating > 1 & starRating <= 20)
                {
                    numStars = 2;
                }
                else if (starRating > 20 & starRating <= 40)
                {
                    numStars = 3;
                }
                else if (starRating > 40 & starRating <= 60)
                {
                    numStars = 4;
                }
                else if (starRating > 60 & starRating <= 80)
                {
                    numStars = 5;
                }
                else if (starRating > 80 & starRating <= 100)
                {
                    numStars = 6;
                }
                else if (starRating > 100)
                {
                    numStars = 7;
                }
            }

            // Every star is reset to gray first, so the previous headnote's stars never carry
            // over.
            m_ImgStars.ForEach(s => s.IsVisible = false);
            m_ImgStarsGray.ForEach(s => s.IsVisible = true);
            if (starRating > 0)
            {
                txtStarRating.IsVisible = true;
                // Replaces the first numStars gray images with filled ones at the same positions.
                for(int i = 0; i< numStars; i++)
                {
                    m_ImgStarsGray[i].IsVisible = false;
                    m_ImgStars[i].IsVisible = true;
                }
            }
            else
            {
                // For a zero or negative rating the label text is cleared and all seven gray stars
                // stay shown.
                txtStarRating.Text = "";
                txtStarRating.IsVisible = true;
                for (int i = 0; i < m_ImgStars.Count; i++)
                {
                    m_ImgStars[i].IsVisible = false;
                }
            }
        }

        /// <summary>
        /// Moves back one hit. The counter drops before the check, so going from 11 to 10 fetches
        /// the earlier server page with m_VerbPrev, which CreatePageNavigators built from hit 10.
        /// Within a bucket no request is made. If the fetch fails, the counter is restored so the
        /// position and the loaded bucket stay in step.
        /// </summary>
        private async void btnPrev_Clicked(object sender, EventArgs e)
        {
            bool result = false;
            // Returns early when the button is hidden.
            if(!btnPrev.IsVisible)
            {
                return;
            }
            m_PageInit--;
            if ((m_PageInit % 10) == 0)
            {             
                result = await ApiFetchHitlistPage(m_VerbPrev);
            }
            else
            {
                result = true;
            }

            if (result)
            {
                CreatePageNavigators();
                SetHeadnoteText(m_PageInit);
            }
            else
            {
                m_PageInit++;
            }
        }

        /// <summary>
        /// Moves forward one hit. The check uses the hit before the increment: at hit 10 the next
        /// hit is on server page 2, so m_VerbNext is fetched first, while from hits 11 to 19 the
        /// bucket already holds the next one. The counter advances only after a successful fetch,
        /// so a failure leaves the page as it was.
        /// </summary>
        private async void btnNext_Clicked(object sender, EventArgs e)
        {
            bool result = false;
            if(!btnNext.IsVisible)
            {
                return;
            }

            if ((m_PageInit % 10) == 0)
            {
                result = await ApiFetchHitlistPage(m_VerbNext);
            }
            else
            {
                result = true;
            }

            if (result)
            {
                m_PageInit++;
                CreatePageNavigators();
                SetHeadnoteText(m_PageInit);
            }
        }

        /// <summary>
        /// Asks for a page number only when there is more than one match. Otherwise the answer
        /// stays empty and nothing happens.
        /// </summary>
        async void TapGestureRecognizer_Tapped(System.Object sender, System.EventArgs e)
        {
            int gotoPage = 0;
            string gotoString = "";
            if(m_Matches > 1)
            {
                if (Device.RuntimePlatform == "UWP")
                {
                    // On UWP the prompt runs on the main thread; its answer is awaited before the
                    // check below.
                    gotoString = await Device.InvokeOnMainThreadAsync(() =>
                        DisplayPromptAsync("Goto Page", "Enter page number between 1 and " + m_Matches.ToString(), "OK", "Cancel",
               null, -1, Keyboard.Numeric, ""));
                }
                else
                {
                    gotoString = await DisplayPromptAsync("Goto Page", "Enter page number between 1 and " + m_Matches.ToString(), "OK", "Cancel",
              null, -1, Keyboard.Numeric, "");
                }               
            }
            // An empty or null answer does nothing. Text that does not parse becomes 0, which
            // fails the 1 to m_Matches check and shows an alert.
            if(!string.IsNullOrEmpty(gotoString))
            {
                Int32.TryParse(gotoString,out gotoPage);
                if(gotoPage > 0 && gotoPage <= m_Matches)
                {
                    NavigateToPage(gotoPage);
                }
                else
                {
                    await DisplayAlert("Headlines", "The requested page number was not valid. Please try again. ", "OK");
                }
            }
            
        }

        /// <summary>
        /// Always requests the server page that holds gotoPage, even when it is already loaded, and
        /// moves m_PageInit only after the fetch succeeds. Example: page 37 requests server page 4,
        /// and SetHeadnoteText then shows slot 6 of that bucket.
        /// </summary>
        private async void NavigateToPage(int gotoPage)
        {
            int serverPage = 0;
            string verb = "";
            serverPage = ConvertToServerPage(gotoPage);

            verb = m_HMSysService.MakeEncryptedVerb(m_CplQuery, serverPage, LfQueryType.Main,
            0, 0, "R", "ALNEREL", 0, "F", "FAPI");

            bool result;
            result =  await ApiFetchHitlistPage(verb);
            if (result)
            {
                m_PageInit = gotoPage;
                CreatePageNavigators();
                SetHeadnoteText(m_PageInit);
            }
        }

        /// <summary>
        /// Dispatches on the toolbar item's ClassId. Other ids do nothing.
        /// </summary>
        async void ToolbarItem_Clicked(Object sender, EventArgs e)
        {
            ToolbarItem tbi = (ToolbarItem)sender;
            switch (tbi.ClassId)
            {
                case "court":
                    // Outside Android the courts page is pushed first and this page is then
                    // removed from the stack. On Android this page is popped and the courts page
                    // pushed. Either way, going back from the courts page skips the hit list.
                    if(Device.RuntimePlatform != "Android")
                    {
                        await Navigation.PushAsync(new CourtsPage(), true);
                        Navigation.RemovePage(this);
                    }
                    else
                    {
                        await Navigation.PopAsync(true);
                        await Navigation.PushAsync(new CourtsPage(), true);
                    }                    
                    break;
                case "search":
                    // Returns to the previous page on the stack.
                    await Navigation.PopAsync(true);
                    break;
                case "document":
                    DisplayFullText();
                    break;
                case "logout":
                    DisplayLogin();
                    break;
            }
        }

        /// <summary>
        /// Opens the judgment at the URL that DisplayFullText stored. The push is not awaited.
        /// </summary>
        private void ApiGetJudgment()
        {
            Navigation.PushAsync(new JudgmentPage(m_JudgmentUrl, this.m_HMLawService));
        }
        /// <summary>
        /// Builds the judgment URL for the shown headnote's document id, then checks the stored
        /// token. A valid token with a licence opens the judgment, and a valid token without a
        /// licence loads packages and opens the package page. A missing or rejected token opens the
        /// login page with the URL. The package page is pushed whatever FetchPackageDetails
        /// returns.
        /// </summary>
        private async void DisplayFullText()
        {
            string token = "";
            bool isTokenValid = false;
            string judgmentVerb = "";
           
            // The key wraps the document id, so id 1234 gives (BS1234):Record, and it is sent as a
            // Docid query.
            string fetchKey = "(BS" + this.m_HeadNotes[m_HeadNoteIndex].LFDocId.ToString() + "):Record";
            judgmentVerb = this.m_HMSysService.MakeEncryptedVerb(fetchKey, m_PageNext, LfQueryType.Docid, 0, 0, "R", "ALNEREL", 0, "F", "FAPI");
            m_JudgmentUrl = this.m_HMLawService.GetJudgmentUrl(judgmentVerb);

            if (m_AppProperties.ContainsKey("AuthToken"))
            {
                token = m_AppProperties["AuthToken"].ToString();
                isTokenValid = await VerifyToken(token);
            }

            if (isTokenValid)
            {
                if (await this.m_HMSysService.ApiVerifyUserLicense(token))
                {
                    ApiGetJudgment();

                }
                else
                {
                    await FetchPackageDetails();
                    await Navigation.PushAsync(new PackagePage(m_PackDetails, this.m_HMLawService));
                }

            }
            else
            {
                await Navigation.PushAsync(new LoginPage(this.m_HMLawService, this.m_JudgmentUrl));
            }
        }

        /// <summary>
        /// Shows the busy indicator around the token check and passes its result through.
        /// </summary>
        private async Task<bool> VerifyToken(string token)
        {
            activityInd.IsVisible = true;
            activityInd.IsRunning = true;

            bool result = await m_HMSysService.ApiVerifyToken(token);

            activityInd.IsVisible = false;
            activityInd.IsRunning = false;

            return result;
        }

        /// <summary>
        /// Overwrites a stored token with NA and saves the properties before opening the login
        /// page, so later full-text requests verify NA instead of the old token. No key is added
        /// when none existed.
        /// </summary>
        private async void DisplayLogin()
        {
            if (m_AppProperties.ContainsKey("AuthToken"))
            {
                m_AppProperties["AuthToken"] = "NA";
                await Application.Current.SavePropertiesAsync();
            }
            await Navigation.PushAsync(new LoginPage(this.m_HMLawService));
        }

        /// <summary>
        /// Loads the package list in the same record and field format as the hits, each record
        /// being an id and a name. On the ERRORNET or ERROR markers it shows an alert and returns
        /// false without adding anything. A non-numeric id becomes 0, and a record without exactly
        /// two fields is added as package 0 named Unknown. Entries are appended to m_PackDetails.
        /// </summary>
        private async Task<bool> FetchPackageDetails()
        {
            string strPackages;
            string[] sep = { "-END_OF_RECORD-\r\n" };
            string[] sep1 = { "-END_FIELD-" };
            long packId = 0;
            string packName = "";

            activityInd.IsVisible = true;
            activityInd.IsRunning = true;

            strPackages = await this.m_HMSysService.ApiFetchPackageDetails();

            if (strPackages.ToString().Equals("ERRORNET"))
            {
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;
                await DisplayAlert("Headlines", "No Internet", "OK");
                return false;
            }
            else if (strPackages.ToString().Equals("ERROR"))
            {
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;
                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                return false;
            }
            else
            {
                string[] packagesArray = strPackages.Split(sep, StringSplitOptions.RemoveEmptyEntries);
                foreach (string package in packagesArray)
                {

                    string[] segments = package.Split(sep1, StringSplitOptions.RemoveEmptyEntries);
                    if (segments.Length == 2)
                    {
                        Int64.TryParse(segments[0], out packId);
                        packName = segments[1];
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
}

/*
 * Builds a search query from the headnote text, the selected court and a year range, turns it into
 * a verb through MDSystemService, and sends it to JalvaNoService. On open it restores the saved
 * query history and any unsent query text from the application's persisted Properties. Typing
 * saves the text to "QueryBuffer" and enables the search button, and tapping a history item
 * refills the text box, which raises the same TextChanged handler. RunQuery builds the query and
 * hands it to SearchApi, which, when the hit count is positive, saves the history, fetches the
 * hitlist and pushes the hitlist page.
 */
using ValmeRia.Models;
using ValmeRia.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.StyleSheets;
using Xamarin.Forms.Xaml;

namespace ValmeRia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SearchPage : ContentPage
    {
        /// <summary>
        /// Backing field for SelectedCourt; every assignment through the property also refreshes
        /// txtCourt.
        /// </summary>
        private string m_SelectedCourt = "";
        /// <summary>
        /// Raw persisted history string, read once in the constructor.
        /// </summary>
        string queryHistoryStr = "";

        /// <summary>
        /// Application.Current.Properties; writes here reach storage only when SavePropertiesAsync
        /// is awaited.
        /// </summary>
        IDictionary<string, object> AppProperties;

        private MDSystemService m_HMSysService;
        private JalvaNoService m_HMLawService;

        /// <summary>
        /// History in insertion order, oldest first; SaveAppQueryHistory caps it at 30 by dropping
        /// index 0.
        /// </summary>
        ObservableCollection<QueryText> queryHistory = new ObservableCollection<QueryText>();
        /// <summary>
        /// Newest-first copy used as the list's ItemsSource, rebuilt by GetQueryHistoryDesc on each
        /// change.
        /// </summary>
        ObservableCollection<QueryText> queryHistoryDesc = new ObservableCollection<QueryText>();

        /// <summary>
        /// Last hitlist response and hit count, handed to HitlistVPage.
        /// </summary>
        string hitContent;
        int matches;

        /// <summary>
        /// Query after special-character conversion, sent on to HitlistVPage with the hitlist.
        /// </summary>
        string cplQuery = "";

        public string SelectedCourt
        {
            // Assigning a court here already updates txtCourt through UpdateCourtTextbox.
            set
            {
                m_SelectedCourt = value;
                UpdateCourtTextbox();
            }

            get { return m_SelectedCourt; }
        }

        public string CPLQuery
        {
            set
            {
                cplQuery = value;
            }

            get { return cplQuery; }
        }

        /// <summary>
        /// The second argument must be a JalvaNoService; a non-null object of another type makes
        /// the cast throw InvalidCastException.
        /// </summary>
        public SearchPage(string courtName, object jalvaNo)
        {
            InitializeComponent();
            m_HMLawService = (JalvaNoService)jalvaNo;
            m_HMSysService = new MDSystemService(m_HMLawService);
            this.SelectedCourt = courtName;

            // "Supreme Court" is shown as "Supreme", and RunQuery sends this shown text as the
            // court term.
            if (SelectedCourt == "Supreme Court")
                txtCourt.Text = "Supreme";
            else
                txtCourt.Text = SelectedCourt;

            // Because the lower end starts at 1950, both slider values are non-zero, so RunQuery
            // appends a year clause to every query unless the slider is set to zero.
            rangeSlider.MaximumValue = DateTime.Now.Year;
            rangeSlider.MinimumValue = 1950;
            rangeSlider.LowerValue = 1950;
            rangeSlider.UpperValue = DateTime.Now.Year;

            AppProperties = Xamarin.Forms.Application.Current.Properties;

            #region Query History

            // Stored history is parsed into the oldest-first list and shown newest first; without
            // the key the empty-history label is shown instead.
            if (AppProperties.ContainsKey("QueryHistory"))
            {
                queryHistoryStr = AppProperties["QueryHistory"].ToString();
                queryHistory = m_HMSysService.ConvertQueryHistoryTextToList(queryHistoryStr);

                queries.ItemsSource = GetQueryHistoryDesc();
                lblEmptyQuery.IsVisible = false;
            }
            else
                lblEmptyQuery.IsVisible = true;

            #endregion

            #region Query Buffer

            // Restores text that was typed but not yet searched.
            if (AppProperties.ContainsKey("QueryBuffer"))
                txtHeadnote.Text = AppProperties["QueryBuffer"].ToString();

            // Sets the button state directly from the restored text; with no buffer it starts
            // disabled with the gray icon.
            if (!string.IsNullOrEmpty(txtHeadnote.Text))
            {
                btnSearch.IsEnabled = true;
                btnSearch.Source = "searchicon.png";
            }
            else
            {
                btnSearch.Source = "searchicongray.png";
                btnSearch.IsEnabled = false;
            }

            #endregion
        }

        /// <summary>
        /// Reverses the oldest-first list, so [A, B, C] is shown as [C, B, A].
        /// </summary>
        ObservableCollection<QueryText> GetQueryHistoryDesc()
        {
            queryHistoryDesc = new ObservableCollection<QueryText>(queryHistory.Reverse());
            return queryHistoryDesc;
        }

        /// <summary>
        /// With a CourtsPage anywhere in the stack this pops only the top page; otherwise it pushes
        /// a new CourtsPage.
        /// </summary>
        private void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            var item = (ToolbarItem)sender;

            var existingCourtPages = Navigation.NavigationStack.Where(p => p is CourtsPage).ToList().Count;
            if (existingCourtPages > 0)
                Navigation.PopAsync();
            else
                Navigation.PushAsync(new CourtsPage()); 
        }

        private void btnSearch_Clicked(object sender, EventArgs e)
        {
            RunQuery();
        }

        /// <summary>
        /// Whitespace-only text disables the button and is not buffered; any other text is saved to
        /// "QueryBuffer" and persisted on every change.
        /// </summary>
        private async void txtHeadnote_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (txtHeadnote.Text.Trim().Length > 0)
            {
                btnSearch.IsEnabled = true;
                btnSearch.Source = "searchicon.png";

                AppProperties["QueryBuffer"] = txtHeadnote.Text;
                await Xamarin.Forms.Application.Current.SavePropertiesAsync();
            }
            else
            {
                btnSearch.IsEnabled = false;
                btnSearch.Source = "searchicongray.png";
            }
        }

        /// <summary>
        /// Copying the text raises TextChanged, which enables the button and buffers the text; the
        /// selection is then cleared.
        /// </summary>
        private void queries_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var queryText = (QueryText)e.Item;
            txtHeadnote.Text = queryText.SearchText;
            queries.SelectedItem = null;
        }

        /// <summary>
        /// Joins the headnote terms and the court term with " AND ", then appends the year clause
        /// with " And ".
        /// </summary>
        protected async void RunQuery()
        {
            string queryStr = "";
            string fieldValue = "";
            string fieldName = "";
            string tempStr = "";

            // Maps control names to the field suffix written after each "(term):"; only
            // txtHeadnote and txtCourt can enter queryList below.
            Dictionary<string, string> fieldlist = new Dictionary<string, string>();
            Dictionary<string, string> queryList = new Dictionary<string, string>();            

            fieldlist.Add("txtCourt", "Court");
            fieldlist.Add("txtJudge", "Judge");
            fieldlist.Add("txtCaseNo", "No");
            fieldlist.Add("txtDecisionDate", "DECISIONDATE");
            fieldlist.Add("txtPeti", "Petitioner");
            fieldlist.Add("txtResp", "Respondent");
            fieldlist.Add("txtAdvocate", "Advocate");
            fieldlist.Add("txtHeadnote", "IMP");
            fieldlist.Add("txtJudgement", "Order");
            fieldlist.Add("txtCaseRef", "CaseRef");

            if (!string.IsNullOrWhiteSpace(txtHeadnote.Text))
                queryList.Add("txtHeadnote", txtHeadnote.Text);

            // A blank court or "All Courts" adds no court term; the term uses the shown text, not
            // SelectedCourt itself.
            if (!string.IsNullOrWhiteSpace(SelectedCourt) && !SelectedCourt.Equals("All Courts"))
                queryList.Add("txtCourt", txtCourt.Text);

            if (queryList.Count > 0)
            {
                // The last entry gets no joiner: headnote "bail" with court "Supreme" gives
                // "(bail):IMP  AND ($apos$Supreme$apos$):Court".
                for (int i = 1; i <= queryList.Count; i++)
                {
                    fieldName = queryList.ElementAt(i - 1).Key;
                    fieldValue = queryList.ElementAt(i - 1).Value;
                    tempStr = "";

                    if ((fieldName == "txtHeadnote") || (fieldName == "txtJudgement") || (fieldName == "txtCourt"))
                    {
                        switch (fieldName)
                        {
                            case "txtHeadnote":
                                {
                                    tempStr = Tokenize(fieldValue, fieldlist[fieldName]);
                                    break;
                                }


                            case "txtCourt":
                                {
                                    // The court value is not tokenized, so a multi-word court name
                                    // stays one term inside the $apos$ markers.
                                    tempStr = "$apos$" + fieldValue + "$apos$";
                                    tempStr = "(" + tempStr + "):" + fieldlist[fieldName];
                                    break;
                                }
                        }
                    }
                    else
                        tempStr = Tokenize(fieldValue, fieldlist[fieldName]);

                    if (i == queryList.Count)
                        queryStr += tempStr;
                    else
                        queryStr += tempStr + " AND ";
                }
            }

            int iYear1;
            int iYear2;
            string sYear;
            iYear1 = 0;
            iYear2 = 0;
            sYear = "";

            iYear1 = (int)rangeSlider.LowerValue;
            iYear2 = (int)rangeSlider.UpperValue;

            // Reversed bounds are swapped: lower 2010 and upper 2000 give "(2000<=Year<=2010) ".
            if ((iYear1 != 0) && (iYear2 != 0))
            {
                if (iYear1 <= iYear2)
                    sYear = "(" + iYear1.ToString() + "<=Year<=" + iYear2.ToString() + ") ";
                else
                    sYear = "(" + iYear2.ToString() + "<=Year<=" + iYear1.ToString() + ") ";

                if (queryStr.Length > 0)
                    queryStr = queryStr + " And " + sYear;
                else
                    queryStr = sYear;
            }

            // The converted query is stored in CPLQuery and later passed to the hitlist page.
            CPLQuery = m_HMSysService.ConvertSpecialCharToLFCode(queryStr);

            // SearchApi sends this same verb for both the hit count and the hitlist.
            string enVerb = m_HMSysService.MakeEncryptedVerb(CPLQuery, LangID: 1, LfQueryType.Main, BgColor: 0, BgColor2: 0, LastDoc: "R", LastDocURL: "MEGADIG", FilDat: 0, LastAct: "F", LastPara: "FAPI", CPLMode: "V");
            await SearchApi(enVerb);
        }

        /// <summary>
        /// Wraps each word as "(word):field" joined by " AND ": "bail AND custody" with "IMP" gives
        /// "(bail):IMP AND (custody):IMP ", and "a NOT b" gives "(a):IMP AND ('NOT'):IMP AND
        /// (b):IMP ".
        /// </summary>
        private string Tokenize(string query, string fieldName)
        {
            string resultStr = "";
            string[] delimiterChars = { " " };

            // These replacements match only uppercase operators with spaces on both sides; a
            // leading or trailing AND or OR stays a word and is skipped in the loop.
            query = query.Replace(" AND ", " ");
            query = query.Replace(" OR ", " ");
            query = query.Replace(" NOT ", " \'NOT\' ");

            string[] words = query.Split(delimiterChars, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < words.Length; i++)
            {
                // Standalone AND/OR words are skipped. The joiner is chosen by position, so if the
                // last word is skipped the trailing " AND " is cut off below.
                if ((words[i].Trim() != "") && (words[i].Trim() != "AND") && (words[i].Trim() != "OR"))
                {
                    if (i+1==words.Length)
                        resultStr += "(" + words[i] + "):" + fieldName + " ";
                    else
                        resultStr += "(" + words[i] + "):" + fieldName + " AND ";
                }
            }

            // Removing four characters keeps a trailing space: "bail OR" first builds "(bail):IMP
            // AND " and returns "(bail):IMP ".
            return resultStr.EndsWith(" AND ") ? resultStr.Substring(0, resultStr.Length - 4) : resultStr;
        }

        /// <summary>
        /// The first call returns the hit count as text, or "ERRORNET" or "ERROR"; each error hides
        /// the indicator, shows an alert and stops.
        /// </summary>
        public async System.Threading.Tasks.Task SearchApi(string verb)
        {
            int numHits = 0;

            activityInd.IsVisible = true;
            activityInd.IsRunning = true;

            string result = await m_HMLawService.GetApiResult(ApiServiceName.Search, verb);

            if (result.ToString().Equals("ERRORNET"))
            {
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;

                await DisplayAlert("Headlines", "No Internet", "OK");
                return;
            }
            else if (result.ToString().Equals("ERROR"))
            {
                activityInd.IsVisible = false;
                activityInd.IsRunning = false;

                await DisplayAlert("Headlines", "Server is busy. Please try again.", "OK");
                return;
            }

            // The raw result is shown before parsing; text that does not parse leaves numHits at
            // 0, which leads to the no-match alert.
            txtResult.Text = result + " hits";

            int.TryParse(result, out numHits);
            activityInd.IsVisible = false;
            activityInd.IsRunning = false;
            if (numHits > 0)
            {
                // History is saved only for queries with hits, and before the hitlist request.
                await SaveAppQueryHistory();

                result = await m_HMLawService.GetApiResult(ApiServiceName.Hitlist, verb);
                matches = numHits;

                hitContent = result;
                await Navigation.PushAsync(new HitlistVPage(cplQuery, hitContent, matches, m_HMLawService), true);
            }
            else
            {
                await DisplayAlert("Headlines", "Headlines did not find any headnote matching your query. Please try again using different keyword or sentence.", "OK");
            }
        }

        /// <summary>
        /// Each stored entry is "text#EOC#date", and entries are joined by "#EOR#"; properties are
        /// saved only when the history changed.
        /// </summary>
        private async System.Threading.Tasks.Task SaveAppQueryHistory()
        {
            QueryText tempItem = new QueryText();
            bool isDataSaved = false;

            string queryDate = "";

            // Day and month are written without zero padding and are followed by the short time.
            queryDate = DateTime.Now.Day.ToString() + "/" + DateTime.Now.Month.ToString() + "/" + DateTime.Now.Year.ToString() + " " + DateTime.Now.ToString("t");

            QueryText queryItem = new QueryText { SearchText = txtHeadnote.Text, SearchDate = queryDate };
            string queryText = txtHeadnote.Text + "#EOC#" + queryDate;

            // At 30 entries the oldest is dropped and the whole list is serialized again; below 30
            // the new entry is appended to the stored string.
            if (queryHistory.Count.Equals(30))
            {
                // QueryText's two-argument Equals compares the new item with the newest entry; an
                // equal result skips saving.
                isDataSaved = (!tempItem.Equals(queryItem, queryHistory.Last()));

                if (isDataSaved)
                {
                    queryHistory.RemoveAt(0);
                    queryHistory.Add(queryItem);

                    queries.ItemsSource = GetQueryHistoryDesc();
                    AppProperties["QueryHistory"] = m_HMSysService.ConvertQueryHistoryListToString(queryHistory);
                    lblEmptyQuery.IsVisible = false;
                }
            }
            else
            {
                if (AppProperties.ContainsKey("QueryHistory"))
                {
                    isDataSaved = (!tempItem.Equals(queryItem, queryHistory.Last()));

                    if (isDataSaved)
                    {
                        queryHistory.Add(queryItem);

                        queries.ItemsSource = GetQueryHistoryDesc();
                        AppProperties["QueryHistory"] += "#EOR#" + queryText;
                    }
                }
                else
                {
                    // The first entry is stored without a leading "#EOR#" separator.
                    AppProperties["QueryHistory"] = queryText;

                    queryHistory.Add(queryItem);

                    queries.ItemsSource = GetQueryHistoryDesc();
                    isDataSaved = true;
                }
                lblEmptyQuery.IsVisible = false;
            }

            if(isDataSaved)
                await Xamarin.Forms.Application.Current.SavePropertiesAsync();
        }

        private void UpdateCourtTextbox()
        {
            if (SelectedCourt == "Supreme Court")
                txtCourt.Text = "Supreme";
            else
                txtCourt.Text = SelectedCourt;
        }

        private void btnHelp_Clicked(object sender, EventArgs e)
        {
            Navigation.PushAsync(new HelpPage());
        }

        /// <summary>
        /// On Android this page is popped before Home is pushed; on other platforms Home is pushed
        /// and this page is then removed, so either way this page leaves the stack.
        /// </summary>
        private async void toolbarHome_Clicked(object sender, EventArgs e)
        {
            if (Device.RuntimePlatform.Equals("Android"))
            {
                Navigation.PopAsync(true);
                await Navigation.PushAsync(new HomePage(m_HMLawService), true);
            }
            else
            {
                await Navigation.PushAsync(new HomePage(m_HMLawService), true);
                Navigation.RemovePage(this);
            }
        }

        private void ToolbarItem_Clicked_Help(object sender, EventArgs e)
        {
            Navigation.PushAsync(new HelpPage());
        }
    }
}

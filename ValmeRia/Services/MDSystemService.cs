/*
 * Builds the service's requests and keeps the login state on the device. Each request's fields are
 * joined, UTF-8 encoded, Base64 encoded and URL escaped into a verb, and that verb is sent through
 * the shared JalvaNoService to the headlines, security, hitlist or print address. Replies come
 * back as the raw strings it returns. The auth token, app mode and service provider live in
 * Application.Current.Properties, so Application.Current must exist before those methods run. The
 * saved token is itself a verb, which DecodeVerb splits back into the user's fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using ValmeRia.Models;

[assembly: InternalsVisibleTo("ValmeRia.Tests")]

namespace ValmeRia.Services
{
    /// <summary>
    /// The pages' requests to the service, as verbs sent through JalvaNoService, and the login,
    /// app mode and service provider kept in the application properties.
    /// </summary>
    public class MDSystemService
    {
        /// <summary>
        /// A field value that contains this separator splits into extra fields when it is decoded,
        /// which shifts every later field.
        /// </summary>
        const string FIELD_SEPARATOR = "-END_FIELD-";
        const string KEY_AUTHTOKEN = "AuthToken";
        const string KEY_APPMODE = "AppMode";
        const string KEY_SERVICEPROVIDER = "ServiceProvider";

        /// <summary>
        /// Every request goes through this one instance, and CreateContentPage hands the same
        /// object to the pages, so they share its HttpClient and cookie container.
        /// </summary>
        JalvaNoService m_HMLawService;

        public MDSystemService()
        {
            m_HMLawService = new JalvaNoService();
        }

        /// <summary>
        /// Throws InvalidCastException if the argument is not a JalvaNoService.
        /// </summary>
        public MDSystemService(object jalvaNo)
        {
            m_HMLawService = (JalvaNoService)jalvaNo;
        }

        #region Verbs

        /// <summary>
        /// Fields joined by "-END_FIELD-", then UTF-8, Base64 and URL escaping, so the verb can be
        /// appended to an address as it is. Enums go as their names, so callers pass numbers.
        /// </summary>
        internal static string EncodeVerb(params object[] fields)
        {
            // Convert.ToString gives "" for a null field, and InvariantCulture keeps numbers free
            // of the device locale; for example ("PAY", "u1", 2) becomes
            // "PAY-END_FIELD-u1-END_FIELD-2" before encoding.
            string text = string.Join(FIELD_SEPARATOR, Array.ConvertAll(fields, f => Convert.ToString(f, CultureInfo.InvariantCulture)));
            // Base64 output can hold '+', '/' and '=', which EscapeDataString turns into percent
            // codes so they survive in the query string.
            return Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// The fields of a verb or token; none when it does not decode.
        /// </summary>
        internal static string[] DecodeVerb(string verb)
        {
            try
            {
                // This reverses EncodeVerb step by step. Text that is not Base64 throws and falls
                // to the catch, while "" decodes to one empty field rather than none.
                string text = Encoding.UTF8.GetString(Convert.FromBase64String(Uri.UnescapeDataString(verb)));
                return text.Split(new string[] { FIELD_SEPARATOR }, StringSplitOptions.None);
            }
            catch (Exception)
            {
                return new string[0];
            }
        }

        /// <summary>
        /// The callers pass the page number as LangID, the sort ("R" relevance, "D" date) as
        /// LastDoc and the database as LastDocURL.
        /// </summary>
        public string MakeEncryptedVerb(string CPLQuery, int LangID, LfQueryType QueryType, int BgColor, int BgColor2, string LastDoc, string LastDocURL, int FilDat, string LastAct, string LastPara, string CPLMode = "")
        {
            // The argument order here is the field order in the verb, which has eleven fields with
            // CPLMode last and "" by default.
            return EncodeVerb(CPLQuery, LangID, (int)QueryType, BgColor, BgColor2, LastDoc, LastDocURL, FilDat, LastAct, LastPara, CPLMode);
        }

        public string GetPaymentVerb(string user, string pack)
        {
            return EncodeVerb("PAY", user, pack);
        }

        public string ConvertSpecialCharToLFCode(string query)
        {
            // None of the markers contain a quote or '&', so the order of the replacements can't
            // escape a marker twice; "a&b's" becomes "a$amp$b$apos$s", and a null query throws.
            return query.Replace("'", "$apos$").Replace("\"", "$quot$").Replace("&", "$amp$");
        }

        #endregion

        #region Requests

        // Replies come back as JalvaNoService gives them, "ERRORNET" and "ERROR" included.
        Task<string> HeadlinesCommand(params object[] fields)
        {
            return m_HMLawService.GetApiResult(ApiServiceName.Headlines, EncodeVerb(fields));
        }

        Task<string> SecurityCommand(params object[] fields)
        {
            return m_HMLawService.GetApiResult(ApiServiceName.Security, EncodeVerb(fields));
        }

        async Task<bool> SecurityCommandIsTrue(params object[] fields)
        {
            // Only the exact reply "TRUE" counts, so "ERROR", "ERRORNET" or any other text gives
            // false, and a network failure reads the same as a refusal.
            return await SecurityCommand(fields) == "TRUE";
        }

        public Task<string> ApiFetchHeadlinesPage(int page, string app)
        {
            return HeadlinesCommand("HEADLINES", page, app);
        }

        public Task<string> ApiFetchHeadlinesPageFiltered(int page, string app, string userCourt, string sc)
        {
            return HeadlinesCommand("HEADLINESFILTERED", page, app, userCourt, sc);
        }

        public Task<string> ApiFetchArticlesPage(int page)
        {
            return HeadlinesCommand("ARTICLES", page);
        }

        public Task<string> ApiFetchBareActsPage(int page)
        {
            return HeadlinesCommand("BAREACTS", page);
        }

        public Task<string> ApiFetchBTSPage(int page)
        {
            return HeadlinesCommand("BTS", page);
        }

        public Task<string> ApiFetchTrendingPage(int page)
        {
            return HeadlinesCommand("TRENDING", page);
        }

        public Task<string> ApiFetchReprintsPage(int page)
        {
            // When nobody is logged in, the token is "" and goes as an empty field.
            return HeadlinesCommand("REPRINTS", page, GetAuthenticationToken());
        }

        public Task<string> ApiFetchFavoritesPage(int page, string token, string app)
        {
            return HeadlinesCommand("FAVORITES", page, token, app);
        }

        /// <summary>
        /// Replies with the favorite's id, or 0.
        /// </summary>
        public Task<string> ApiSaveFavorite(long headlineId, string token, string app)
        {
            return HeadlinesCommand("SAVEFAVORITE", headlineId, token, app);
        }

        public Task<string> ApiDeleteFavorite(long favoriteId, string token, string app)
        {
            return HeadlinesCommand("DELETEFAVORITE", favoriteId, token, app);
        }

        public Task<string> ApiFetchHitlistPage(string verb)
        {
            // Unlike the other requests, the verb is sent as given, so the caller must already
            // have encoded it, for example with MakeEncryptedVerb.
            return m_HMLawService.GetApiResult(ApiServiceName.Hitlist, verb);
        }

        public Task<string> ApiGetAppVersion()
        {
            return SecurityCommand("APPVERSION");
        }

        public Task<string> ApiGetAppMode()
        {
            return SecurityCommand("APPMODE");
        }

        public Task<string> ApiValidUser(string email)
        {
            return SecurityCommand("VALIDUSER", email);
        }

        public Task<string> ApiVerifyLogin(string email, string password, string device)
        {
            return SecurityCommand("LOGIN", email, password, device);
        }

        public Task<string> ApiResetPassword(string email)
        {
            return SecurityCommand("RESETPASSWORD", email);
        }

        public Task<string> ApiRegisterUser(string name, string email, string mobile, string password)
        {
            return SecurityCommand("REGISTER", name, email, mobile, password);
        }

        /// <summary>
        /// Replies with the token, or "FALSE".
        /// </summary>
        public Task<string> ApiCreateToken(string email)
        {
            return SecurityCommand("CREATETOKEN", email);
        }

        public Task<bool> ApiVerifyToken(string token)
        {
            return SecurityCommandIsTrue("VERIFYTOKEN", token);
        }

        public Task<bool> ApiVerifyUserLicense(string token)
        {
            return SecurityCommandIsTrue("VERIFYLICENSE", token);
        }

        public Task<string> ApiFetchUserPackValidityDays()
        {
            return SecurityCommand("PACKVALIDITY", GetAuthenticationToken());
        }

        public Task<string> ApiGetPrintCredits(string user)
        {
            return SecurityCommand("PRINTCREDITS", user);
        }

        public Task<string> ApiFetchPackageDetails()
        {
            return SecurityCommand("PACKAGES");
        }

        public Task<string> ApiGetServiceProviderName(string mobile)
        {
            return SecurityCommand("PROVIDERNAME", mobile);
        }

        public Task<bool> ApiVerifyServiceProvider(string mobile)
        {
            return SecurityCommandIsTrue("VERIFYPROVIDER", mobile);
        }

        public Task<bool> ApiSaveServiceProvider(string mobile, string email)
        {
            return SecurityCommandIsTrue("SAVEPROVIDER", mobile, email);
        }

        public Task<bool> ApiSaveServiceProviderInterim(string mobile, string userMobile)
        {
            return SecurityCommandIsTrue("SAVEPROVIDERINTERIM", mobile, userMobile);
        }

        /// <summary>
        /// Saves the document's PDF as "docId.pdf" in the download folder. "TRUE" when saved,
        /// "ERRORNET" when nothing came back and "ERROR" when it could not be written.
        /// </summary>
        public async Task<string> ApiDownloadPdf(long docId)
        {
            // For docId 42 this asks for "(BS42):Record" on page 1 as a Docid query, sorted "R",
            // in database "MEGADIG".
            string verb = MakeEncryptedVerb("(BS" + docId.ToString() + "):Record", 1, LfQueryType.Docid, 0, 0, "R", "MEGADIG", 0, "F", "FAPI");
            byte[] pdf = await m_HMLawService.GetApiResultByteArray(ApiServiceName.Print, verb);
            // A null result covers both an error status and an exception inside
            // GetApiResultByteArray, so both are reported as "ERRORNET".
            if (pdf == null)
                return "ERRORNET";

            try
            {
                // If no IBaseUrl is registered, Get returns null and the call throws. That
                // exception, like a failed write, ends in the catch as "ERROR", and an existing
                // file of the same name is overwritten.
                string folder = DependencyService.Get<IBaseUrl>().GetDownloadFolderPath();
                File.WriteAllBytes(Path.Combine(folder, docId.ToString() + ".pdf"), pdf);
                return "TRUE";
            }
            catch (Exception)
            {
                return "ERROR";
            }
        }

        #endregion

        #region Saved state

        string GetProperty(string key)
        {
            object value;
            // A missing key reads as "", so an unset value and a saved empty string look the same
            // to every getter.
            return Application.Current.Properties.TryGetValue(key, out value) ? value.ToString() : "";
        }

        void PersistProperty(string key, string value)
        {
            Application.Current.Properties[key] = value;
            // The save is not awaited, so the value is readable in memory at once while the write
            // to storage may still be running when this returns.
            Application.Current.SavePropertiesAsync();
        }

        public void PersistAuthenticationToken(string token)
        {
            PersistProperty(KEY_AUTHTOKEN, token);
        }

        /// <summary>
        /// "" when nobody is logged in.
        /// </summary>
        public string GetAuthenticationToken()
        {
            return GetProperty(KEY_AUTHTOKEN);
        }

        /// <summary>
        /// Only whether a token is saved; the server is not asked.
        /// </summary>
        public bool IsUserAuthenticated()
        {
            return GetAuthenticationToken() != "";
        }

        public void LogOutUser()
        {
            // After removal, GetAuthenticationToken returns "", so IsUserAuthenticated and the
            // token fields all read as logged out.
            Application.Current.Properties.Remove(KEY_AUTHTOKEN);
            Application.Current.SavePropertiesAsync();
        }

        /// <summary>
        /// The token holds email, full name and service provider mobile; a missing field is "".
        /// </summary>
        string GetTokenField(int index)
        {
            string[] fields = DecodeVerb(GetAuthenticationToken());
            // A token with only two fields, or none saved, gives "" here, so
            // GetServiceProviderFromAuthToken returns "" instead of throwing.
            return index < fields.Length ? fields[index] : "";
        }

        public string GetLoggedInUserName()
        {
            return GetTokenField(0);
        }

        public string GetLoggedInUserFullName()
        {
            return GetTokenField(1);
        }

        public string GetServiceProviderFromAuthToken()
        {
            return GetTokenField(2);
        }

        public void PersistAppMode(string appMode)
        {
            PersistProperty(KEY_APPMODE, appMode);
        }

        public string GetAppRunMode()
        {
            return GetProperty(KEY_APPMODE);
        }

        public void PersistServiceProvider(string mobile)
        {
            PersistProperty(KEY_SERVICEPROVIDER, mobile);
        }

        public string GetServiceProvider()
        {
            return GetProperty(KEY_SERVICEPROVIDER);
        }

        public bool ServiceProviderExists()
        {
            return GetServiceProvider() != "";
        }

        #endregion

        #region Query history

        /// <summary>
        /// "text#EOC#date" records joined by "#EOR#", kept in their stored order (oldest first).
        /// </summary>
        public ObservableCollection<QueryText> ConvertQueryHistoryTextToList(string historyText)
        {
            var history = new ObservableCollection<QueryText>();
            foreach (string record in historyText.Split(new string[] { "#EOR#" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] columns = record.Split(new string[] { "#EOC#" }, StringSplitOptions.None);
                // A record with no "#EOC#" gets the date "". For example, "q1#EOC#d1#EOR#q2"
                // yields two entries, the second with an empty date. Empty records between
                // separators are dropped, and "" yields an empty collection.
                history.Add(new QueryText(columns[0], columns.Length > 1 ? columns[1] : ""));
            }
            return history;
        }

        public string ConvertQueryHistoryListToString(IEnumerable<QueryText> history)
        {
            // This is the inverse of the method above. Text or a date that contains "#EOR#" or
            // "#EOC#" reads back as different records, and an empty list gives "".
            return string.Join("#EOR#", history.Select(q => q.SearchText + "#EOC#" + q.SearchDate));
        }

        #endregion

        #region Pages

        /// <summary>
        /// Where a login on the FAVORITE or HOME route goes on to.
        /// </summary>
        public ContentPage CreateContentPage(ReturningLinkRoute route)
        {
            // Any route other than FAVORITE leads to HomePage.
            if (route == ReturningLinkRoute.FAVORITE)
                return new FavoritesPage(m_HMLawService);
            return new HomePage(m_HMLawService);
        }

        /// <summary>
        /// Opens the dialer; every exception is caught, as in HomePage.
        /// </summary>
        public void PlacePhoneCall(string number)
        {
            try
            {
                PhoneDialer.Open(number);
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}

/*
 * Holds the app's shared settings and the Xamarin.Forms application object. The App constructor
 * reads the last selected court from the persisted property store. It then builds the Headlines
 * page inside a red navigation bar and keeps that page in a static field. Platform notification
 * code calls the static methods. SaveFcmToken and SavePnsHandle keep the device's push handles in
 * memory, and AddMessage turns an incoming notification into a Headnote placed at the top of that
 * page's list, so it relies on an App having been constructed first.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using ValmeRia.Models;

namespace ValmeRia
{
    /// <summary>
    /// String and numeric settings read across the app. The negative CONTENT_ values are lfdocid
    /// codes that AddMessage maps to button labels, while any positive lfdocid means a full-text
    /// document.
    /// </summary>
    public static class AppConstants
    {
        public static string AppDisplayName = "JalvaNo Headlines";
        public static string InternalAppName = "HEADLINESAPP";
        public static string InternalDatabaseName = "HEADLINES";
        public static int AppVersion = 220;
        public static string AppHelpFileName = "headlineshelp.aspx";
        public static string APPMODE_FREE = "FREE";
        public static string APPMODE_PAID = "PAID";
        #region Cross-platform notification constants
        public static string NotificationChannelName { get; set; } = "ValmeRiaNotifyChannel";
        public static string NotificationHubName { get; set; } = "JalvaNoHeadlinesNotifications";
        public static string ListenConnectionString { get; set; } = "Endpoint=sb://your-namespace.servicebus.windows.net/;SharedAccessKeyName=DefaultListenSharedAccessSignature;SharedAccessKey=<shared-access-key>";
        public static string DebugTag { get; set; } = "ValmeRiaNotify";
        public static string KEY_FCMToken = "FCMToken";
        public static string KEY_PNSHANDLE = "PnsHandle";
        public static string[] SubscriptionTags { get; set; } = { "generalLaw" };
        public static string TAG_GENERAL = "genearlLaw";
        public static string TAG_CRIMINAL = "criminal";
        public static string TAG_CIVIL = "civil";
        public static string TAG_SERVICE = "service";
        public static string TAG_RENT = "rent";
        #endregion
        public static long CONTENT_BAREACT = -501;
        public static long CONTENT_ARTICLE = -502;
        public static long CONTENT_ADVT = -503;
        public static string LABEL_FULLTEXT = "Full Text";
        public static string LABEL_ARTICLE = "Read Article";
        public static string LABEL_BAREACT = "Read Bare Act";
        public static string LABEL_ADVT = "Read Details";

        public static string COOKIE_NAME = ".valmeria";
        public static string COOKIE_PATH { get; set; } = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        /// <summary>
        /// A Notification Hubs template in which each $(name) is replaced by the matching property
        /// sent with the notification; FCM delivers the result under "data".
        /// </summary>
        public static string FCMTemplateBody { get; set; } = "{\"data\":{\"message\":\"$(messageParam)\", " +
                            "\"id\":\"$(idParam)\", \"lfdocid\":\"$(lfdocidParam)\", " +
                            "\"backcolor\":\"$(backcolorParam)\", \"showshare\":\"$(shareParam)\", " +
                            "\"showfav\":\"$(favParam)\", \"showfulltext\":\"$(fulltextParam)\", " +
                            "\"showinlist\":\"$(showinlistParam)\", \"title\":\"$(titleParam)\", " +
                            "\"linkurl\":\"$(linkurlParam)\", \"imageurl\":\"$(imageurlParam)\"}}";
        /// <summary>
        /// The same fields for Apple push, placed under "aps" with the message as the alert text.
        /// </summary>
        public static string APNTemplateBody { get; set; } = "{\"aps\":{\"alert\":\"$(messageParam)\", " +
                            "\"id\":\"$(idParam)\", \"lfdocid\":\"$(lfdocidParam)\", " +
                            "\"backcolor\":\"$(backcolorParam)\", \"showshare\":\"$(shareParam)\", " +
                            "\"showfav\":\"$(favParam)\", \"showfulltext\":\"$(fulltextParam)\", " +
                            "\"showinlist\":\"$(showinlistParam)\", \"title\":\"$(titleParam)\", " +
                            "\"linkurl\":\"$(linkurlParam)\", \"imageurl\":\"$(imageurlParam)\"}}";
    }

    public partial class App : Application
    {

        /// <summary>
        /// Static so that the static AddMessage can reach the page the constructor builds.
        /// </summary>
        protected static Headlines headlinesMainPage;
        string m_Court;

        public App ()
        {
            m_Court = "";
            InitializeComponent();
            // When no court was saved, m_Court stays empty and Headlines receives "".
            if (Application.Current.Properties.ContainsKey("SelectedCourt"))
            {
                m_Court = Application.Current.Properties["SelectedCourt"].ToString();
            }

            headlinesMainPage = new Headlines(m_Court);
            MainPage = new NavigationPage(headlinesMainPage)
            {
                BarBackgroundColor = Color.FromHex("#FF1616")
            };

        }
        /// <summary>
        /// Held only in memory for the life of the process; nothing here persists it.
        /// </summary>
        private static string FCMToken
        {
            get;
            set;
        }
        private static string PNSHandle
        {
            get;
            set;
        }
        public static void SaveFcmToken(string token)
        {
            FCMToken = token;
        }
        public static void SavePnsHandle(string token)
        {
            PNSHandle = token;
        }
        public static void AddMessage(string message, string headlineId, string lfdocid, string backColor, bool shareVisible, bool favVisible, bool fullTextVisible, string docUrl, string imageUrl)
        {
            // Process the notification as required
            Device.BeginInvokeOnMainThread(() => {
                int loc_lfdocid = 0;
                // A missing or non-numeric id leaves 0, which matches no label branch, so the item
                // gets an empty full-text label.
                int.TryParse(lfdocid, out loc_lfdocid);
                int loc_headlineid = 0;
                int.TryParse(headlineId, out loc_headlineid);
                // Packs the id and URL into one string, e.g. lfdocid "1234" and url "u" give
                // "1234-END_FIELD-u", and a failed parse gives "0-END_FIELD-u".
                string loc_docInfo = loc_lfdocid.ToString() + "-END_FIELD-" + docUrl;
                string loc_label = "";
                // Positive ids are documents, and the negative CONTENT_ codes each choose their
                // own label; for example, "-502" gives "Read Article".
                if (loc_lfdocid > 0)
                {
                    loc_label = AppConstants.LABEL_FULLTEXT;
                }
                else if (loc_lfdocid == AppConstants.CONTENT_ADVT)
                {
                    loc_label = AppConstants.LABEL_ADVT;
                }
                else if (loc_lfdocid == AppConstants.CONTENT_ARTICLE)
                {
                    loc_label = AppConstants.LABEL_ARTICLE;
                }
                else if (loc_lfdocid == AppConstants.CONTENT_BAREACT)
                {
                    loc_label = AppConstants.LABEL_BAREACT;
                }
                // Index 0 puts the newest notification first. PublishDate is the local date the
                // item was received, as day-month-year, not a date from the payload.
                headlinesMainPage.HeadlinesItems.Insert(0,
                    new Headnote { HeadnoteText = message, HeadlineId = loc_headlineid, LFDocId = loc_lfdocid, LFDocInfo = loc_docInfo, ShareVisible = shareVisible, FavoriteVisible = favVisible, FullTextVisible = fullTextVisible, BackgroundColor = ColorConverters.FromHex("#F6F1EB"), PublishDate = System.DateTime.Now.ToString("dd-MM-yyyy"), FullTextLabel = loc_label });
            });

        }

        /// <summary>
        /// No start, sleep or resume handling; the saved court is read in the constructor instead.
        /// </summary>
        protected override void OnStart ()
        {
        }

        protected override void OnSleep ()
        {
        }

        protected override void OnResume ()
        {
        }
    }
}

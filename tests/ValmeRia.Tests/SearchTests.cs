// Search and the hit list, driven as on the device program.
using System.Collections.Generic;
using System.Linq;
using Android.App;
using DeviceProgram;
using Xunit;
using XF = Xamarin.Forms;

namespace ValmeRia.Tests
{
    public class SearchTests
    {
        // On the search screen: types the words and searches; waits for the hitlist.
        internal static void Search(AppSession s, string words)
        {
            s.Do("type txtHeadnote " + words, "tap btnSearch");
            // The wait needs the hitlist page and at least one row, so a hitlist that stays empty
            // fails. The words serve as the assertion message, so a failure names the query.
            Assert.True(s.WaitFor(() => Phone.Page is HitlistVPage && Screen.Rows().Count > 0), words);
        }

        [Fact]
        public void Search_enables_the_button_keeps_a_draft_limits_years_finds_hits_and_keeps_history()
        {
            var s = new AppSession();
            s.Do("tap searchbar.png");
            // With an empty box the search button shows the gray icon and reports itself disabled,
            // and the history list shows its empty-state text.
            Assert.EndsWith("[searchicongray.png] (disabled)", s.Shown("btnSearch"));
            Assert.Contains("No recent queries found", s.Screen);
            // Going back and reopening the search screen must keep the typed draft and re-enable
            // the button (gray icon gone).
            s.Do("type txtHeadnote bail", "back", "tap searchbar.png");
            Assert.IsType<SearchPage>(s.Page);
            Assert.EndsWith("\"bail\"", s.Shown("txtHeadnote"));
            Assert.EndsWith("[searchicon.png]", s.Shown("btnSearch"));

            // The year slider narrows the same "bail" query to two hits. Document 1012 must be
            // among those filtered out by the range.
            s.Do("slide rangeSlider 2019 2026", "tap btnSearch");
            Assert.True(s.WaitFor(() => Phone.Page is HitlistVPage && Screen.Rows().Count == 2));
            Assert.Contains("2 Headlines found", s.Screen);
            Assert.DoesNotContain(s.Rows, r => r.Contains("# 1012"));

            // Back returns from the hitlist to the search screen with its slider. A word that
            // matches nothing raises an alert instead of opening the hitlist.
            s.Do("back", "type txtHeadnote nosuchword", "tap btnSearch");
            Assert.True(s.WaitFor(() => Phone.Alert != null));
            Assert.Contains("did not find any headnote matching your query", Phone.Alert.Message);
            s.Do("tap OK");
            // History holds "bail" once. The first "bail" search was never run, the slider search
            // added it, and the failed query is not recorded.
            Assert.Equal(new[] { "bail" }, s.Rows);
            // Tapping history row 1 copies its words back into the search box.
            s.Do("tap 1");
            Assert.EndsWith("\"bail\"", s.Shown("txtHeadnote"));
            s.Do("tap help.png");
            Assert.IsType<HelpPage>(s.Page);
        }

        [Fact]
        public void History_puts_the_newest_first_adds_no_repeat_and_keeps_the_last_30()
        {
            var s = new AppSession();
            s.Do("tap searchbar.png");
            // The second "bail" repeats the newest entry, so nothing is added and the list ends
            // with two entries, newest first.
            foreach (var words in new[] { "tenancy", "bail", "bail" })
            {
                Search(s, words);
                s.Do("back");
            }
            Assert.Equal(new[] { "bail", "tenancy" }, s.Rows);

            s.Do("back");
            // Seeds exactly 30 entries straight into the stored property. Records are joined by
            // "#EOR#", and each record is words, "#EOC#", then a time. old1 is stored first and
            // old30 last.
            s.Get(() => XF.Application.Current.Properties["QueryHistory"] = string.Join("#EOR#", Enumerable.Range(1, 30).Select(i => $"old{i}#EOC#1/1/2026 10:0{i % 10}")));
            s.Do("tap searchbar.png");
            // The newest entry is stored last and shown first, so old30 tops the list.
            Assert.Equal("old30", s.Rows.First());
            // The first "tenancy" makes 31 entries, so the oldest (old1) is dropped. The second
            // "tenancy" is a repeat and adds nothing. That leaves tenancy, old30 … old2, which is
            // 30 rows.
            foreach (var words in new[] { "tenancy", "tenancy" })
            {
                Search(s, words);
                s.Do("back");
            }
            var rows = s.Rows;
            Assert.Equal(30, rows.Count);
            Assert.Equal(new[] { "tenancy", "old30" }, rows.Take(2));
            Assert.Equal("old2", rows.Last());
            var stored = s.Get(() => (string)XF.Application.Current.Properties["QueryHistory"]).Split("#EOR#");
            Assert.Equal(30, stored.Length);
            // Storage order is oldest first, so the newest search ends the stored string.
            Assert.StartsWith("tenancy#EOC#", stored.Last());
        }

        [Fact]
        public void Search_without_the_server_says_No_Internet()
        {
            var s = new AppSession(AppSession.NoServer);
            s.Do("tap searchbar.png", "type txtHeadnote bail", "tap btnSearch");
            Assert.True(s.WaitFor(() => Phone.Alert != null));
            Assert.Equal("Headlines | No Internet", Phone.Alert.Title + " | " + Phone.Alert.Message);
            s.Do("tap OK");
            // A failed search stays on SearchPage and leaves no history entry behind.
            Assert.IsType<SearchPage>(s.Page);
            Assert.Contains("No recent queries found", s.Screen);
        }

        // Yellow stars shown in a row.
        static int Stars(Row row) => Phone.Run(() => Walk(((XF.ViewCell)row.Cell).View).OfType<XF.Image>()
            .Count(i => i.IsVisible && (i.Source as XF.FileImageSource)?.File == "star.png"));

        /// <summary>
        /// Pre-order walk: each element comes before its logical children, recursively, so Stars
        /// sees every Image in the cell.
        /// </summary>
        static IEnumerable<XF.Element> Walk(XF.Element e) => ((XF.IElementController)e).LogicalChildren.SelectMany(Walk).Prepend(e);

        [Fact]
        public void Hitlist_shows_rows_scrolls_sorts_shares_and_leads_on()
        {
            var s = new AppSession();
            s.Do("tap searchbar.png");
            // "the" matches 18 documents. The first page shows 10 rows, and each row's text is its
            // cells joined by " | ".
            Search(s, "the");
            Assert.Contains("18 Headlines found, sorted by Relevancy", s.Screen);
            var rows = s.Rows;
            Assert.Equal(10, rows.Count);
            Assert.StartsWith("[Share] | [doc.png] | [Full Text] | Supreme Court | P. N. Rao, J. | 12-01-2005 | Land acquisition - Compensation", rows[0]);
            Assert.EndsWith("| Legal Reports Weekly 2005, Vol. 7 | © JalvaNo Doc Id # 1007 | Page 1", rows[0]);
            // The citation is not in the row text, so it is read from the cell's Headnote binding.
            Assert.Equal("2005 LRX (SC) 270", s.Get(() => ((Models.Headnote)Screen.Rows()[0].Cell.BindingContext).Citation));
            Assert.Equal(new[] { 6, 3, 10 }, Screen.Rows().Take(3).Select(Stars));

            // Scrolling loads the remaining 8 rows (10 + 8 = 18). "Page N" counts rows, so the
            // last one reads Page 18.
            s.Do("scroll");
            Assert.True(s.WaitFor(() => Screen.Rows().Count == 18));
            Assert.EndsWith("# 1023 | Page 18", s.Rows.Last());

            s.Do("tap Sort By Date");
            // Changing the sort reloads from the first page, so there are 10 rows and numbering
            // restarts at Page 1. The trailing space keeps "# 1009 " from matching a longer id.
            Assert.True(s.WaitFor(() => Screen.Rows().Count == 10 && s.Rows[0].Contains("# 1009 ")));
            Assert.EndsWith("| Page 1", s.Rows[0]);
            Assert.Contains("18 Headlines found, sorted by Date", s.Screen);
            s.Do("tap Sort By Relevance");
            Assert.True(s.WaitFor(() => s.Rows[0].Contains("# 1007 ")));
            Assert.Contains("sorted by Relevancy", s.Screen);

            // A sort without the server keeps the list and its sort, and no spinner runs on.
            Assert.True(s.WithoutServer("tap Sort By Date"));
            s.Do("tap OK");
            // The failed sort leaves the 10 relevance rows as they were, and scrolling still
            // fetches the rest.
            Assert.Equal(10, s.Rows.Count);
            Assert.Contains("sorted by Relevancy", s.Screen);
            Assert.Null(s.Shown("activityInd"));
            s.Do("scroll");
            Assert.True(s.WaitFor(() => Screen.Rows().Count == 18));
            Assert.EndsWith("# 1023 | Page 18", s.Rows.Last());

            // Sharing row 2 sends a SEND intent whose text starts with a header line followed by
            // that row's headnote.
            s.Do("tap 2 Share");
            var share = Phone.Intents.Last();
            Assert.Equal("android.intent.action.SEND", share.Action);
            Assert.Matches(@"^JalvaNo Headlines \r\nFamily law - Maintenance", share.GetStringExtra("android.intent.extra.TEXT"));

            s.Do("tap searchbar.png");
            Assert.IsType<SearchPage>(s.Page);
            Search(s, "the");
            s.Do("tap homeicon.png");
            Assert.True(s.WaitFor(() => Phone.Page is HomePage));
            // Search needs the search screen, so back from HomePage must return there.
            s.Do("back");
            Search(s, "the");
            s.Do("tap news.png");
            Assert.True(s.WaitFor(() => Phone.Page is Headlines));

            // Full text: the licence path, to Login, then refused to the packages.
            s.Do("tap searchbar.png", "tap btnSearch");
            Assert.True(s.WaitFor(() => Phone.Page is HitlistVPage && Screen.Rows().Count > 0));
            s.Do("tap 1 Full Text");
            Assert.True(s.WaitFor(() => Phone.Page is LoginPage));
            // The server refuses every licence check, so after login the app sends the user to the
            // package page instead of the full text.
            s.LogIn();
            Assert.True(s.WaitFor(() => Phone.Page is PackagePage));
            Assert.Contains("[Proceed To Pay]", s.Screen);
        }
    }
}

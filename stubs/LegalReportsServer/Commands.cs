// Stands in for the legalreports server (www.legalreports.example): the replies of its search,
// results, security and headlines handlers, computed from the data file and the in-memory state.
namespace LegalReportsServer;

/// <summary>
/// Builds the plain-text replies of the search, results, security and headlines handlers from a
/// Store's documents and account state. Each handler receives the decoded verb fields: Arg reads a
/// field by index, trimmed, or an empty string when it is missing, and PageNo turns a page field
/// into a 1-based page number, defaulting to 1. Lists are paged ten hits or twenty feed items at a
/// time and passed through Rows, which joins fields and records with the Verb separators, writes
/// "NA" for empty fields and gives a single message record when a page has no rows. Unknown
/// security or headlines commands return null, and a query Cpl cannot parse gives an empty hit
/// list.
/// </summary>
internal sealed class Commands
{
    const int FeedPage = 20, HitlistPage = 10;
    readonly Store store;
    public Commands(Store store) => this.store = store;

    static string Arg(string[] f, int i) => i < f.Length ? f[i].Trim() : "";
    static int PageNo(string s) => int.TryParse(s, out var p) && p > 0 ? p : 1;
    static string Date(DateTime d) => d.ToString("dd-MM-yyyy");
    static string Bool(bool b) => b ? "True" : "False";
    static string TrueFalse(bool b) => b ? "TRUE" : "FALSE";
    static IEnumerable<T> Page<T>(IEnumerable<T> items, int page, int size) => items.Skip((page - 1) * size).Take(size);

    /// <summary>Records joined as the client splits them; no rows → one record with one field, a message.</summary>
    static string Rows(IEnumerable<string[]> rows, string emptyMessage)
    {
        var text = string.Concat(rows.Select(r => string.Join(Verb.FieldSeparator, r.Select(Field)) + Verb.RecordEnd));
        return text.Length > 0 ? text : Field(emptyMessage) + Verb.RecordEnd;
    }

    /// <summary>The client splits with RemoveEmptyEntries, so no field may be empty.</summary>
    static string Field(string s) => string.IsNullOrWhiteSpace(s) ? "NA"
        : s.Replace(Verb.FieldSeparator, " ").Replace("-END_OF_RECORD-", " ").Replace("\r\n", " ");

    /// <summary>Judgment address of a document, as the app builds it.</summary>
    public static string JudgmentUrl(string baseUrl, long docId) =>
        baseUrl + "/JudgementMD.aspx?v=" + Verb.Encode($"(BS{docId}):Record", "1", "2", "0", "0", "R", "HEADLINES", "0", "F", "HMKAPIHD", "");

    // ---- search and results handlers: verb = CPLQuery, LangID (page), QueryType, BgColor,
    // BgColor2, LastDoc (sort), LastDocURL, FilDat, LastAct, LastPara, CPLMode.

    public List<LegalDocument> Run(string[] verb)
    {
        try { return Cpl.Parse(Arg(verb, 0)).Run(store.Data.Documents, Arg(verb, 5)).ToList(); }
        catch (FormatException) { return new(); }
    }

    public string Hitlist(string[] verb)
    {
        var hits = Run(verb);
        var rows = Page(hits, PageNo(Arg(verb, 1)), HitlistPage).Select(d => new[]
        {
            $"{store.Data.Headlines.FirstOrDefault(h => h.DocId == d.Id)?.Id ?? d.Id}:{d.Rating}:{d.Id}",
            d.Headnote, d.Court, Date(d.Decided), d.ReportedIn, d.Citation, d.Judge,
        });
        return Rows(rows, "No more matching judgments.");
    }

    // ---- security handler

    public string Security(string[] f)
    {
        var a1 = Arg(f, 1);
        switch (Arg(f, 0).ToUpperInvariant())
        {
            case "APPVERSION": return store.Data.AppVersion.ToString();
            case "APPMODE": return "PAID";
            case "VALIDUSER": return TrueFalse(store.FindAccount(a1) != null);
            case "LOGIN": return TrueFalse(store.FindAccount(a1) is { } a && a.Password == Arg(f, 2));
            case "RESETPASSWORD": return TrueFalse(store.FindAccount(a1) != null);
            case "REGISTER": return TrueFalse(store.Register(a1, Arg(f, 2), Arg(f, 3), Arg(f, 4)));
            case "CREATETOKEN": return store.FindAccount(a1) is { } t ? store.IssueToken(t) : "FALSE";
            case "VERIFYTOKEN": return TrueFalse(store.AccountOfToken(a1) != null);
            case "VERIFYLICENSE": return "FALSE";
            case "PACKVALIDITY": return "0";
            case "PRINTCREDITS": return (store.FindAccount(a1)?.PrintCredits ?? 0).ToString();
            case "PACKAGES": return Rows(store.Data.Packages.Select(p => new[] { p.Id.ToString(), p.Description }), "No packages.");
            case "PROVIDERNAME": return store.FindProvider(a1)?.Name ?? "Unknown service provider";
            case "VERIFYPROVIDER": return TrueFalse(store.FindProvider(a1) != null);
            case "SAVEPROVIDER": return TrueFalse(store.SaveProvider(a1, Arg(f, 2)));
            case "SAVEPROVIDERINTERIM": return TrueFalse(store.SaveProviderInterim(a1, Arg(f, 2)));
            default: return null;
        }
    }

    // ---- headlines handler

    public string Headlines(string[] f, string baseUrl)
    {
        int page = PageNo(Arg(f, 1));
        switch (Arg(f, 0).ToUpperInvariant())
        {
            case "HEADLINES": return Feed(_ => true, page, baseUrl);
            case "HEADLINESFILTERED":
                string court = Arg(f, 3), sc = Arg(f, 4);
                bool useCourt = court.Length > 0 && !court.Equals("NA", StringComparison.OrdinalIgnoreCase);
                bool useSc = sc.Equals("Supreme", StringComparison.OrdinalIgnoreCase);
                return Feed(h => (useCourt && Cpl.CourtMatches(h.Court, court)) || (useSc && Cpl.CourtMatches(h.Court, "Supreme")), page, baseUrl);
            case "ARTICLES": return ContentList(store.Data.Articles, "articles", page, baseUrl);
            case "BAREACTS": return ContentList(store.Data.BareActs, "bareacts", page, baseUrl);
            case "BTS": return ContentList(store.Data.Bts, "bts", page, baseUrl);
            case "TRENDING":
                var trending = store.Data.Headlines
                    .Select(h => (h, d: h.DocId > 0 ? store.FindDocument(h.DocId) : null)).Where(x => x.d != null)
                    .OrderByDescending(x => x.d.Rating).ThenByDescending(x => x.h.Date).ThenByDescending(x => x.h.Id);
                return Rows(Page(trending, page, FeedPage).Select(x => new[]
                    { x.h.Id.ToString(), x.d.Id.ToString(), x.h.Text, x.h.Court, Date(x.h.Date) }), "No more judgments.");
            case "REPRINTS":
                if (store.AccountOfToken(Arg(f, 2)) is not { } ra) return Rows([], "Please login to see your reprints.");
                return Rows(Page(ra.Reprints.OrderByDescending(r => r.Date).ThenByDescending(r => r.Id), page, FeedPage).Select(r => new[]
                    { r.Id.ToString(), r.DocId.ToString(), r.DocId.ToString(), store.FindDocument(r.DocId)?.Court, Date(r.Date) }), "No reprints.");
            case "FAVORITES":
                if (store.AccountOfToken(Arg(f, 2)) is not { } fa) return Rows([], "Please login to see your favorites.");
                var favs = store.Favorites(fa).Select(x => (x, h: store.FindHeadline(x.HeadlineId))).Where(x => x.h != null);
                return Rows(Page(favs, page, FeedPage).Select(x => new[]
                    { x.h.Id.ToString(), x.h.DocId.ToString(), x.h.Text, x.h.Court, x.x.Id.ToString(), Date(x.h.Date) }), "No favorites.");
            case "SAVEFAVORITE":
                return store.AccountOfToken(Arg(f, 2)) is { } sa && long.TryParse(Arg(f, 1), out var hid)
                    ? store.SaveFavorite(sa, hid).ToString() : "0";
            case "DELETEFAVORITE":
                return store.AccountOfToken(Arg(f, 2)) is { } da && long.TryParse(Arg(f, 1), out var fid)
                    ? store.DeleteFavorite(da, fid).ToString() : "0";
            default: return null;
        }
    }

    string Feed(Func<Headline, bool> filter, int page, string baseUrl)
    {
        var items = store.Data.Headlines.Where(filter).OrderByDescending(h => h.Date).ThenByDescending(h => h.Id);
        return Rows(Page(items, page, FeedPage).Select(h => new[]
        {
            $"{h.Id}:{h.DocId}", h.Text, h.Court, h.Color, Bool(h.Share), Bool(h.Favorite), Bool(h.FullText),
            Bool(h.ShowInList), Date(h.Date),
            h.DocId > 0 ? JudgmentUrl(baseUrl, h.DocId) : h.DocId < 0 && h.Link != null ? $"{baseUrl}/content/{h.Link}" : "NA",
        }), "No more headlines.");
    }

    static string ContentList(List<ContentItem> items, string kind, int page, string baseUrl) =>
        Rows(Page(items.OrderByDescending(c => c.Date).ThenByDescending(c => c.Id), page, FeedPage).Select(c => new[]
            { c.Id.ToString(), $"{baseUrl}/content/{kind}/{c.Id}", c.Title, "#FFFFFF", Date(c.Date) }), "No more items.");
}

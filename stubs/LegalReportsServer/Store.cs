// Stands in for the legalreports server (www.legalreports.example): its data, loaded from
// data.json, and its state (accounts, tokens, favorites), kept in memory per running server.
using System.Text.Json;

namespace LegalReportsServer;

internal sealed class Headline
{
    public long Id { get; set; }
    public long DocId { get; set; }
    public string Court { get; set; } = "";
    public string Text { get; set; } = "";
    public DateTime Date { get; set; }
    public string Color { get; set; } = "#FFFFFF";
    public bool Share { get; set; } = true;
    public bool Favorite { get; set; } = true;
    public bool FullText { get; set; } = true;
    public bool ShowInList { get; set; } = true;
    /// <summary>For content items (docId below 0): "kind/id" of a page under /content/.</summary>
    public string Link { get; set; }
}

internal sealed class ContentItem
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public DateTime Date { get; set; }
    public string Body { get; set; } = "";
}

internal sealed class Package
{
    public long Id { get; set; }
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public int Price { get; set; }
    public string Description { get; set; } = "";
}

internal sealed class Provider
{
    public string Mobile { get; set; } = "";
    public string Name { get; set; } = "";
}

internal sealed class Reprint
{
    public long Id { get; set; }
    public long DocId { get; set; }
    public DateTime Date { get; set; }
}

internal sealed class Account
{
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Mobile { get; set; } = "";
    public string Provider { get; set; } = "";
    public int PrintCredits { get; set; }
    /// <summary>Headline ids the account starts with as favorites.</summary>
    public List<long> Favorites { get; set; } = new();
    public List<Reprint> Reprints { get; set; } = new();
}

internal sealed class DataFile
{
    public long AppVersion { get; set; }
    public List<Headline> Headlines { get; set; } = new();
    public List<LegalDocument> Documents { get; set; } = new();
    public List<ContentItem> Articles { get; set; } = new();
    public List<ContentItem> BareActs { get; set; } = new();
    public List<ContentItem> Bts { get; set; } = new();
    public List<ContentItem> Adverts { get; set; } = new();
    public List<Package> Packages { get; set; } = new();
    public List<Provider> Providers { get; set; } = new();
    public List<Account> Accounts { get; set; } = new();

    public static DataFile Load() => JsonSerializer.Deserialize<DataFile>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")),
        new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
}

internal sealed record Favorite(long Id, long HeadlineId);

/// <summary>The data plus what changes while the server runs. Every member locks.</summary>
internal sealed class Store
{
    public DataFile Data { get; }
    readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, List<Favorite>> favorites = new(StringComparer.OrdinalIgnoreCase);
    readonly HashSet<string> tokens = new();
    readonly List<(string Provider, string UserMobile)> interim = new();
    long nextFavoriteId = 1;
    readonly object gate = new();

    public Store(DataFile data)
    {
        Data = data;
        foreach (var a in data.Accounts)
        {
            accounts[a.Email.Trim()] = a;
            favorites[a.Email.Trim()] = a.Favorites.Where(h => FindHeadline(h) != null)
                .Select(h => new Favorite(nextFavoriteId++, h)).ToList();
        }
    }

    public Headline FindHeadline(long id) => Data.Headlines.FirstOrDefault(h => h.Id == id);
    public LegalDocument FindDocument(long id) => Data.Documents.FirstOrDefault(d => d.Id == id);

    public Account FindAccount(string email)
    {
        lock (gate) return accounts.GetValueOrDefault((email ?? "").Trim());
    }

    public bool Register(string name, string email, string mobile, string password)
    {
        email = (email ?? "").Trim();
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrEmpty(password)
            || email.IndexOf('@') < 1 || email.EndsWith('@')) return false;
        lock (gate)
        {
            if (accounts.ContainsKey(email)) return false;
            accounts[email] = new Account { Email = email, FullName = name.Trim(), Mobile = (mobile ?? "").Trim(), Password = password };
            favorites[email] = new();
            return true;
        }
    }

    /// <summary>A token: email, full name and provider mobile, encoded as a verb.</summary>
    public string IssueToken(Account a)
    {
        var token = Verb.Encode(a.Email, a.FullName, a.Provider ?? "");
        lock (gate) tokens.Add(Uri.UnescapeDataString(token));
        return token;
    }

    /// <summary>The account of a token this server issued, or null.</summary>
    public Account AccountOfToken(string token)
    {
        var key = Uri.UnescapeDataString(token ?? "").Trim();
        lock (gate) if (!tokens.Contains(key)) return null;
        try { return FindAccount(Verb.Decode(key)[0]); }
        catch (FormatException) { return null; }
    }

    public Provider FindProvider(string mobile)
    {
        var m = LastTenDigits(mobile);
        return m.Length == 0 ? null : Data.Providers.FirstOrDefault(p => LastTenDigits(p.Mobile) == m);
    }

    public bool SaveProvider(string mobile, string email)
    {
        var p = FindProvider(mobile);
        var a = FindAccount(email);
        if (p == null || a == null) return false;
        lock (gate) a.Provider = p.Mobile;
        return true;
    }

    public bool SaveProviderInterim(string mobile, string userMobile)
    {
        var p = FindProvider(mobile);
        if (p == null || LastTenDigits(userMobile).Length < 10) return false;
        lock (gate) interim.Add((p.Mobile, userMobile.Trim()));
        return true;
    }

    static string LastTenDigits(string s)
    {
        var digits = new string((s ?? "").Where(char.IsDigit).ToArray());
        return digits.Length > 10 ? digits[^10..] : digits;
    }

    /// <summary>The account's favorites, newest first.</summary>
    public List<Favorite> Favorites(Account a)
    {
        lock (gate) return favorites.GetValueOrDefault(a.Email, new()).OrderByDescending(f => f.Id).ToList();
    }

    /// <summary>The favorite's id (an existing one when already saved), or 0 for an unknown headline.</summary>
    public long SaveFavorite(Account a, long headlineId)
    {
        if (FindHeadline(headlineId) == null) return 0;
        lock (gate)
        {
            var list = favorites.TryGetValue(a.Email, out var l) ? l : favorites[a.Email] = new();
            var found = list.FirstOrDefault(f => f.HeadlineId == headlineId);
            if (found != null) return found.Id;
            var fav = new Favorite(nextFavoriteId++, headlineId);
            list.Add(fav);
            return fav.Id;
        }
    }

    /// <summary>The removed favorite's id, or 0 when the account has no such favorite.</summary>
    public long DeleteFavorite(Account a, long favoriteId)
    {
        lock (gate)
            return favorites.TryGetValue(a.Email, out var list) && list.RemoveAll(f => f.Id == favoriteId) > 0 ? favoriteId : 0;
    }
}

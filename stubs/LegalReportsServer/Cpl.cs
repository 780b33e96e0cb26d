// Stands in for the legalreports server (www.legalreports.example): its CPL query language,
// parsed and evaluated against the documents of the stand-in's data file.
using System.Text.RegularExpressions;

namespace LegalReportsServer;

/// <summary>One judgment of the data file.</summary>
public sealed class LegalDocument
{
    public long Id { get; set; }
    public string Title { get; set; } = "";
    public string Court { get; set; } = "";
    public string Judge { get; set; } = "";
    public DateTime Decided { get; set; }
    public string Citation { get; set; } = "";
    public string ReportedIn { get; set; } = "";
    public int Rating { get; set; }
    public string Headnote { get; set; } = "";
    public string Text { get; set; } = "";
}

/// <summary>IMP = headnote words, Order = judgment words, Judge = judge words, Court = court
/// phrase, Year = decision year range, Record = document id.</summary>
public enum CplField { Headnote, Judgment, Judge, Court, Year, Record }

public sealed class CplClause
{
    public CplField Field { get; init; }
    public IReadOnlyList<string> Words { get; init; } = Array.Empty<string>();
    public string Phrase { get; init; } = "";
    public int FromYear { get; init; }
    public int ToYear { get; init; }
    public long RecordId { get; init; }

    public bool Matches(LegalDocument d) => Field switch
    {
        CplField.Court => Cpl.CourtMatches(d.Court, Phrase),
        CplField.Year => d.Decided.Year >= FromYear && d.Decided.Year <= ToYear,
        CplField.Record => d.Id == RecordId,
        _ => Words.All(w => Cpl.CountWord(FieldText(d), w) > 0),
    };

    /// <summary>How often the clause's words occur in its field (0 for non-word clauses).</summary>
    public int Hits(LegalDocument d) =>
        Words.Count == 0 ? 0 : Words.Sum(w => Cpl.CountWord(FieldText(d), w));

    string FieldText(LegalDocument d) => Field switch
    {
        CplField.Headnote => d.Headnote,
        CplField.Judgment => d.Text,
        CplField.Judge => d.Judge,
        _ => "",
    };
}

public sealed class CplQuery
{
    public IReadOnlyList<CplClause> Clauses { get; }
    internal CplQuery(List<CplClause> clauses) => Clauses = clauses;

    /// <summary>True when every clause (they are joined by AND) matches.</summary>
    public bool Matches(LegalDocument d) => Clauses.All(c => c.Matches(d));

    /// <summary>Occurrences of the query's words in their fields; with no word clause, the rating.</summary>
    public int Relevance(LegalDocument d) =>
        Clauses.Any(c => c.Words.Count > 0) ? Clauses.Sum(c => c.Hits(d)) : d.Rating;

    /// <summary>Matches, sorted by "D" (decision date, newest first) or otherwise by relevance
    /// (ties: rating, then date, newest first).</summary>
    public IEnumerable<LegalDocument> Run(IEnumerable<LegalDocument> docs, string sort)
    {
        var hits = docs.Where(Matches);
        return string.Equals(sort?.Trim(), "D", StringComparison.OrdinalIgnoreCase)
            ? hits.OrderByDescending(d => d.Decided).ThenByDescending(d => d.Id)
            : hits.OrderByDescending(Relevance).ThenByDescending(d => d.Rating)
                  .ThenByDescending(d => d.Decided).ThenByDescending(d => d.Id);
    }
}

public static class Cpl
{
    static readonly Regex WordRx = new(@"[\p{L}\p{N}]+", RegexOptions.Compiled);
    static readonly Regex YearRx = new(@"^\s*(\d{1,4})\s*<=\s*year\s*<=\s*(\d{1,4})\s*$", RegexOptions.IgnoreCase);
    static readonly Regex RecordRx = new(@"^\s*(?:BS)?\s*(\d+)\s*$", RegexOptions.IgnoreCase);

    /// <summary>Turns the client's codes back: $apos$ → ', $quot$ → ", $amp$ → &amp;.</summary>
    public static string Unescape(string s) =>
        (s ?? "").Replace("$apos$", "'").Replace("$quot$", "\"").Replace("$amp$", "&");

    /// <summary>Parses clauses joined by AND (any case), after Unescape. Accepts a dangling
    /// trailing AND (SearchPage leaves one when the last typed word is AND/OR). Throws
    /// FormatException for anything else it cannot read, or for an empty query.</summary>
    public static CplQuery Parse(string query)
    {
        var s = Unescape(query);
        var clauses = new List<CplClause>();
        int i = 0;
        bool needOperator = false;
        while (true)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            if (i >= s.Length) break;
            if (needOperator)
            {
                int j = i;
                while (j < s.Length && char.IsLetter(s[j])) j++;
                if (!s[i..j].Equals("and", StringComparison.OrdinalIgnoreCase))
                    throw new FormatException($"Expected AND at: {s[i..]}");
                i = j;
                needOperator = false;
                continue;
            }
            if (s[i] != '(') throw new FormatException($"Expected '(' at: {s[i..]}");
            int depth = 0, k = i;
            for (; k < s.Length; k++)
            {
                if (s[k] == '(') depth++;
                else if (s[k] == ')' && --depth == 0) break;
            }
            if (k >= s.Length) throw new FormatException($"Unclosed '(' in: {s[i..]}");
            var inner = s[(i + 1)..k];
            i = k + 1;
            string field = null;
            if (i < s.Length && s[i] == ':')
            {
                int j = i + 1;
                while (j < s.Length && char.IsLetter(s[j])) j++;
                field = s[(i + 1)..j];
                i = j;
            }
            clauses.Add(MakeClause(inner, field));
            needOperator = true;
        }
        if (clauses.Count == 0) throw new FormatException("Empty query");
        return new CplQuery(clauses);
    }

    static CplClause MakeClause(string inner, string field)
    {
        if (field == null)
        {
            var y = YearRx.Match(inner);
            if (!y.Success) throw new FormatException($"Clause without a field: ({inner})");
            int a = int.Parse(y.Groups[1].Value), b = int.Parse(y.Groups[2].Value);
            return new CplClause { Field = CplField.Year, FromYear = Math.Min(a, b), ToYear = Math.Max(a, b) };
        }
        switch (field.ToLowerInvariant())
        {
            case "imp": return WordClause(CplField.Headnote, inner);
            case "order": return WordClause(CplField.Judgment, inner);
            case "judge": return WordClause(CplField.Judge, inner);
            case "court":
                var phrase = Normalize(inner.Replace("'", " ").Replace("\"", " "));
                if (phrase.Length == 0) throw new FormatException("Empty court phrase");
                return new CplClause { Field = CplField.Court, Phrase = phrase };
            case "record":
                var r = RecordRx.Match(inner);
                if (!r.Success) throw new FormatException($"Bad record id: {inner}");
                return new CplClause { Field = CplField.Record, RecordId = long.Parse(r.Groups[1].Value) };
            default: throw new FormatException($"Unknown field: {field}");
        }
    }

    static CplClause WordClause(CplField f, string inner)
    {
        var words = WordRx.Matches(inner).Select(m => m.Value.ToLowerInvariant()).ToList();
        if (words.Count == 0) throw new FormatException($"No words in: ({inner})");
        return new CplClause { Field = f, Words = words };
    }

    /// <summary>Whole-word, case-insensitive occurrences of word in text.</summary>
    public static int CountWord(string text, string word) =>
        WordRx.Matches(text ?? "").Count(m => m.Value.Equals(word, StringComparison.OrdinalIgnoreCase));

    /// <summary>A court matches a phrase when, case and spacing aside, it is the phrase itself,
    /// or the phrase followed by "Court" or "High Court" ("Supreme" → Supreme Court, "Delhi" →
    /// Delhi High Court). "All Court(s)" matches every court.</summary>
    public static bool CourtMatches(string court, string phrase)
    {
        var c = Normalize(court);
        var p = Normalize(phrase);
        if (p.Length == 0) return false;
        return p is "all court" or "all courts" || c == p || c == p + " court" || c == p + " high court";
    }

    static string Normalize(string s) => string.Join(' ', (s ?? "").ToLowerInvariant()
        .Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
}

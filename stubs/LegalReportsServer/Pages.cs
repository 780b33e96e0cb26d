// Stands in for the legalreports server (www.legalreports.example): its HTML pages (judgment,
// content items, packages, payment) and the small PDF of a judgment.
using System.Net;
using System.Text;

namespace LegalReportsServer;

/// <summary>
/// Renders HTML pages for a judgment, a content item, the package list, a payment result and a
/// not-found message, each wrapped by Html with its text HTML-encoded, and builds a one-page PDF of
/// a judgment by hand. Pdf wraps text at 90 characters, writes five objects and records each
/// object's character offset for the xref table, which holds as byte offsets because PdfText turns
/// everything outside printable ASCII into '?'.
/// </summary>
internal static class Pages
{
    static string E(string s) => WebUtility.HtmlEncode(s ?? "");

    static string Html(string title, string body) =>
        $"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{E(title)}</title></head>\n<body>\n{body}\n</body></html>\n";

    public static string Judgment(LegalDocument d) => Html(d.Title,
        $"<h1>{E(d.Title)}</h1>\n<p><b>{E(d.Court)}</b> &middot; {E(d.Judge)} &middot; decided {d.Decided:dd-MM-yyyy}</p>\n" +
        $"<p>Citation: {E(d.Citation)} &middot; Reported in: {E(d.ReportedIn)} &middot; JalvaNo Doc Id # {d.Id}</p>\n" +
        $"<h2>Headnote</h2>\n<p>{E(d.Headnote)}</p>\n<h2>Judgment</h2>\n<p>{E(d.Text)}</p>");

    public static string NotFound(string what) => Html("Not found", $"<h1>Not found</h1>\n<p>{E(what)}</p>");

    public static string Content(string kind, ContentItem c) => Html(c.Title,
        $"<h1>{E(c.Title)}</h1>\n<p><i>{E(kind)} &middot; {c.Date:dd-MM-yyyy}</i></p>\n<p>{E(c.Body)}</p>");

    public static string Packages(IEnumerable<Package> packs) => Html("Packages",
        "<h1>JalvaNo Headlines packages</h1>\n<ul>\n" + string.Concat(packs.Select(p =>
            $"<li id=\"{p.Code}\">{E(p.Description)}</li>\n")) + "</ul>");

    public static string Payment(string user, Package pack, bool paid) => Html("Payment",
        $"<h1>Payment</h1>\n<p>Account: {E(user)}</p>\n<p>Package: {E(pack?.Name ?? "Unknown package")}" +
        (pack != null ? $", Rs. {pack.Price}" : "") + "</p>\n" +
        (paid ? "<p>Transaction Successful</p>" : "<p>Payment not received. Your account has not been charged.</p>"));

    /// <summary>A one-page PDF with the document's title, details, headnote and text.</summary>
    public static byte[] Pdf(LegalDocument d)
    {
        var lines = new List<string> { d.Title, $"{d.Court} - {d.Judge} - decided {d.Decided:dd-MM-yyyy}",
            $"{d.Citation} - JalvaNo Doc Id # {d.Id}", "" };
        lines.AddRange(Wrap(d.Headnote, 90));
        lines.Add("");
        lines.AddRange(Wrap(d.Text, 90));
        var stream = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL\n");
        foreach (var l in lines) stream.Append('(').Append(PdfText(l)).Append(") Tj T*\n");
        stream.Append("ET\n");
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            $"<< /Length {stream.Length} >>\nstream\n{stream}endstream",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    /// <summary>ASCII only (offsets count characters as bytes), with ( ) \ escaped.</summary>
    static string PdfText(string s) => new string((s ?? "").Select(c => c < 32 || c > 126 ? '?' : c).ToArray())
        .Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");

    static IEnumerable<string> Wrap(string text, int width)
    {
        var line = new StringBuilder();
        foreach (var w in (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            if (line.Length > 0 && line.Length + 1 + w.Length > width) { yield return line.ToString(); line.Clear(); }
            if (line.Length > 0) line.Append(' ');
            line.Append(w);
        }
        if (line.Length > 0) yield return line.ToString();
    }
}

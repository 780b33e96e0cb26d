// Stands in for the legalreports server (www.legalreports.example): the verb encoding both sides
// share. A verb is its fields joined by -END_FIELD-, UTF-8, Base64, then Uri.EscapeDataString.
using System.Text;

namespace LegalReportsServer;

public static class Verb
{
    public const string FieldSeparator = "-END_FIELD-";
    public const string RecordEnd = "-END_OF_RECORD-\r\n";

    /// <summary>Encodes fields as a verb, ready to append to an address after "?v=".</summary>
    public static string Encode(params string[] fields) =>
        Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(string.Join(FieldSeparator, fields))));

    /// <summary>Decodes a verb, escaped or not; throws FormatException when it is not Base64.</summary>
    public static string[] Decode(string verb)
    {
        var b64 = Uri.UnescapeDataString(verb ?? "").Trim().Replace(' ', '+');
        return Encoding.UTF8.GetString(Convert.FromBase64String(b64)).Split(FieldSeparator);
    }
}

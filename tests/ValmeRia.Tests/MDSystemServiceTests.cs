/*
 * Calls MDSystemService directly, without the app. Verbs are read back with the server's own
 * Verb.Decode, and a server-style token is built by hand and decoded. Query history and special
 * characters are converted, and calls against a closed port return the failure values. The class
 * sits in the VALMERIA_API_URL collection because its last test changes that process-wide variable
 * and then restores it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using LegalReportsServer;
using ValmeRia.Models;
using ValmeRia.Services;
using Xunit;

namespace ValmeRia.Tests
{
    /// <summary>
    /// The rules the pages rest on: verbs and tokens as the server reads them, query history
    /// text, special characters, and failure values passed through unchanged.
    /// </summary>
    [Collection("VALMERIA_API_URL")]
    public class MDSystemServiceTests
    {
        [Fact]
        public void SearchVerbCarriesItsElevenFieldsInOrder()
        {
            var service = new MDSystemService();
            string query = "(land):IMP AND (1950<=Year<=2026) ";
            // As SearchPage calls it, with names.
            string verb = service.MakeEncryptedVerb(query, LangID: 3, LfQueryType.Main, BgColor: 0, BgColor2: 0, LastDoc: "D", LastDocURL: "MEGADIG", FilDat: 0, LastAct: "F", LastPara: "FAPI", CPLMode: "V");

            // The eleven fields come back in call order, and LfQueryType.Main appears as "2".
            Assert.Equal(new[] { query, "3", "2", "0", "0", "D", "MEGADIG", "0", "F", "FAPI", "V" }, Verb.Decode(verb));
            // The verb holds no +, = or /, the characters that would need escaping in a URL.
            Assert.DoesNotContain("+", verb);
            Assert.DoesNotContain("=", verb);
            Assert.DoesNotContain("/", verb);
        }

        [Fact]
        public void PaymentVerbIsThePayCommand()
        {
            string verb = new MDSystemService().GetPaymentVerb("user@mail.example", "HEADLINESYEARLY");

            Assert.Equal(new[] { "PAY", "user@mail.example", "HEADLINESYEARLY" }, Verb.Decode(verb));
        }

        [Fact]
        public void TokenFieldsReadBackAsTheServerWroteThem()
        {
            // The server's token: email, full name, provider mobile, encoded as a verb.
            string token = Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(
                "asha@mail.example-END_FIELD-Asha Rao-END_FIELD-+919000000001")));

            // Built as the server builds it: fields joined by -END_FIELD-, encoded as UTF-8, then
            // Base64, then URL-escaped; DecodeVerb undoes each step.
            Assert.Equal(new[] { "asha@mail.example", "Asha Rao", "+919000000001" }, MDSystemService.DecodeVerb(token));
        }

        [Theory]
        [InlineData("")]
        [InlineData("FALSE")]
        [InlineData("not a token!")]
        public void NoTokenOrABrokenOneGivesNoName(string token)
        {
            string[] fields = MDSystemService.DecodeVerb(token);

            // Either result is accepted: no fields at all, or fields that are all empty.
            Assert.True(fields.Length == 0 || fields.All(f => f == ""));
        }

        [Fact]
        public void HistoryListBecomesTheSameText()
        {
            var service = new MDSystemService();
            string text = "bail#EOC#1/1/2025 8:00 AM#EOR#land lease#EOC#2/1/2025 9:30 AM#EOR#bail#EOC#3/1/2025 10:00 AM";

            var history = service.ConvertQueryHistoryTextToList(text);

            // A repeat further back is kept: only the page skips a repeat of the newest entry.
            Assert.Equal(3, history.Count);
            // Entries are split on #EOR#, and each entry into query and time on #EOC#; joining
            // them back gives the input text exactly.
            Assert.Equal(text, service.ConvertQueryHistoryListToString(history));
        }

        [Fact]
        public void SpecialCharactersBecomeLFCodes()
        {
            string converted = new MDSystemService().ConvertSpecialCharToLFCode("(owner's):IMP AND (\"A & B\"):IMP");

            // An apostrophe becomes $apos$, a double quote $quot$ and an ampersand $amp$; the rest
            // of the query is left as it is.
            Assert.Equal("(owner$apos$s):IMP AND ($quot$A $amp$ B$quot$):IMP", converted);
        }

        [Fact]
        public async Task ClosedServerGivesErrornetUnchanged()
        {
            // Binding port 0 picks a free port, and stopping the listener leaves it closed, so no
            // server answers the calls below.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            string saved = Environment.GetEnvironmentVariable("VALMERIA_API_URL");
            Environment.SetEnvironmentVariable("VALMERIA_API_URL", "http://127.0.0.1:" + port);
            try
            {
                var service = new MDSystemService();
                // Each text call returns the failure value ERRORNET unchanged; the token check
                // returns false instead.
                Assert.Equal("ERRORNET", await service.ApiGetAppVersion());
                Assert.Equal("ERRORNET", await service.ApiValidUser("a@mail.example"));
                Assert.Equal("ERRORNET", await service.ApiFetchHeadlinesPage(1, "MAINAPP"));
                Assert.Equal("ERRORNET", await service.ApiFetchHitlistPage("x"));
                Assert.False(await service.ApiVerifyToken("x"));
            }
            finally
            {
                // Restores the address so that later tests reach the shared server again.
                Environment.SetEnvironmentVariable("VALMERIA_API_URL", saved);
            }
        }
    }
}

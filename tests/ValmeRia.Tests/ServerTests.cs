// Tests of the legalreports server stand-in (stubs/LegalReportsServer): the rules the app rests on.
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using LegalReportsServer;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace ValmeRia.Tests
{
    /// <summary>
    /// An xUnit class fixture: it starts one server before the ServerTests run and shares it across
    /// all of them. Registrations, favourites and payment marks therefore persist between tests,
    /// which is why each test registers its own email.
    /// </summary>
    public sealed class StandInFixture : IAsyncLifetime
    {
        /// <summary>
        /// App and Base stay null until InitializeAsync has run.
        /// </summary>
        public WebApplication App;
        public HttpClient Http = new HttpClient();
        public string Base;

        public async Task InitializeAsync()
        {
            // Base is the server's root address, and every request path is appended to it.
            App = await StandInServer.StartAsync();
            Base = StandInServer.AddressOf(App);
        }

        public async Task DisposeAsync()
        {
            // The client is disposed before the server is stopped.
            Http.Dispose();
            await App.DisposeAsync();
        }

        /// <summary>
        /// Every call is a GET whose fields are packed into the single "v" parameter by
        /// Verb.Encode. Verb.Decode reverses this (see the token test).
        /// </summary>
        public Task<string> Get(string path, params string[] fields) =>
            Http.GetStringAsync(Base + path + "?v=" + Verb.Encode(fields));

        public Task<string> Security(params string[] fields) => Get("/API/securityHandler.aspx", fields);
        public Task<string> Headlines(params string[] fields) => Get("/API/headlinesHandler.aspx", fields);

        /// <summary>The verb SearchPage / HitlistVPage build: query, page, type, colours, sort, database, ...</summary>
        public static string[] Query(string cpl, int page = 1, string sort = "R") =>
            new[] { cpl, page.ToString(), "1", "0", "0", sort, "MEGADIG", "0", "F", "FAPI", "V" };

        /// <summary>
        /// The search handler replies with a bare number. A non-numeric reply makes int.Parse throw
        /// and fails the test. A malformed query replies "0".
        /// </summary>
        public async Task<int> Count(string cpl) => int.Parse(await Get("/API/searchHandler.aspx", Query(cpl)));

        /// <summary>Splits a list reply the way the app's pages do.</summary>
        public static string[][] Rows(string reply) => reply
            .Split(new[] { "-END_OF_RECORD-\r\n" }, StringSplitOptions.RemoveEmptyEntries)
            .Select(r => r.Split(new[] { "-END_FIELD-" }, StringSplitOptions.RemoveEmptyEntries)).ToArray();

        /// <summary>
        /// CREATETOKEN replies "FALSE" for an unknown account rather than failing.
        /// </summary>
        public async Task<string> Token(string email) => await Security("CREATETOKEN", email);
    }

    public class ServerTests : IClassFixture<StandInFixture>
    {
        /// <summary>
        /// Exists without registration: the login test signs in with it directly.
        /// </summary>
        const string Sample = "sample@legalreports.example";
        readonly StandInFixture s;
        public ServerTests(StandInFixture fixture) => s = fixture;

        /// <summary>
        /// Builds an in-memory document for Cpl checks without the server. The default judge "A.
        /// Judge" is why "(judge):Judge" matches.
        /// </summary>
        static LegalDocument Doc(long id, string headnote, string text = "", string court = "Supreme Court", int year = 2020) =>
            new LegalDocument { Id = id, Headnote = headnote, Text = text, Court = court, Decided = new DateTime(year, 5, 1), Judge = "A. Judge" };

        /// <summary>
        /// Parses and matches in one step. Cpl.Parse throws FormatException on a malformed query.
        /// </summary>
        static bool M(string cpl, LegalDocument d) => Cpl.Parse(cpl).Matches(d);

        [Fact]
        public void Words_match_whole_words_case_insensitively_and_all_words_of_a_clause()
        {
            var d = Doc(1, "Bail - Undertrial custody of the accused", "The appeal is allowed.");
            // IMP searches the headnote, Order the text, and Judge the judge. Case is ignored.
            Assert.True(M("(bail):IMP", d));
            Assert.True(M("(BAIL custody):IMP", d));
            // Matching is by whole word, so the prefix "bai" fails.
            Assert.False(M("(bai):IMP", d));
            // Every word of a clause must occur in that clause's field. "appeal" is only in the
            // text, so the IMP clause fails.
            Assert.False(M("(bail appeal):IMP", d));
            Assert.True(M("(appeal):Order", d));
            Assert.False(M("(custody):Order", d));
            Assert.True(M("(judge):Judge", d));
        }

        [Fact]
        public void Court_phrase_is_unescaped_and_matches_the_court_or_its_short_name()
        {
            var sc = Doc(1, "x");
            var ph = Doc(2, "x", court: "Punjab and Haryana High Court");
            // $apos$ quotes the phrase. "Supreme" matches "Supreme Court", and "Punjab and
            // Haryana" matches its High Court, but "Punjab" alone does not. "All Court" matches
            // any court.
            Assert.True(M("($apos$Supreme$apos$):Court", sc));
            Assert.True(M("($apos$Supreme Court$apos$):Court", sc));
            Assert.False(M("($apos$Supreme$apos$):Court", ph));
            Assert.True(M("($apos$Punjab and Haryana$apos$):Court", ph));
            Assert.False(M("($apos$Punjab$apos$):Court", ph));
            Assert.True(M("($apos$All Court$apos$):Court", ph));
        }

        [Fact]
        public void Year_range_record_id_and_AND_combine_as_SearchPage_writes_them()
        {
            var d = Doc(1005, "Arbitration - Separability of the clause", year: 2015);
            // AND is accepted in any case, with extra or trailing spaces.
            Assert.True(M("(arbitration):IMP AND (clause):IMP  And (1950<=Year<=2026) ", d));
            Assert.False(M("(arbitration):IMP AND (1990<=Year<=2010) ", d));
            // Year bounds are inclusive: 2015<=Year<=2015 still matches a 2015 decision.
            Assert.True(M("(2015<=Year<=2015)", d));
            // A Record clause is "BS" followed by the document id.
            Assert.True(M("(BS1005):Record", d));
            Assert.False(M("(BS1006):Record", d));
            Assert.True(M("(arbitration):IMP AND ", d));               // Tokenize's dangling AND
            // Lower-case "and" also splits clauses, giving two.
            Assert.Equal(2, Cpl.Parse("(a):IMP and (1950<=Year<=2026)").Clauses.Count);
        }

        [Fact]
        public void Malformed_queries_are_refused_and_count_zero()
        {
            // Refused: an empty query, a bare word, an unknown field, OR, an unclosed parenthesis,
            // and a one-sided year bound.
            foreach (var q in new[] { "", "bail", "(bail):Foo", "(bail):IMP OR (x):IMP", "(bail:IMP", "(1950<=Year)" })
                Assert.Throws<FormatException>(() => Cpl.Parse(q));
        }

        [Fact]
        public async Task Search_counts_matching_documents_of_the_data_file()
        {
            // These counts come from the server's data file and change if that file changes.
            Assert.Equal(3, await s.Count("(bail):IMP  And (1950<=Year<=2026) "));
            Assert.Equal(3, await s.Count("(tenancy):IMP "));
            Assert.Equal(2, await s.Count("($apos$Supreme$apos$):Court And (2000<=Year<=2010) "));
            Assert.Equal(11, await s.Count("(2020<=Year<=2025)"));
            Assert.Equal(1, await s.Count("(BS1005):Record"));
            Assert.Equal(0, await s.Count("not a query"));
        }

        [Fact]
        public async Task Hitlist_pages_by_ten_sorted_by_date_or_relevance()
        {
            const string all = "(1950<=Year<=2026) ";
            var byDate = new System.Collections.Generic.List<string[]>();
            for (int p = 1; p <= 3; p++)
                byDate.AddRange(StandInFixture.Rows(await s.Get("/API/resultsHandler.aspx", StandInFixture.Query(all, p, "D"))));
            // 25 documents in range, at 10 per page, gives pages of 10, 10 and 5. Each row has 7
            // fields, with the date in field 3.
            Assert.Equal(25, byDate.Count);
            Assert.All(byDate, r => Assert.Equal(7, r.Length));
            var dates = byDate.Select(r => DateTime.ParseExact(r[3], "dd-MM-yyyy", null)).ToList();
            Assert.Equal(dates.OrderByDescending(x => x), dates);
            Assert.Equal(25, byDate.Select(r => r[0]).Distinct().Count());

            var beyond = StandInFixture.Rows(await s.Get("/API/resultsHandler.aspx", StandInFixture.Query(all, 4, "D")));
            // Past the last page the reply is one record of one field, a message instead of rows.
            Assert.Single(Assert.Single(beyond));                        // a one-field message

            // Relevance: more occurrences of the words first; with no words, higher rating first.
            var ratings = StandInFixture.Rows(await s.Get("/API/resultsHandler.aspx", StandInFixture.Query(all)))
                .Select(r => int.Parse(r[0].Split(':')[1])).ToList();
            Assert.Equal(10, ratings.Count);
            // Field 0 is read as "something:rating". With no words in the query, relevance order
            // falls back to rating, highest first.
            Assert.Equal(ratings.OrderByDescending(x => x), ratings);
            var q = Cpl.Parse("(arbitration):IMP");
            var docs = new[] { Doc(1, "Arbitration"), Doc(2, "Arbitration - arbitration award arbitration") };
            // With "R", document 2 (three occurrences) outranks document 1 (one).
            Assert.Equal(new long[] { 2, 1 }, q.Run(docs, "R").Select(d => d.Id));
        }

        [Fact]
        public async Task Headlines_feed_pages_by_twenty_newest_first()
        {
            var pages = new System.Collections.Generic.List<string[][]>();
            for (int p = 1; p <= 3; p++)
                pages.Add(StandInFixture.Rows(await s.Headlines("HEADLINES", p.ToString(), "MAINAPP")));
            // 45 headlines at 20 per page gives 20, 20 and 5. Rows have 10 fields: field 8 is the
            // date and field 9 a link.
            Assert.Equal(new[] { 20, 20, 5 }, pages.Select(p => p.Length));
            var rows = pages.SelectMany(p => p).ToList();
            Assert.All(rows, r => Assert.Equal(10, r.Length));
            var dates = rows.Select(r => DateTime.ParseExact(r[8], "dd-MM-yyyy", null)).ToList();
            Assert.Equal(dates.OrderByDescending(x => x), dates);
            // Content items point at pages on this server itself.
            var bareAct = rows.First(r => r[0].EndsWith(":-501"));
            Assert.StartsWith(s.Base + "/content/", bareAct[9]);
            Assert.Contains("<h1>", await s.Http.GetStringAsync(bareAct[9]));
        }

        [Fact]
        public async Task Court_filter_keeps_the_chosen_court_the_Supreme_Court_or_both()
        {
            // Rows with more than two fields give their court from field 2. A short row is a
            // message, so its field 0 is returned. "NA" leaves that slot unfiltered.
            async Task<string[]> Courts(string court, string sc, int page = 1) => StandInFixture
                .Rows(await s.Headlines("HEADLINESFILTERED", page.ToString(), "MAINAPP", court, sc)).Select(r => r.Length > 2 ? r[2] : r[0]).ToArray();

            var delhi = await Courts("Delhi", "NA");
            Assert.Equal(8, delhi.Length);
            Assert.All(delhi, c => Assert.Equal("Delhi High Court", c));
            var supreme = await Courts("NA", "Supreme");
            Assert.Equal(13, supreme.Length);
            Assert.All(supreme, c => Assert.Equal("Supreme Court", c));
            // Delhi (8) plus Supreme Court (13) is 21, so page 1 holds 20 and page 2 the one left.
            Assert.Equal(20, (await Courts("Delhi", "Supreme")).Length);        // 21: a page of 20, then 1
            Assert.Equal("Supreme Court", Assert.Single(await Courts("Delhi", "Supreme", 2)));
            Assert.Equal("No more headlines.", Assert.Single(await Courts("Consumer ", "NA")));
        }

        [Fact]
        public async Task Favorites_belong_to_the_account_whose_token_saved_them()
        {
            Assert.Equal("TRUE", await s.Security("REGISTER", "Fav Tester", "fav@test.example", "9000000009", "pw"));
            string mine = await s.Token("fav@test.example"), sample = await s.Token(Sample);

            // Saving returns the favourite's id. Saving the same document again returns the same
            // id, not a second entry.
            var id = await s.Headlines("SAVEFAVORITE", "5001", mine, "MAINAPP");
            Assert.NotEqual("0", id);
            Assert.Equal(id, await s.Headlines("SAVEFAVORITE", "5001", mine, "MAINAPP"));   // saved once
            var rows = StandInFixture.Rows(await s.Headlines("FAVORITES", "1", mine, "MAINAPP"));
            // A FAVORITES row carries the document id in field 0 and the favourite id in field 4.
            Assert.Equal(new[] { "5001", id }, new[] { Assert.Single(rows)[0], rows[0][4] });
            Assert.DoesNotContain(StandInFixture.Rows(await s.Headlines("FAVORITES", "1", sample, "MAINAPP")), r => r[0] == "5001");

            // Deleting with another account's token, or saving with an unknown token, replies "0"
            // and changes nothing.
            Assert.Equal("0", await s.Headlines("DELETEFAVORITE", id, sample, "MAINAPP"));  // not sample's
            Assert.Equal("0", await s.Headlines("SAVEFAVORITE", "5001", "forged", "MAINAPP"));
            Assert.Equal(id, await s.Headlines("DELETEFAVORITE", id, mine, "MAINAPP"));
            // After the delete, the list reply is a single one-field record.
            Assert.Single(Assert.Single(StandInFixture.Rows(await s.Headlines("FAVORITES", "1", mine, "MAINAPP"))));
        }

        [Fact]
        public async Task Licence_always_refuses_and_payment_is_unpaid_unless_a_test_marks_it()
        {
            Assert.Equal("PAID", await s.Security("APPMODE"));
            Assert.Equal("FALSE", await s.Security("VERIFYLICENSE", await s.Token(Sample)));
            Assert.Equal("0", await s.Security("PACKVALIDITY", await s.Token(Sample)));

            Assert.Equal("TRUE", await s.Security("REGISTER", "Payer", "payer@test.example", "9000000008", "pw"));
            // PAY reports the payment as not received until MarkPaid is called. MarkPaid is
            // static, so it affects the shared server.
            Assert.Contains("not received", await s.Get("/API/transactionHandler.aspx", "PAY", "payer@test.example", "HEADLINESYEARLY"));
            StandInServer.MarkPaid("payer@test.example");
            Assert.Contains("Transaction Successful", await s.Get("/API/transactionHandler.aspx", "PAY", "payer@test.example", "HEADLINESYEARLY"));
            // Even a marked payment leaves VERIFYLICENSE at "FALSE".
            Assert.Equal("FALSE", await s.Security("VERIFYLICENSE", await s.Token("payer@test.example")));
        }

        [Fact]
        public async Task Sign_in_checks_passwords_and_tokens_round_trip()
        {
            Assert.Equal("TRUE", await s.Security("LOGIN", Sample, "sample123", "Phone"));
            Assert.Equal("FALSE", await s.Security("LOGIN", Sample, "wrong", "Phone"));
            Assert.Equal("FALSE", await s.Security("VALIDUSER", "nobody@test.example"));
            Assert.Equal("FALSE", await s.Security("CREATETOKEN", "nobody@test.example"));

            Assert.Equal("TRUE", await s.Security("REGISTER", "Round Trip", "trip@test.example", "9000000007", "pw"));
            // An encoding of the same three fields (email, name, empty phone) is refused while no
            // token has been issued, so verification depends on issuance.
            var notIssued = Verb.Encode("trip@test.example", "Round Trip", "");
            Assert.Equal("FALSE", await s.Security("VERIFYTOKEN", notIssued));
            var token = await s.Token("trip@test.example");
            Assert.Equal(new[] { "trip@test.example", "Round Trip", "" }, Verb.Decode(token));
            Assert.Equal("TRUE", await s.Security("VERIFYTOKEN", token));

            // The provider number is saved without its "+91" prefix ("+919876500001" becomes
            // "9876500001"). It then appears as the token's third field and looks up the
            // provider's name.
            Assert.Equal("TRUE", await s.Security("SAVEPROVIDER", "+919876500001", "trip@test.example"));
            Assert.Equal("9876500001", Verb.Decode(await s.Token("trip@test.example"))[2]);
            Assert.Equal("Sharma Law Books, Delhi", await s.Security("PROVIDERNAME", "9876500001"));
        }
    }
}

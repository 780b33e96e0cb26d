// Stands in for the legalreports server (www.legalreports.example): the eight addresses the app's
// JalvaNoService builds, plus the content pages its headlines point to, on a loopback address.
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace LegalReportsServer;

public static class StandInServer
{
    public const string DefaultUrl = "http://127.0.0.1:5080";
    static readonly ConcurrentDictionary<string, bool> paid = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Starts a server with fresh state from data.json on a free loopback port and
    /// returns it started; read its address with AddressOf. Stop it with StopAsync/DisposeAsync.</summary>
    public static async Task<WebApplication> StartAsync()
    {
        var app = Build(new[] { "--urls", "http://127.0.0.1:0" }, quiet: true);
        await app.StartAsync();
        return app;
    }

    /// <summary>The address a started server listens on, e.g. "http://127.0.0.1:41234".</summary>
    public static string AddressOf(WebApplication app) => app.Urls.First().TrimEnd('/');

    /// <summary>From now on, the payment page of this account (in every server of this process)
    /// says "Transaction Successful". Only tests call it; nothing over HTTP can.</summary>
    public static void MarkPaid(string email) => paid[(email ?? "").Trim()] = true;

    internal static WebApplication Build(string[] args, bool quiet)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls(DefaultUrl);
        if (quiet) builder.Logging.ClearProviders();
        else builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var store = new Store(DataFile.Load());
        var commands = new Commands(store);
        var app = builder.Build();

        app.MapGet("/API/searchHandler.aspx", (HttpContext c) => WithVerb(c, v => Text(commands.Run(v).Count.ToString())));
        app.MapGet("/API/resultsHandler.aspx", (HttpContext c) => WithVerb(c, v => Text(commands.Hitlist(v))));
        app.MapGet("/API/securityHandler.aspx", (HttpContext c) => WithVerb(c, v => Command(v, commands.Security(v), "securityHandler")));
        app.MapGet("/API/headlinesHandler.aspx", (HttpContext c) => WithVerb(c, v => Command(v, commands.Headlines(v, BaseUrl(c)), "headlinesHandler")));
        app.MapGet("/JudgementMD.aspx", (HttpContext c) => WithVerb(c, v => commands.Run(v).FirstOrDefault() is { } d
            ? Results.Content(Pages.Judgment(d), "text/html; charset=utf-8")
            : Results.Content(Pages.NotFound("No document matches " + v[0]), "text/html; charset=utf-8", null, 404)));
        app.MapGet("/ViewdocMD.aspx", (HttpContext c) => WithVerb(c, v => commands.Run(v).FirstOrDefault() is { } d
            ? Results.Bytes(Pages.Pdf(d), "application/pdf", $"JalvaNo-{d.Id}.pdf")
            : Results.Text("No document matches " + v[0], "text/plain", null, 404)));
        app.MapGet("/API/transactionHandler.aspx", (HttpContext c) => WithVerb(c, v =>
        {
            if (!v[0].Equals("PAY", StringComparison.OrdinalIgnoreCase)) return Results.Text("Unknown command " + v[0], "text/plain", null, 400);
            var user = v.Length > 1 ? v[1].Trim() : "";
            var pack = store.Data.Packages.FirstOrDefault(p => v.Length > 2 && p.Code.Equals(v[2].Trim(), StringComparison.OrdinalIgnoreCase));
            bool ok = store.FindAccount(user) != null && paid.ContainsKey(user);
            return Results.Content(Pages.Payment(user, pack, ok), "text/html; charset=utf-8");
        }));
        app.MapGet("/megadigest/packheadlines.aspx", () => Results.Content(Pages.Packages(store.Data.Packages), "text/html; charset=utf-8"));
        app.MapGet("/content/{kind}/{id:long}", (string kind, long id) =>
        {
            var list = kind.ToLowerInvariant() switch
            {
                "articles" => store.Data.Articles, "bareacts" => store.Data.BareActs,
                "bts" => store.Data.Bts, "adverts" => store.Data.Adverts, _ => null,
            };
            return list?.FirstOrDefault(x => x.Id == id) is { } item
                ? Results.Content(Pages.Content(kind, item), "text/html; charset=utf-8")
                : Results.Content(Pages.NotFound($"No {kind} item {id}"), "text/html; charset=utf-8", null, 404);
        });
        return app;
    }

    static IResult Text(string s) => Results.Text(s, "text/plain; charset=utf-8");

    static IResult Command(string[] v, string reply, string handler) => reply != null ? Text(reply)
        : Results.Text($"Unknown command {v[0]} on {handler}", "text/plain; charset=utf-8", null, 400);

    static IResult WithVerb(HttpContext c, Func<string[], IResult> handle)
    {
        string[] verb;
        try { verb = Verb.Decode(c.Request.Query["v"].FirstOrDefault() ?? throw new FormatException()); }
        catch (FormatException) { return Results.Text("Bad or missing verb v", "text/plain", null, 400); }
        return handle(verb);
    }

    /// <summary>The address the request reached, so content URLs point back to this server.</summary>
    static string BaseUrl(HttpContext c) => $"{c.Request.Scheme}://{c.Request.Host}{c.Request.PathBase}";
}

// Stand-in for the Skybriefing web site as SkybriefingClient drives it through Chromium: the Liferay sign-in form
// (/signinnativ, the two LoginPortlet field ids; a right password sets the session cookie and redirects to a page
// without the form, a wrong one shows the form again under an .alert-danger "Authentication failed"), the eVFR manual
// (/evfr-manual, signed in only: a .v-app with .v-tabsheet-tabitem tabs linking the current and the previous AIRAC
// edition package /o/eAIP/eVFRM/{yyMMdd}/index-3.html), and each package: a page whose trees[0] menu has an AERODROMES
// section, one node per aerodrome, leaves linking LS_ADINFO_{ICAO}.pdf and {ICAO}_VAC.pdf, PDFs written here.
// Start: dotnet run --project stubs -- skybriefing [--port 8706] [--user pilot] [--password secret]
//        [--aerodromes LSZG:GRENCHEN,LSZB:BERN-BELP]
// DORMETOR: SkybriefingClient(loginUrl: http://127.0.0.1:8706/signinnativ, listingUrl: http://127.0.0.1:8706/evfr-manual)
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DORMETOR.Stubs;

public static class SkybriefingStub
{
    public const int DefaultPort = 8706;
    const string User = "_com_liferay_login_web_portlet_LoginPortlet_login";
    const string Password = "_com_liferay_login_web_portlet_LoginPortlet_password";

    public static async Task RunAsync(string[] args, CancellationToken ct)
    {
        string? Opt(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        var app = await StartAsync(int.Parse(Opt("--port") ?? DefaultPort.ToString()), Opt("--user") ?? "pilot", Opt("--password") ?? "secret",
            (Opt("--aerodromes") ?? "LSZG:GRENCHEN,LSZB:BERN-BELP").Split(','));
        Console.WriteLine($"skybriefing stand-in: {app.Urls.First()}/signinnativ and /evfr-manual");
        await app.WaitForShutdownAsync(ct);
    }

    /// <summary>The AIRAC edition in force on <paramref name="day"/> (28-day cycles from 25 Jan 2024).</summary>
    public static DateOnly Edition(DateOnly day) => new DateOnly(2024, 1, 25).AddDays((day.DayNumber - new DateOnly(2024, 1, 25).DayNumber) / 28 * 28);

    public static async Task<WebApplication> StartAsync(int port, string user = "pilot", string password = "secret", string[]? aerodromes = null)
    {
        var fields = (aerodromes ?? ["LSZG:GRENCHEN"]).Select(a => a.Split(':', 2)).Select(a => (Icao: a[0].ToUpperInvariant(), Name: a.Length > 1 ? a[1] : a[0])).ToList();
        var sessions = new ConcurrentDictionary<string, string>();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
        var app = builder.Build();
        static IResult Page(string title, string body) => Results.Content(
            $"<!doctype html><html><head><meta charset=utf-8><title>{title} - skybriefing (stand-in)</title></head><body>{body}</body></html>", "text/html; charset=utf-8");
        static string Form(string alert) => alert
            + $"<form id=_com_liferay_login_web_portlet_LoginPortlet_fm method=post action=/signinnativ><div class=form-group><label for={User}>Email Address</label>"
            + $"<input id={User} name={User} type=text></div><div class=form-group><label for={Password}>Password</label>"
            + $"<input id={Password} name={Password} type=password></div><button type=submit class='btn btn-primary'>Sign In</button></form>";
        bool SignedIn(HttpRequest r) => r.Cookies["JSESSIONID"] is { } id && sessions.ContainsKey(id);

        app.MapGet("/signinnativ", () => Page("Sign In", Form("")));
        app.MapPost("/signinnativ", async (HttpContext ctx) =>
        {
            var form = await ctx.Request.ReadFormAsync();
            // Only the single user and password given at start can sign in here, unlike
            // skybriefing, which checks its own registered accounts.
            if (form[User] != user || form[Password] != password)
                return Page("Sign In", Form("<div class='alert alert-danger' role=alert>Authentication failed. Please try again.</div>"));
            var id = Guid.NewGuid().ToString("N");
            sessions[id] = user;
            ctx.Response.Cookies.Append("JSESSIONID", id, new CookieOptions { Path = "/", HttpOnly = true });
            return Results.Redirect("/home");
        });
        app.MapGet("/home", (HttpRequest r) => SignedIn(r)
            ? Page("Home", $"<h1>Welcome, {WebUtility.HtmlEncode(sessions[r.Cookies["JSESSIONID"]!])}</h1><a href=/evfr-manual>eVFR Manual</a>")
            : Results.Redirect("/signinnativ"));
        app.MapGet("/evfr-manual", (HttpRequest r) =>
        {
            if (!SignedIn(r)) return Page("Sign In", Form(""));
            var current = Edition(DateOnly.FromDateTime(DateTime.UtcNow));
            var editions = new[] { (current, "current edition"), (current.AddDays(-28), "previous edition") };
            var tabs = string.Concat(editions.Select((e, i) => $"<div class=v-tabsheet-tabitem onclick='show({i})'><div class=v-caption>{(i == 0 ? "eVFR Manual" : "Archive")}</div></div>"));
            var panels = string.Concat(editions.Select((e, i) => $"<div class=v-panel id=tab{i} style='display:{(i == 0 ? "block" : "none")}'>"
                + $"<a class=v-link href='/o/eAIP/eVFRM/{e.Item1:yyMMdd}/index-3.html'>eVFR Manual Switzerland {e.Item1:dd MMM yyyy} ({e.Item2})</a></div>"));
            return Page("eVFR Manual", $"<div class=v-app><div class=v-tabsheet>{tabs}</div>{panels}</div>"
                + "<script>function show(n){document.querySelectorAll('.v-panel').forEach(function(p,i){p.style.display=i===n?'block':'none';});}</script>");
        });
        app.MapGet("/o/eAIP/eVFRM/{edition:int:length(6)}/index-3.html", (string edition) =>
        {
            var nodes = fields.Select(a => new { text = $"{a.Icao} {a.Name}", children = new[] { $"LS_ADINFO_{a.Icao}", $"{a.Icao}_VAC" }.Select(f => new { text = f, href = $"pdf/{f}.pdf" }) });
            var trees = JsonSerializer.Serialize(new object[] { new object[] { new { text = "GEN", children = Array.Empty<object>() }, new { text = "ENR", children = Array.Empty<object>() }, new { text = "AERODROMES", children = nodes } } });
            var links = string.Concat(fields.SelectMany(a => new[] { $"LS_ADINFO_{a.Icao}", $"{a.Icao}_VAC" }).Select(f => $"<li><a href='pdf/{f}.pdf'>{f}</a></li>"));
            return Page($"eVFR Manual {edition}", $"<script>var trees={trees};</script><h1>eVFR Manual, edition {edition}</h1><h2>AERODROMES</h2><ul>{links}</ul>");
        });
        app.MapMethods("/o/eAIP/eVFRM/{edition:int:length(6)}/pdf/{file}", ["GET", "HEAD"], (string edition, string file) =>
        {
            var a = fields.FirstOrDefault(a => file == $"LS_ADINFO_{a.Icao}.pdf" || file == $"{a.Icao}_VAC.pdf");
            if (a.Icao is null) return Results.NotFound();
            // For a listed aerodrome, any six-digit edition in the path gets a one-page PDF made
            // here, showing only the aerodrome and the kind of document. Skybriefing instead
            // serves the published AD INFO and VAC documents.
            return Results.File(Pdf($"{a.Icao} {a.Name}", $"{(file.StartsWith("LS_ADINFO") ? "AD INFO" : "VISUAL APPROACH CHART")}, eVFR edition {edition}"), "application/pdf", file);
        });
        await app.StartAsync();
        return app;
    }

    /// <summary>A one-page PDF with two lines of text and a frame, its cross-reference table counted here.</summary>
    public static byte[] Pdf(string title, string line)
    {
        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        var content = $"BT /F1 22 Tf 60 770 Td ({Esc(title)}) Tj 0 -30 Td /F1 12 Tf ({Esc(line)}) Tj ET 50 50 495 680 re S";
        var objects = new[]
        {
            "<</Type/Catalog/Pages 2 0 R>>",
            "<</Type/Pages/Kids[3 0 R]/Count 1>>",
            "<</Type/Page/Parent 2 0 R/MediaBox[0 0 595 842]/Resources<</Font<</F1 4 0 R>>>>/Contents 5 0 R>>",
            "<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>",
            $"<</Length {content.Length}>>\nstream\n{content}\nendstream",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<</Size {objects.Length + 1}/Root 1 0 R>>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}

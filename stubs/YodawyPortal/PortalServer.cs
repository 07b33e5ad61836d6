// Stand-in for the Yodawy provider portal (a Laravel Nova site on the internet, out of reach here). It answers
// the calls the Yodawy connector makes, computed from each request and from the accounts and prescriptions in
// portal-data.json beside it: a login form with a CSRF token per session, login by form post with redirects,
// the branch page, the filtered and ordered prescription list, lab details, and 401 for a session it does not
// know. POST /stub/end-sessions ends every session, as the real portal does when it logs its users out.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace YodawyPortal;

public static class PortalServer
{
    private const string SessionCookie = "yodawy_session";

    /// <summary>Property names as written, as the portal's PHP answers them.</summary>
    private static readonly JsonSerializerOptions AsWritten = new();

    private sealed class Session
    {
        public string Token { get; } = Guid.NewGuid().ToString("N");
        public JsonNode? Account { get; set; }
    }

    public static WebApplication Build(string[] args, string? dataFile = null)
    {
        var app = WebApplication.CreateSlimBuilder(args).Build();
        var data = JsonNode.Parse(File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "portal-data.json")))!;
        var accounts = data["accounts"]!.AsArray();
        var prescriptions = data["prescriptions"]!.AsArray();
        var sessions = new ConcurrentDictionary<string, Session>();

        Session? FindSession(HttpContext http) =>
            http.Request.Cookies.TryGetValue(SessionCookie, out var id) && sessions.TryGetValue(id, out var session) ? session : null;

        JsonNode? Account(HttpContext http) => FindSession(http)?.Account;

        app.MapGet("/nova/login", (HttpContext http) =>
        {
            var session = FindSession(http);
            if (session is null)
            {
                var id = Guid.NewGuid().ToString("N");
                session = sessions[id] = new Session();
                http.Response.Cookies.Append(SessionCookie, id, new CookieOptions { HttpOnly = true });
            }

            return Results.Content(
                "<html><body><form method=\"POST\" action=\"/nova/login\">" +
                $"<input type=\"hidden\" name=\"_token\" value=\"{session.Token}\">" +
                "<input name=\"email\"><input name=\"password\" type=\"password\"></form></body></html>", "text/html");
        });

        app.MapPost("/nova/login", async (HttpContext http) =>
        {
            var form = await http.Request.ReadFormAsync();
            var session = FindSession(http);
            var account = accounts.FirstOrDefault(a =>
                (string?)a!["email"] == form["email"] && (string?)a["password"] == form["password"]);
            if (session is null || session.Token != form["_token"] || account is null)
            {
                return Results.Redirect("/nova/login");
            }

            session.Account = account;
            return Results.Redirect("/nova");
        });

        app.MapGet("/nova/add-labs", (HttpContext http) => Account(http) is { } account
            ? Results.Content($"<script>window.config = {{\"user\":{{\"branch_mongo_reference\":\"{account["branch"]}\"}}}};</script>", "text/html")
            : Results.Redirect("/nova/login"));

        app.MapGet("/nova-api/prescriptions", (HttpContext http) =>
        {
            if (Account(http) is null) return Results.Unauthorized();

            var query = http.Request.Query;
            var filters = JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(query["filters"].ToString())))!.AsArray();
            string? Filter(string name) =>
                filters.FirstOrDefault(f => f!["class"]!.ToString().EndsWith("\\" + name))?["value"]?.ToString();

            var perPage = int.Parse(query["perPage"].ToString());
            var page = int.Parse(query["page"].ToString());
            var searchBy = query["search_by"].ToString();
            var orderBy = query["orderBy"].ToString();
            var rows = prescriptions
                .Where(p => (string?)p!["branch"] == Filter("PrescriptionBranch")
                            && (string?)p["source"] == Filter("PrescriptionSource")
                            && (string?)p[searchBy] == query["search"])
                .OrderBy(p => (string?)p![orderBy], StringComparer.Ordinal)
                .ToList();
            if (query["orderByDirection"] == "desc") rows.Reverse();

            return Results.Json(new
            {
                resources = rows.Skip((page - 1) * perPage).Take(perPage).Select(p => new
                {
                    fields = p!.AsObject()
                        .Where(field => field.Key is not ("labs" or "diagnoses"))
                        .Select(field => new { attribute = field.Key, value = field.Value?.DeepClone() })
                })
            }, AsWritten);
        });

        app.MapGet("/api/getLabDetails", (HttpContext http) =>
        {
            if (Account(http) is null) return Results.Unauthorized();

            var fhir = http.Request.Query["fhir_reference"].ToString();
            var row = prescriptions.FirstOrDefault(p => (string?)p!["fhir_reference"] == fhir);
            if (row is null) return Results.NotFound();

            return Results.Json(new
            {
                data = new
                {
                    LabRequests = new Dictionary<string, object> { [fhir] = new[] { new { labs = row["labs"]?.DeepClone() } } },
                    Diagnosis = row["diagnoses"]?.AsArray().Select(code => new { code = code?.ToString() })
                }
            }, AsWritten);
        });

        app.MapPost("/stub/end-sessions", () =>
        {
            sessions.Clear();
            return Results.NoContent();
        });

        return app;
    }
}

/*
 * Runs the Yodawy approval connector and the approval poll service against a portal server started
 * in-process by YodawyPortalFixture. Both fixtures are shared by every test in YodawyTests.
 * Sessions kept by the shared IYodawySessionStore therefore carry over from one test to the next.
 * Each lookup resolves a connector from the portal URL, then queries it. The poll tests fill the
 * shared TestPollHost with work and read back the decisions and pending results it collected.
 */
using System.Net;
using System.Net.Sockets;
using Melteria.RequestsPortal.Enums;
using Melteria.RequestsPortal.ProviderConnectors;
using Melteria.RequestsPortal.ProviderConnectors.Polling;
using Melteria.RequestsPortal.ProviderConnectors.Yodawy;
using Microsoft.AspNetCore.Builder;
using Xunit;
using YodawyPortal;

namespace Melteria.RequestsPortal.Domain.Tests;

/// <summary>The portal stand-in, on a free loopback port, reached as yodawy.localhost.</summary>
public sealed class YodawyPortalFixture : IAsyncLifetime
{
    private WebApplication _portal = null!;

    public string Origin { get; private set; } = "";
    public string Url => Origin + "/nova";

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port. The real port is only known after
        // StartAsync, so Origin is built afterwards from the single bound URL.
        _portal = PortalServer.Build(["--urls", "http://127.0.0.1:0"]);
        await _portal.StartAsync();
        Origin = $"http://yodawy.localhost:{new Uri(_portal.Urls.Single()).Port}";
    }

    /// <summary>
    /// Asks the server to end its sessions on its side, so the next lookup finds its stored session
    /// rejected.
    /// </summary>
    public async Task EndSessionsAsync()
    {
        using var http = new HttpClient();
        (await http.PostAsync(Origin + "/stub/end-sessions", null)).EnsureSuccessStatusCode();
    }

    public async Task DisposeAsync() => await _portal.DisposeAsync();
}

public class YodawyTests : IClassFixture<PortalApplication>, IClassFixture<YodawyPortalFixture>
{
    private static readonly ProviderBranchAccount Cairo = new() { UserName = "cairo@clinic.test", Password = "cairo-pass" };
    private static readonly ProviderBranchAccount Giza = new() { UserName = "giza@clinic.test", Password = "giza-pass" };
    private static readonly ProviderBranchAccount Nobody = new() { UserName = "nobody@clinic.test", Password = "guess" };

    private readonly PortalApplication _app;
    private readonly YodawyPortalFixture _portal;

    public YodawyTests(PortalApplication app, YodawyPortalFixture portal)
    {
        _app = app;
        _portal = portal;
    }

    /// <summary>
    /// Defaults to the Cairo account, whose branch the connector discovers as 1001.
    /// </summary>
    private ProviderApprovalLookupRequest Lookup(string card, ProviderBranchAccount? account = null) => new()
    {
        PortalUrl = _portal.Url,
        UserName = (account ?? Cairo).UserName,
        Password = (account ?? Cairo).Password,
        CardNumber = card
    };

    private Task<ProviderApprovalLookupResult> GetAsync(ProviderApprovalLookupRequest lookup) =>
        _app.Get<IProviderApprovalConnectorResolver>().Resolve(lookup).GetApprovalStatusAsync(lookup);

    [Fact]
    public void Connectors_are_resolved_by_the_portal_host()
    {
        var resolver = _app.Get<IProviderApprovalConnectorResolver>();
        // Resolution depends on the URL host: another host, even with a yodawy path, gives null,
        // and so does a blank URL.
        Assert.Equal("Yodawy", resolver.Resolve(Lookup("CARD-100")).ProviderKey);
        Assert.Null(resolver.Resolve(new ProviderApprovalLookupRequest { PortalUrl = "https://portal.other.test/yodawy" }));
        Assert.Null(resolver.Resolve(new ProviderApprovalLookupRequest { PortalUrl = " " }));
    }

    [Fact]
    public async Task A_lookup_logs_in_discovers_the_branch_and_maps_the_row_of_the_request_number()
    {
        var lookup = Lookup("CARD-100");
        // The lowercase "rq-1" still matches, and the result reports the portal's "RQ-1". The
        // request number therefore matches without regard to case.
        lookup.RequestNumber = "rq-1";

        var result = await GetAsync(lookup);

        Assert.True(result.Succeeded, result.Error);
        Assert.Equal((true, 2, "RQ-1", "1001"), (result.Found, result.MatchCount, result.RequestNumber, result.BranchCode));
        Assert.Equal((ProviderApprovalDecision.Approved, (ApprovalStatusEnum?)ApprovalStatusEnum.Approved, "Approved"),
            (result.Decision, result.MappedStatus, result.RawStatus));
        Assert.Equal(("AP-1", (DateTime?)new DateTime(2026, 12, 31), (decimal?)15.00m), (result.ApprovalNumber, result.ValidTo, result.CoPayment));
        Assert.Null(result.Services);

        lookup.RequestNumber = null;
        // With no request number and two requests on the card, the newest one, RQ-2, is returned.
        // Its status is left unmapped, and the error notes the ambiguity.
        var newest = await GetAsync(lookup);
        Assert.Equal(("RQ-2", ProviderApprovalDecision.Pending, (ApprovalStatusEnum?)null), (newest.RequestNumber, newest.Decision, newest.MappedStatus));
        Assert.Contains("2 requests share this card", newest.Error);

        lookup.RequestNumber = "RQ-77";
        var missing = await GetAsync(lookup);
        // A request number that matches no row is still a successful query, with Found false and
        // MatchCount reporting the card's 2 rows.
        Assert.Equal((true, false, 2), (missing.Succeeded, missing.Found, missing.MatchCount));
    }

    [Fact]
    public async Task A_lookup_by_service_code_selects_the_row_that_bills_it()
    {
        var lookup = Lookup("CARD-100");
        // The codes are trimmed and compared without regard to case, and the blank entry is
        // ignored. The service-code match wins over RequestNumber RQ-2 and selects RQ-1.
        lookup.ServiceProviderCodes = [" lab-cbc ", ""];
        lookup.RequestNumber = "RQ-2";

        var result = await GetAsync(lookup);

        Assert.Equal(("RQ-1", ProviderApprovalDecision.Approved), (result.RequestNumber, result.Decision));
        Assert.Equal(["LAB-CBC"], result.MatchedServiceCodes!);
        Assert.Equal(["D50.9"], result.DiagnosisCodes!);
        var line = Assert.Single(result.Services!);
        Assert.Equal(("LAB-CBC", "Complete blood count", (decimal?)150.50m, (decimal?)1m), (line.Code, line.Name, line.Price, line.Quantity));

        lookup.ServiceProviderCodes = ["LAB-XYZ"];
        var unmatched = await GetAsync(lookup);
        Assert.Equal((true, false, 2), (unmatched.Succeeded, unmatched.Found, unmatched.MatchCount));
        Assert.Contains("LAB-XYZ", unmatched.Error);
    }

    [Fact]
    public async Task Cards_are_looked_up_in_the_branch_of_the_account()
    {
        // An unknown card succeeds with zero matches rather than failing.
        var unknown = await GetAsync(Lookup("CARD-999"));
        Assert.Equal((true, false, 0), (unknown.Succeeded, unknown.Found, unknown.MatchCount));

        // CARD-200 belongs to Giza's branch 1002, so Cairo's account cannot see it.
        Assert.False((await GetAsync(Lookup("CARD-200"))).Found);
        var giza = await GetAsync(Lookup("CARD-200", Giza));
        Assert.Equal((true, "1002", "RQ-5"), (giza.Found, giza.BranchCode, giza.RequestNumber));
    }

    [Fact]
    public async Task Bad_credentials_fail_the_lookup_and_drop_the_session()
    {
        var result = await GetAsync(Lookup("CARD-100", Nobody));

        Assert.False(result.Succeeded);
        Assert.StartsWith("Login failed", result.Error);
        // Session keys take the form origin|username. After the failed login, the session for that
        // key is not authenticated.
        Assert.False(_app.Get<IYodawySessionStore>().GetOrCreate(_portal.Origin + "|" + Nobody.UserName).IsAuthenticated);
    }

    [Fact]
    public async Task A_session_the_portal_dropped_is_renewed_by_one_relogin()
    {
        // The session may already be logged in from earlier tests, so only LastLoginUtc changes
        // after this first call are compared.
        var session = _app.Get<IYodawySessionStore>().GetOrCreate(_portal.Origin + "|" + Giza.UserName);
        Assert.True((await GetAsync(Lookup("CARD-300", Giza))).Found);
        var firstLogin = session.LastLoginUtc;
        Assert.True((await GetAsync(Lookup("CARD-300", Giza))).Found);
        // An unchanged LastLoginUtc shows that the second lookup reused the live session without
        // logging in again.
        Assert.Equal(firstLogin, session.LastLoginUtc);

        await _portal.EndSessionsAsync();
        var result = await GetAsync(Lookup("CARD-300", Giza));

        Assert.True(result.Succeeded, result.Error);
        Assert.Equal(ProviderApprovalDecision.Rejected, result.Decision);
        // After the server ends the sessions, the lookup still succeeds, and the later
        // LastLoginUtc shows that it logged in again.
        Assert.True(session.LastLoginUtc > firstLogin);
    }

    [Fact]
    public async Task A_portal_that_does_not_answer_within_the_timeout_fails_the_lookup()
    {
        // The listener is started but never accepts or answers. Connections can still be queued by
        // the operating system, so the connector waits until its timeout runs out.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        try
        {
            var lookup = Lookup("CARD-100");
            lookup.PortalUrl = $"http://yodawy.localhost:{((IPEndPoint)silent.LocalEndpoint).Port}/nova";

            var result = await GetAsync(lookup);

            Assert.False(result.Succeeded);
            Assert.StartsWith("Exception", result.Error);
        }
        finally
        {
            silent.Stop();
        }
    }

    private static PendingApprovalItem Item(string card) => new() { RequestId = Guid.NewGuid(), CardNumber = card };

    /// <summary>
    /// TestPollHost comes from the shared application, so its lists are cleared here to drop
    /// entries left by other tests.
    /// </summary>
    private TestPollHost Host(params ProviderPollWork[] work)
    {
        var host = _app.Get<TestPollHost>();
        host.Work.Clear();
        host.Decisions.Clear();
        host.Pending.Clear();
        host.Work.AddRange(work);
        return host;
    }

    [Fact]
    public async Task A_poll_cycle_passes_decisions_and_pending_results_to_the_host()
    {
        var host = Host(
            new ProviderPollWork
            {
                ProviderName = "Yodawy", PortalUrl = _portal.Url,
                PendingItems = [Item("CARD-400"), Item("CARD-200"), Item("CARD-999")], Branches = [Cairo, Giza]
            },
            new ProviderPollWork
            {
                ProviderName = "Other", PortalUrl = "https://portal.other.test", PendingItems = [Item("CARD-1")], Branches = [Cairo]
            });

        var summary = await _app.Get<ProviderApprovalPollService>().RunOnceAsync();

        // Other has no connector and is skipped. Yodawy makes 5 queries. CARD-400 is found under
        // Cairo in 1 query and becomes a decision. CARD-200 misses under Cairo and is found
        // pending under Giza, taking 2 queries. CARD-999 misses under both branches, taking 2
        // queries, and is counted as not found. A found item is not queried under later branches.
        Assert.Equal((1, 1, 5, 1, 1, 1, 0), (summary.ProvidersWithWork, summary.ProvidersSkippedNoConnector, summary.Queries,
            summary.Decisions, summary.LocatedPending, summary.NotFound, summary.Errors));
        var decision = Assert.Single(host.Decisions);
        Assert.Equal(("CARD-400", "1001", ProviderApprovalDecision.Approved), (decision.Item.CardNumber, decision.Branch, decision.Result.Decision));
        var pending = Assert.Single(host.Pending);
        Assert.Equal(("CARD-200", "1002", ProviderApprovalDecision.Pending), (pending.Item.CardNumber, pending.Branch, pending.Result.Decision));
    }

    [Fact]
    public async Task A_failed_lookup_is_counted_and_tried_on_the_next_account()
    {
        var host = Host(new ProviderPollWork
        {
            ProviderName = "Yodawy", PortalUrl = _portal.Url, PendingItems = [Item("CARD-300")], Branches = [Nobody, Giza]
        });

        var summary = await _app.Get<ProviderApprovalPollService>().RunOnceAsync();

        // Nobody's login fails and counts as 1 error. CARD-300 is then queried with Giza, giving 2
        // queries and a single rejected decision.
        Assert.Equal((2, 1, 1, 0), (summary.Queries, summary.Errors, summary.Decisions, summary.NotFound));
        Assert.Equal(ProviderApprovalDecision.Rejected, Assert.Single(host.Decisions).Result.Decision);
    }
}

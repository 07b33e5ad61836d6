/*
 * Looks up a request's approval status on a Laravel Nova pharmacy-benefit portal by scraping its
 * login form and calling its JSON endpoints with cookies. GetApprovalStatusAsync takes a session
 * holding cookies, last login time and branch code from IYodawySessionStore, keyed by portal
 * origin and user name. When that session is not authenticated it calls LoginAsync and then
 * DiscoverBranchCodeAsync, and only then TryQueryAsync. A LoggedOut outcome from the query leads
 * to one re-login and one retry. TryQueryAsync fetches rows for the card number, picks one by
 * service codes (fetching each candidate's lab details) or by request number, and maps it to a
 * ProviderApprovalLookupResult through StatusMap.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Melteria.RequestsPortal.Enums;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace Melteria.RequestsPortal.ProviderConnectors.Yodawy;

/// <summary>
/// Yodawy pharmacy-benefit portal connector (Laravel/Nova).
/// Each tenant branch has its own portal login (URL + email + password) and its own
/// cached session. First request for a branch logs in; later requests reuse the
/// session cookies; if the portal logs us out we silently re-login once.
/// </summary>
[ExposeServices(typeof(IProviderApprovalConnector))]
public class YodawyApprovalConnector : IProviderApprovalConnector, ITransientDependency
{
    /// <summary>
    /// Fixed key that identifies this connector among IProviderApprovalConnector implementations.
    /// </summary>
    public string ProviderKey => "Yodawy";

    private const string LogTag = "[YodawyApprovalConnector]";

    /// <summary>
    /// Captures the value of the hidden _token input. The name attribute must come before value,
    /// with only whitespace between them. If the page lays the input out any other way, nothing
    /// matches and LoginAsync returns false.
    /// </summary>
    private static readonly Regex TokenRegex = new(
        "name=\"_token\"\\s+value=\"(?<t>[^\"]+)\"",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches the literal branch_mongo_reference, up to 20 non-digit characters such as quotes,
    /// colons or spaces, and then captures the first run of digits. For a body containing
    /// "branch_mongo_reference":"42" it captures 42; a value with no digits within that window does
    /// not match.
    /// </summary>
    private static readonly Regex BranchCodeRegex = new(
        "branch_mongo_reference[^0-9]{0,20}(?<code>[0-9]+)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Yodawy status -> cross-portal bucket. Unknown values map to "don't touch".
    private static readonly Dictionary<string, (ProviderApprovalDecision Decision, ApprovalStatusEnum? Mapped)> StatusMap =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["Approved"]             = (ProviderApprovalDecision.Approved,   ApprovalStatusEnum.Approved),
            ["Partially Approved"]   = (ProviderApprovalDecision.Approved,   ApprovalStatusEnum.Approved),
            ["Completed"]            = (ProviderApprovalDecision.Approved,   ApprovalStatusEnum.Approved),
            ["Partially Dispensed"]  = (ProviderApprovalDecision.Approved,   ApprovalStatusEnum.Approved),
            ["Rejected"]             = (ProviderApprovalDecision.Rejected,   ApprovalStatusEnum.Rejected),
            ["Partially Rejected"]   = (ProviderApprovalDecision.Rejected,   ApprovalStatusEnum.Rejected),
            ["Pending Approval"]     = (ProviderApprovalDecision.Pending,    null),
            ["Cancelled"]            = (ProviderApprovalDecision.Cancelled,  ApprovalStatusEnum.Cancelled),
            ["Expired"]              = (ProviderApprovalDecision.Cancelled,  ApprovalStatusEnum.Cancelled),
            ["Stopped"]              = (ProviderApprovalDecision.Unknown,    null),
        };

    private readonly ILogger<YodawyApprovalConnector> _logger;
    /// <summary>
    /// The connector is registered as transient, so cookies and branch codes persist between calls
    /// only through the session objects this store hands out.
    /// </summary>
    private readonly IYodawySessionStore _sessionStore;

    public YodawyApprovalConnector(
        ILogger<YodawyApprovalConnector> logger,
        IYodawySessionStore sessionStore)
    {
        _logger = logger;
        _sessionStore = sessionStore;
    }

    public bool CanHandle(ProviderApprovalLookupRequest request)
    {
        if (string.IsNullOrWhiteSpace(request?.PortalUrl)) return false;
        var host = TryGetHost(request.PortalUrl);
        var handled = host is not null && host.Contains("yodawy", StringComparison.OrdinalIgnoreCase);

        _logger.LogDebug("{Tag} CanHandle('{PortalUrl}') host='{Host}' -> {Handled}",
            LogTag, request.PortalUrl, host, handled);
        return handled;
    }

    /// <summary>
    /// Every failure path returns a Fail result instead of throwing, apart from cancellation
    /// requested by the caller. Failures are: a null request, an unparseable origin, a failed
    /// login, no branch code, a non-success query, or still being logged out after the single
    /// retry. On each failure after the session is fetched, the session is invalidated so the next
    /// call starts with a fresh login.
    /// </summary>
    public async Task<ProviderApprovalLookupResult> GetApprovalStatusAsync(
        ProviderApprovalLookupRequest request,
        CancellationToken cancellationToken = default)
    {
        if (request is null) return ProviderApprovalLookupResult.Fail("Request was null.");

        var origin = TryGetOrigin(request.PortalUrl);
        if (origin is null) return ProviderApprovalLookupResult.Fail($"Could not parse portal origin from '{request.PortalUrl}'.");

        // One session per (branch portal instance + login user).
        var sessionKey = origin + "|" + request.UserName;
        // The key is the origin and the user name joined by a pipe, so two users on one portal get
        // separate cookie jars. GetOrCreate hands back the same session object on later calls, and
        // the handler below writes cookies straight into it.
        var session = _sessionStore.GetOrCreate(sessionKey);

        _logger.LogInformation(
            "{Tag} Lookup start. origin='{Origin}' user='{User}' branchOverride='{Branch}' card='{Card}' requestNumber='{Req}' source='{Source}' cachedSession={Cached} (lastLogin={LastLogin}, cachedBranch={Branch2}).",
            LogTag, origin, request.UserName, request.BranchCode, request.CardNumber,
            request.RequestNumber, request.PrescriptionSource, session.IsAuthenticated,
            session.LastLoginUtc, session.BranchCode);

        // Sharing the session's CookieContainer is what carries the login cookies from LoginAsync
        // into TryQueryAsync, and into later lookups for the same key.
        using var handler = new HttpClientHandler
        {
            CookieContainer = session.Cookies,
            UseCookies = true,
            // IMPORTANT: do NOT auto-follow. A 302 to /nova or to /nova/login is our sign the session is (not) authenticated.
            AllowAutoRedirect = false
        };
        // When this 60-second timeout expires, HttpClient throws a TaskCanceledException while the
        // caller's token is not cancelled. That exception misses the rethrow filter below and
        // becomes a Fail result.
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(60) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("MelteRia-ApprovalConnector/1.0");

        try
        {
            // 1) If this branch session is not considered logged in, do the login flow first.
            if (!session.IsAuthenticated)
            {
                // Logging in and discovering the branch must both happen before ResolveBranchCode,
                // because the cached branch code comes only from the page fetched after login.
                _logger.LogInformation("{Tag} No cached session -> logging in.", LogTag);

                var loginOk = await LoginAsync(http, origin, request, cancellationToken);
                if (!loginOk)
                {
                    // Dropping the session discards any half-set cookies from the failed attempt,
                    // so the next lookup starts from a clean GET of the login page.
                    _sessionStore.Invalidate(sessionKey);
                    return ProviderApprovalLookupResult.Fail("Login failed (see logs).");
                }

                // LastLoginUtc is set only after a successful login. The branch code is discovered
                // even if the request supplies its own, and may be null if the shell page lacks
                // it.
                session.LastLoginUtc = DateTimeOffset.UtcNow;
                session.BranchCode = await DiscoverBranchCodeAsync(http, origin, cancellationToken);
            }

            // A non-blank BranchCode on the request wins over the discovered one. When both are
            // missing the lookup fails instead of querying without a branch filter.
            var branchCode = ResolveBranchCode(request, session);
            if (string.IsNullOrWhiteSpace(branchCode))
            {
                _sessionStore.Invalidate(sessionKey);
                return ProviderApprovalLookupResult.Fail("Could not determine the portal branch code after login.");
            }

            // 2) Query the prescription list.
            var outcome = await TryQueryAsync(http, origin, request, branchCode, cancellationToken);

            // Only the LoggedOut outcome triggers a retry. A plain HTTP failure is reported
            // without logging in again. LoginAsync reuses the same cookie container, so the fresh
            // session cookies replace the stale ones in place.
            if (outcome.Outcome == QueryOutcome.LoggedOut)
            {
                _logger.LogWarning("{Tag} Portal rejected the cached session -> re-authenticating once.", LogTag);

                var reloginOk = await LoginAsync(http, origin, request, cancellationToken);
                if (!reloginOk)
                {
                    _sessionStore.Invalidate(sessionKey);
                    return ProviderApprovalLookupResult.Fail("Re-login failed (see logs).");
                }

                session.LastLoginUtc = DateTimeOffset.UtcNow;
                session.BranchCode = await DiscoverBranchCodeAsync(http, origin, cancellationToken);
                // The branch code is resolved again because re-login rediscovered it and may have
                // produced a different or null value.
                branchCode = ResolveBranchCode(request, session);
                if (string.IsNullOrWhiteSpace(branchCode))
                {
                    _sessionStore.Invalidate(sessionKey);
                    return ProviderApprovalLookupResult.Fail("Could not determine the portal branch code after re-login.");
                }

                outcome = await TryQueryAsync(http, origin, request, branchCode, cancellationToken);
                // The retry happens once only; a second LoggedOut gives up and invalidates the
                // session rather than looping.
                if (outcome.Outcome == QueryOutcome.LoggedOut)
                {
                    _sessionStore.Invalidate(sessionKey);
                    return ProviderApprovalLookupResult.Fail("Still unauthorized after re-login.");
                }
            }

            // A Result accompanies only the Ok outcome. LoggedOut and Failed carry just an Error,
            // which becomes the Fail message.
            return outcome.Outcome switch
            {
                QueryOutcome.Ok => outcome.Result!,

                _ => ProviderApprovalLookupResult.Fail(outcome.Error)
            };
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation the caller actually requested propagates. Any other
            // OperationCanceledException, such as an HttpClient timeout, falls to the general
            // catch.
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "{Tag} Lookup threw for card='{Card}' branch='{Branch}'.",
                LogTag, request.CardNumber, request.BranchCode);
            return ProviderApprovalLookupResult.Fail("Exception: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------ auth

    /// <summary>GET /nova/login, scrape CSRF + cookies, POST credentials. Returns true on a real login.</summary>
    private async Task<bool> LoginAsync(HttpClient http, string origin, ProviderApprovalLookupRequest request, CancellationToken ct)
    {
        // The same URL serves the form on GET and accepts credentials on POST. The GET's status
        // code is not checked: only whether the body holds a _token.
        var loginUrl = origin + "/nova/login";

        // 1) GET login page -> CSRF token + session/XSRF cookies
        _logger.LogInformation("{Tag} Step 1: GET {Url} (fetch CSRF token + cookies).", LogTag, loginUrl);
        using var pageResp = await http.GetAsync(loginUrl, ct);
        var pageHtml = await pageResp.Content.ReadAsStringAsync(ct);

        _logger.LogInformation("{Tag} Login page HTTP {Status}, {Bytes} bytes.",
            LogTag, (int)pageResp.StatusCode, pageHtml.Length);

        var match = TokenRegex.Match(pageHtml);
        if (!match.Success)
        {
            _logger.LogError("{Tag} Could not find _token hidden input on the login page.", LogTag);
            return false;
        }

        var token = match.Groups["t"].Value;
        _logger.LogInformation("{Tag} Extracted _token (len={Len}).", LogTag, token.Length);

        // 2) POST credentials
        var form = new FormUrlEncodedContent(new[]
        {
            new KeyValuePair<string, string>("_token", token),
            new KeyValuePair<string, string>("email", request.UserName),
            new KeyValuePair<string, string>("password", request.Password),
            new KeyValuePair<string, string>("remember", "on")
        });

        _logger.LogInformation("{Tag} Step 2: POST {Url} (email='{User}').", LogTag, loginUrl, request.UserName);
        using var loginResp = await http.PostAsync(loginUrl, form, ct);
        // Redirects are not followed, so the Location header of the POST response is the only
        // signal of where the portal sends the user next.
        var location = loginResp.Headers.Location?.ToString();

        _logger.LogInformation("{Tag} Login POST HTTP {Status}, Location='{Location}'.",
            LogTag, (int)loginResp.StatusCode, location);

        // Success means a 3xx response whose target is not the login page. A 302 to /nova is
        // success; a 302 back to /nova/login, or a 200 that re-renders the form, counts as
        // rejected credentials.
        var isRedirect = (int)loginResp.StatusCode is >= 300 and < 400;
        var bouncedToLogin = location is not null && location.Contains("/nova/login", StringComparison.OrdinalIgnoreCase);

        if (!isRedirect || bouncedToLogin)
        {
            _logger.LogError("{Tag} Login rejected (status={Status}, location='{Location}'). Check branch portal credentials.",
                LogTag, (int)loginResp.StatusCode, location);
            return false;
        }

        _logger.LogInformation("{Tag} Login OK -> redirected to '{Location}'.", LogTag, location);
        return true;
    }

    /// <summary>
    /// Branch code used for the prescriptions query. An explicit request value wins;
    /// otherwise the branch is discovered from the authenticated portal page
    /// (branch_mongo_reference) — discovered once per login and cached in
    /// the session so the shell page is fetched only when the session is refreshed.
    /// </summary>
    private static string? ResolveBranchCode(ProviderApprovalLookupRequest request, YodawySession session)
    {
        // A whitespace-only BranchCode on the request is treated as absent, so the session's
        // discovered value, possibly null, is used instead.
        if (!string.IsNullOrWhiteSpace(request.BranchCode)) return request.BranchCode;
        return session.BranchCode;
    }

    /// <summary>
    /// Fetches the authenticated page using the session's cookies and takes the first regex match
    /// from the body. The HTTP status is only logged; a redirect or error page simply yields null
    /// because the pattern is not found.
    /// </summary>
    private async Task<string?> DiscoverBranchCodeAsync(HttpClient http, string origin, CancellationToken ct)
    {
        var url = origin + "/nova/add-labs";
        _logger.LogInformation("{Tag} Discovering branch code from shell: GET {Url}", LogTag, url);

        using var resp = await http.GetAsync(url, ct);
        var html = await resp.Content.ReadAsStringAsync(ct);
        var match = BranchCodeRegex.Match(html);
        if (!match.Success)
        {
            _logger.LogWarning("{Tag} Could not find 'branch_mongo_reference' in the portal shell (HTTP {Status}, {Bytes} bytes).",
                LogTag, (int)resp.StatusCode, html.Length);
            return null;
        }

        var code = match.Groups["code"].Value;
        _logger.LogInformation("{Tag} Discovered branch code '{Code}'.", LogTag, code);
        return code;
    }

    // ------------------------------------------------------------------ query

    private async Task<(QueryOutcome Outcome, ProviderApprovalLookupResult? Result, string? Error)> TryQueryAsync(
        HttpClient http, string origin, ProviderApprovalLookupRequest request, string branchCode, CancellationToken ct)
    {
        // Builds the query for page 1 with 25 rows per page, newest updated_at first, searching by
        // card number. Only those 25 rows are ever considered, and SelectRow relies on this
        // descending order when it takes the first row. A null card number sends an empty search
        // term.
        var filters = BuildFiltersBase64(branchCode, request.PrescriptionSource);
        var url = $"{origin}/nova-api/prescriptions" +
                  $"?perPage=25&page=1" +
                  $"&filters={Uri.EscapeDataString(filters)}" +
                  $"&orderBy=updated_at&orderByDirection=desc" +
                  $"&search={Uri.EscapeDataString(request.CardNumber ?? string.Empty)}" +
                  $"&search_by=card_number";

        _logger.LogInformation("{Tag} Step 3: GET {Url}", LogTag, url);

        using var reqMsg = new HttpRequestMessage(HttpMethod.Get, url);
        // Together these headers mark the call as an AJAX request that wants JSON, which is the
        // form the body is parsed in below.
        reqMsg.Headers.Accept.ParseAdd("application/json");
        reqMsg.Headers.Add("X-Requested-With", "XMLHttpRequest");

        using var resp = await http.SendAsync(reqMsg, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);
        var status = (int)resp.StatusCode;
        var location = resp.Headers.Location?.ToString();

        _logger.LogInformation("{Tag} Prescriptions HTTP {Status}, {Bytes} bytes, Location='{Location}'.",
            LogTag, status, body.Length, location);

        // Checked before IsSuccessStatusCode because an unauthenticated request can come back as a
        // 200 carrying the login page, which would otherwise pass as success.
        if (IsLoggedOut(status, location, body))
        {
            _logger.LogWarning("{Tag} Prescriptions response indicates the session is no longer authenticated.", LogTag);
            return (QueryOutcome.LoggedOut, null, "Session not authenticated.");
        }

        // Any other non-2xx status, including a redirect elsewhere, ends as Failed without a
        // re-login. Only the first 300 characters of the body are logged.
        if (!resp.IsSuccessStatusCode)
        {
            _logger.LogError("{Tag} Prescriptions query failed. Body head: {Head}", LogTag, Head(body, 300));
            return (QueryOutcome.Failed, null, $"Prescriptions query HTTP {status}.");
        }

        List<Dictionary<string, string?>> rows;
        try
        {
            rows = ParseRows(body);
        }
        catch (JsonException)
        {
            // A body that parses as neither JSON nor the login page is also classed as LoggedOut,
            // so it triggers the caller's single re-login and retry.
            _logger.LogWarning("{Tag} Prescriptions body was not JSON -> treating as logged out.", LogTag);
            return (QueryOutcome.LoggedOut, null, "Non-JSON response.");
        }

        _logger.LogInformation("{Tag} Parsed {Count} row(s) for card='{Card}'.", LogTag, rows.Count, request.CardNumber);

        // No rows for the card is still a successful lookup, reported as Found false with an
        // Unknown decision.
        if (rows.Count == 0)
        {
            return (QueryOutcome.Ok, new ProviderApprovalLookupResult
            {
                Succeeded = true,
                Found = false,
                MatchCount = 0,
                CardNumber = request.CardNumber,
                Decision = ProviderApprovalDecision.Unknown,
            }, null);
        }

        // Multiple rows can share one card: select the workflow's row by its service code
        // (the branch bills each workflow under its own service code for the member).
        Dictionary<string, string?>? row;
        ServiceDetail? serviceDetail = null;
        List<string>? matchedCodes = null;
        string? ambiguityNote = null;
        // Blank codes are dropped and the rest trimmed. If nothing remains, matching falls back to
        // the request-number path below.
        var wantedCodes = (request.ServiceProviderCodes ?? new List<string>())
            .Where(c => !string.IsNullOrWhiteSpace(c))
            .Select(c => c.Trim())
            .ToList();

        // On the service-code path RequestNumber is ignored, and no ambiguity note is produced
        // even when several rows share the card.
        if (wantedCodes.Count > 0)
        {
            var (byService, detail, matched) = await SelectRowByServiceAsync(http, origin, rows, wantedCodes, ct);
            row = byService;
            serviceDetail = detail;
            matchedCodes = matched;

            if (row is null)
            {
                _logger.LogWarning("{Tag} No candidate on card='{Card}' matched service code(s) [{Codes}] among {Count} row(s).",
                    LogTag, request.CardNumber, string.Join(",", wantedCodes), rows.Count);

                // MatchCount reports how many card rows were examined, even though none matched
                // and Found is false.
                return (QueryOutcome.Ok, new ProviderApprovalLookupResult
                {
                    Succeeded = true,
                    Found = false,
                    MatchCount = rows.Count,
                    CardNumber = request.CardNumber,
                    Decision = ProviderApprovalDecision.Unknown,
                    Error = "No request matched service code(s) [" + string.Join(",", wantedCodes) + "].",
                }, null);
            }
        }
        else
        {
            row = SelectRow(rows, request.RequestNumber, out ambiguityNote);

            if (row is null)
            {
                _logger.LogWarning("{Tag} No row matched requestNumber='{Req}' among {Count} card matches.",
                    LogTag, request.RequestNumber, rows.Count);

                return (QueryOutcome.Ok, new ProviderApprovalLookupResult
                {
                    Succeeded = true,
                    Found = false,
                    MatchCount = rows.Count,
                    CardNumber = request.CardNumber,
                    Decision = ProviderApprovalDecision.Unknown,
                    Error = $"No row matched requestNumber '{request.RequestNumber}'.",
                }, null);
            }
        }

        // BuildResult fills the portal fields and the status mapping. Branch code and service
        // details are added afterwards because the row itself does not carry them in this form.
        var result = BuildResult(row, rows.Count, ambiguityNote);
        result.BranchCode = branchCode; // the resolved/discovered branch the member was looked up under
        if (serviceDetail is not null)
        {
            // Only the service-code path fills these; on the request-number path the result has no
            // service lines or diagnosis codes.
            result.Services = serviceDetail.Lines;
            result.ServiceCodes = serviceDetail.Codes.ToList();
            result.MatchedServiceCodes = matchedCodes;
            result.DiagnosisCodes = serviceDetail.Diagnoses;
        }

        _logger.LogInformation(
            "{Tag} Row selected: request_number='{Req}' prescription_number='{Presc}' status='{Status}' approval_number='{Appr}' matchedServiceCodes=[{Matched}] validFrom='{From}' validTo='{To}' coPayment='{Co}' -> decision={Decision}, mappedStatus={Mapped}.",
            LogTag, result.RequestNumber, result.PrescriptionNumber, result.RawStatus, result.ApprovalNumber,
            matchedCodes is null ? "" : string.Join(",", matchedCodes),
            result.ValidFrom, result.ValidTo, result.CoPayment, result.Decision, result.MappedStatus);

        return (QueryOutcome.Ok, result, null);
    }

    /// <summary>
    /// Codes uses a case-insensitive set, so the same code across several labs is kept once. Lines
    /// keeps every lab entry, including repeats.
    /// </summary>
    private sealed class ServiceDetail
    {
        public HashSet<string> Codes { get; } = new(StringComparer.OrdinalIgnoreCase);
        public List<PortalServiceLine> Lines { get; } = new();
        public List<string> Diagnoses { get; } = new();
    }

    /// <summary>
    /// LoggedOut drives the caller's one re-login and retry; Failed is returned to the caller as it
    /// is.
    /// </summary>
    private enum QueryOutcome
    {
        Ok = 0,
        LoggedOut = 1,
        Failed = 2,
    }

    /// <summary>
    /// Service-code match for a card: fetch each candidate's full detail and return
    /// the first whose service codes contain a wanted code (first hit wins).
    /// </summary>
    private async Task<(Dictionary<string, string?>? Row, ServiceDetail? Detail, List<string>? Matched)>
        SelectRowByServiceAsync(
            HttpClient http, string origin, List<Dictionary<string, string?>> rows,
            List<string> wantedCodes, CancellationToken ct)
    {
        // Rows are visited in portal order, newest update first, with one detail request per row
        // until a match. For wanted A1, a first row with codes {B2} and a second with {a1}, the
        // second row wins and matched is [a1], using the detail's own casing. Rows whose detail
        // fetch fails are skipped.
        var wanted = new HashSet<string>(wantedCodes, StringComparer.OrdinalIgnoreCase);

        _logger.LogInformation("{Tag} Service-match over {Count} candidate(s) for code(s) [{Codes}] (first hit wins).",
            LogTag, rows.Count, string.Join(",", wantedCodes));

        foreach (var row in rows)
        {
            var detail = await GetServiceDetailAsync(http, origin, row, ct);
            if (detail is null) continue;

            var matched = detail.Codes.Where(wanted.Contains).ToList();
            _logger.LogInformation("{Tag} Candidate request_number='{Req}' services=[{Svc}] matched=[{Matched}].",
                LogTag, row.GetValueOrDefault("request_number"), string.Join(",", detail.Codes), string.Join(",", matched));

            if (matched.Count > 0)
                return (row, detail, matched);
        }

        // The empty list is returned alongside a null row; the caller tests only the row.
        return (null, null, new List<string>());
    }

    /// <summary>Fetch the full request detail (LabRequests + Diagnosis) for one portal row.</summary>
    private async Task<ServiceDetail?> GetServiceDetailAsync(
        HttpClient http, string origin, Dictionary<string, string?> row, CancellationToken ct)
    {
        // The three references come from the row's fields. Missing user or provider references are
        // sent as empty strings, but a missing fhir_reference makes the fetch impossible.
        var fhir = row.GetValueOrDefault("fhir_reference");
        var userId = row.GetValueOrDefault("recorder_reference");
        var providerId = row.GetValueOrDefault("group_mongo_reference");

        if (string.IsNullOrWhiteSpace(fhir))
        {
            _logger.LogWarning("{Tag} Candidate has no fhir_reference; cannot fetch service detail.", LogTag);
            return null;
        }

        var url = $"{origin}/api/getLabDetails" +
                  $"?fhir_reference={Uri.EscapeDataString(fhir)}" +
                  $"&user_id={Uri.EscapeDataString(userId ?? string.Empty)}" +
                  $"&provider_id={Uri.EscapeDataString(providerId ?? string.Empty)}";

        _logger.LogInformation("{Tag} getLabDetails: GET {Url}", LogTag, url);

        using var reqMsg = new HttpRequestMessage(HttpMethod.Get, url);
        reqMsg.Headers.Accept.ParseAdd("application/json");
        reqMsg.Headers.Add("X-Requested-With", "XMLHttpRequest");

        // IsLoggedOut is not applied here: a login page or redirect just yields null, so the
        // candidate is skipped rather than triggering re-login.
        using var resp = await http.SendAsync(reqMsg, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        if (!resp.IsSuccessStatusCode)
        {
            _logger.LogWarning("{Tag} getLabDetails HTTP {Status} for fhir='{Fhir}'.", LogTag, (int)resp.StatusCode, fhir);
            return null;
        }

        try
        {
            return ParseServiceDetail(body);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "{Tag} getLabDetails body was not parseable JSON for fhir='{Fhir}'.", LogTag, fhir);
            return null;
        }
    }

    /// <summary>
    /// A body without a data object gives an empty detail with no codes, which can never match a
    /// wanted code. Codes are taken from LabRequests, whose groups are arrays of parent entries
    /// each holding a labs array; non-array groups, parents without labs, and labs without a code
    /// are skipped.
    /// </summary>
    private static ServiceDetail ParseServiceDetail(string json)
    {
        var detail = new ServiceDetail();
        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
            return detail;

        // LabRequests: { "<fhir-id>": [ { code, name, quantity, labs:[ {code, name:{…}, price, ...} ] } ] }
        if (data.TryGetProperty("LabRequests", out var labRequests) && labRequests.ValueKind == JsonValueKind.Object)
        {
            foreach (var group in labRequests.EnumerateObject())
            {
                if (group.Value.ValueKind != JsonValueKind.Array)
                    continue;

                foreach (var parent in group.Value.EnumerateArray())
                {
                    if (!parent.TryGetProperty("labs", out var labs) || labs.ValueKind != JsonValueKind.Array)
                        continue;

                    foreach (var lab in labs.EnumerateArray())
                    {
                        var code = GetJsonString(lab, "code");
                        if (string.IsNullOrWhiteSpace(code)) continue;

                        detail.Codes.Add(code);
                        detail.Lines.Add(new PortalServiceLine
                        {
                            Code = code,
                            Name = GetNestedName(lab),
                            Price = ParseDecimal(GetJsonString(lab, "price")),
                            Quantity = ParseDecimal(GetJsonString(lab, "quantity")),
                        });
                    }
                }
            }
        }

        // Diagnoses: [ { code, description, rowId, carePlanId } ]
        if (data.TryGetProperty("Diagnosis", out var diagnoses) && diagnoses.ValueKind == JsonValueKind.Array)
        {
            foreach (var d in diagnoses.EnumerateArray())
            {
                // Only diagnosis codes are kept; descriptions and other fields of each entry are
                // discarded.
                var code = GetJsonString(d, "code");
                if (!string.IsNullOrWhiteSpace(code))
                    detail.Diagnoses.Add(code);
            }
        }

        return detail;
    }

    /// <summary>Product name is an i18n object: { "en": "…", "ar": "…" } => prefer English.</summary>
    private static string? GetNestedName(JsonElement lab)
    {
        // A plain string name is used directly; for an object, the Arabic value is used only when
        // English is missing or not a string or number. An English empty string is returned as it
        // is.
        if (!lab.TryGetProperty("name", out var name)) return null;
        if (name.ValueKind == JsonValueKind.String) return name.GetString();
        if (name.ValueKind == JsonValueKind.Object)
            return GetJsonString(name, "en") ?? GetJsonString(name, "ar");
        return null;
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, so 12.50 stays "12.50". Booleans, objects, arrays
    /// and null give null.
    /// </summary>
    private static string? GetJsonString(JsonElement el, string prop)
    {
        if (!el.TryGetProperty(prop, out var v)) return null;
        return v.ValueKind switch
        {
            JsonValueKind.String => v.GetString(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null
        };
    }

    /// <summary>
    /// 419 is Laravel's status for an expired page or CSRF token, which also means the session has
    /// to be renewed. A redirect counts only when it points at the login page, so a 302 elsewhere
    /// falls through and later becomes Failed.
    /// </summary>
    private static bool IsLoggedOut(int status, string? location, string? body)
    {
        if (status is 401 or 419) return true;
        if (status is >= 300 and < 400 && location is not null && location.Contains("/nova/login", StringComparison.OrdinalIgnoreCase))
            return true;

        // Laravel serves the Nova login view as the 200 body for an unauthenticated /nova/* request.
        return status == 200 && body is not null && body.TrimStart().StartsWith("<", StringComparison.Ordinal)
               && body.Contains("/nova/login", StringComparison.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------ mapping

    private ProviderApprovalLookupResult BuildResult(Dictionary<string, string?> row, int matchCount, string? ambiguityNote)
    {
        // The status is looked up in StatusMap, while every other field is copied or parsed from
        // the row's strings; unparseable dates and amounts become null. RawFields is the row
        // dictionary itself. The ambiguity note travels in Error even though Succeeded is true.
        var raw = row.GetValueOrDefault("status");
        var (decision, mapped) = MapStatus(raw);

        return new ProviderApprovalLookupResult
        {
            Succeeded = true,
            Found = true,
            MatchCount = matchCount,
            Decision = decision,
            MappedStatus = mapped,
            RawStatus = raw,
            RequestNumber = row.GetValueOrDefault("request_number"),
            ApprovalNumber = row.GetValueOrDefault("approval_number"),
            PrescriptionNumber = row.GetValueOrDefault("prescription_number"),
            FhirReference = row.GetValueOrDefault("fhir_reference"),
            CardNumber = row.GetValueOrDefault("card_number"),
            ValidFrom = ParseDate(row.GetValueOrDefault("valid_from")),
            ValidTo = ParseDate(row.GetValueOrDefault("valid_to")),
            AuthoredOn = ParseDate(row.GetValueOrDefault("authored_on")),
            PrescriptionDate = ParseDate(row.GetValueOrDefault("prescription_date")),
            PortalCreatedAt = ParseDate(row.GetValueOrDefault("created_at")),
            PortalUpdatedAt = ParseDate(row.GetValueOrDefault("updated_at")),
            CoPayment = ParseDecimal(row.GetValueOrDefault("co_payment")),
            MaxAmount = ParseDecimal(row.GetValueOrDefault("max_amount")),
            Debit = ParseDecimal(row.GetValueOrDefault("debit")),
            Credit = ParseDecimal(row.GetValueOrDefault("credit")),
            InsurerName = row.GetValueOrDefault("insurer_name"),
            InsurerCountryPortalId = row.GetValueOrDefault("insurer_country_portal_id"),
            ClaimFormType = row.GetValueOrDefault("claimFormType"),
            Prescriber = row.GetValueOrDefault("prescriber"),
            RawFields = row,
            Error = ambiguityNote
        };
    }

    /// <summary>Picks the row whose request_number matches, or the most recently updated when none was supplied.</summary>
    private Dictionary<string, string?>? SelectRow(
        List<Dictionary<string, string?>> rows, string? requestNumber, out string? ambiguityNote)
    {
        // Precondition: rows is not empty, since TryQueryAsync returns earlier when there are no
        // rows.
        ambiguityNote = null;

        if (!string.IsNullOrWhiteSpace(requestNumber))
        {
            // With a request number, the first case-insensitive match is returned, or null. In
            // that case the most-recent fallback is not used.
            return rows.Find(r => string.Equals(
                r.GetValueOrDefault("request_number"), requestNumber, StringComparison.OrdinalIgnoreCase));
        }

        if (rows.Count > 1)
        {
            ambiguityNote = $"{rows.Count} requests share this card; used the most recently updated. Pass RequestNumber to disambiguate.";
            _logger.LogWarning("{Tag} {Note}", LogTag, ambiguityNote);
        }

        // The first row is the most recently updated because the query orders by updated_at
        // descending.
        return rows[0];
    }

    private static (ProviderApprovalDecision Decision, ApprovalStatusEnum? Mapped) MapStatus(string? rawStatus)
    {
        // The lookup trims and ignores case, so " partially approved " maps to Approved. Pending
        // Approval and Stopped map to a null status, and unknown or blank values give Unknown with
        // no mapped status, so the caller leaves the stored status alone.
        if (!string.IsNullOrWhiteSpace(rawStatus) && StatusMap.TryGetValue(rawStatus.Trim(), out var mapping))
            return mapping;

        return (ProviderApprovalDecision.Unknown, null);
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>
    /// Parses the Nova resource index payload: { resources: [ { fields: [ { attribute, value } ] } ] }.
    /// Every value is returned as a string (or null).
    /// </summary>
    private static List<Dictionary<string, string?>> ParseRows(string json)
    {
        // A root without a resources array gives an empty list, which the caller reports as not
        // found. Resources without a fields array are skipped, and a repeated attribute keeps its
        // last value.
        var rows = new List<Dictionary<string, string?>>();

        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("resources", out var resources) || resources.ValueKind != JsonValueKind.Array)
            return rows;

        foreach (var resource in resources.EnumerateArray())
        {
            if (!resource.TryGetProperty("fields", out var fields) || fields.ValueKind != JsonValueKind.Array)
                continue;

            var dict = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in fields.EnumerateArray())
            {
                if (!field.TryGetProperty("attribute", out var attrEl))
                    continue;

                var attribute = attrEl.GetString();
                if (attribute is null) continue;

                // A field with no value property is stored as null, so the attribute is still
                // present in the row.
                dict[attribute] = field.TryGetProperty("value", out var valEl) ? JsonValueToString(valEl) : null;
            }

            rows.Add(dict);
        }

        return rows;
    }

    /// <summary>
    /// Objects and arrays are kept as raw JSON text so that nested values still reach RawFields.
    /// </summary>
    private static string? JsonValueToString(JsonElement val) => val.ValueKind switch
    {
        JsonValueKind.String => val.GetString(),
        JsonValueKind.Number => val.GetRawText(),
        JsonValueKind.True => "true",
        JsonValueKind.False => "false",
        JsonValueKind.Null or JsonValueKind.Undefined => null,
        _ => val.GetRawText()
    };

    /// <summary>
    /// Accepts thousands separators, signs and surrounding whitespace under the invariant culture:
    /// "1,250.50" gives 1250.50. Null or empty input gives null.
    /// </summary>
    private static decimal? ParseDecimal(string? s) =>
        decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;

    /// <summary>
    /// Parsed with the invariant culture and no styles. A string carrying an offset or Z is
    /// converted to local time by DateTime.TryParse.
    /// </summary>
    private static DateTime? ParseDate(string? s) =>
        DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Builds the base64 "filters" query string the Nova Resource table sends.
    /// Top level is an array of per-filter objects; array index maps to the Nova filter class order:
    ///   0 FromDate, 1 ToDate, 2 PrescriptionSource, 3 PrescriptionBranch, 4 PrescriptionStatusFilter
    /// </summary>
    private static string BuildFiltersBase64(string branchCode, string? source)
    {
        // Each filter object serializes with a property named class, holding the namespaced filter
        // class name. Both date filters are empty, and a null source defaults to labs.
        const string ns = "App\\Nova\\Filters\\";

        // Prescription status keys: "1".."10" => true.
        var prescriptionStatuses = new Dictionary<string, bool>();
        // Setting status keys 1 through 10 to true selects every status, so the query returns rows
        // whatever their state.
        for (var i = 1; i <= 10; i++)
            prescriptionStatuses[i.ToString(CultureInfo.InvariantCulture)] = true;

        object[] filters =
        {
            new { @class = ns + "FromDate",                 value = "" },
            new { @class = ns + "ToDate",                   value = "" },
            new { @class = ns + "PrescriptionSource",       value = source ?? "labs" },
            new { @class = ns + "PrescriptionBranch",       value = branchCode },
            new { @class = ns + "PrescriptionStatusFilter", value = prescriptionStatuses }
        };

        var json = JsonSerializer.Serialize(filters);
        // The result is Base64 of the UTF-8 JSON. It may contain +, / and =, which is why the
        // caller escapes it before placing it in the URL.
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
    }

    /// <summary>
    /// Truncates to at most n characters for logging; a null or empty string gives an empty string.
    /// </summary>
    private static string Head(string s, int n) => string.IsNullOrEmpty(s) ? string.Empty : (s.Length <= n ? s : s[..n]);

    private static string? TryGetHost(string url) => ToUri(url)?.Host;

    private static string? TryGetOrigin(string url)
    {
        var u = ToUri(url);
        // Keeps only scheme, host and any non-default port, dropping path, query and fragment. The
        // login, query and detail paths are appended to this value.
        return u is null ? null : u.GetLeftPart(UriPartial.Authority);
    }

    private static Uri? ToUri(string url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        var withScheme = url.Contains("://", StringComparison.Ordinal) ? url : "https://" + url;
        return Uri.TryCreate(withScheme, UriKind.Absolute, out var u) ? u : null;
    }
}

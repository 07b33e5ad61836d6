using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Melteria.RequestsPortal.ProviderConnectors;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace Melteria.RequestsPortal.ProviderConnectors.Polling;

/// <summary>
/// The provider-centric poll: for each provider portal with at least one
/// Submitted request, hand the candidate branch accounts' credentials to that
/// provider's connector with the Submitted requests; for every request the
/// connector finds, record the result — decisive results are passed on as a
/// decision, other statuses are recorded as located-but-pending and the request
/// is checked again on the next cycle.
///
/// Failures never stop the cycle. Connector resolution is registry-based: a
/// provider whose connector is not implemented yet is logged and skipped.
/// </summary>
public class ProviderApprovalPollService : ITransientDependency
{
    private const string LogTag = "[ApprovalPoll]";

    private readonly IApprovalPollWorkProvider _workProvider;
    private readonly IApprovalPollResultHandler _resultHandler;
    private readonly IProviderApprovalConnectorResolver _resolver;
    private readonly ILogger<ProviderApprovalPollService> _logger;

    public ProviderApprovalPollService(
        IApprovalPollWorkProvider workProvider,
        IApprovalPollResultHandler resultHandler,
        IProviderApprovalConnectorResolver resolver,
        ILogger<ProviderApprovalPollService> logger)
    {
        _workProvider = workProvider;
        _resultHandler = resultHandler;
        _resolver = resolver;
        _logger = logger;
    }

    public async Task<PollSummary> RunOnceAsync(CancellationToken cancellationToken = default)
    {
        var summary = new PollSummary();

        var work = await _workProvider.GetPendingWorkAsync(cancellationToken);
        // Null work is treated like an empty list: the summary comes back with all counts at zero.
        if (work is null || work.Count == 0)
        {
            _logger.LogInformation(
                "{Tag} No provider has Submitted requests pending; no portal will be queried.", LogTag);
            return summary;
        }

        _logger.LogInformation(
            "{Tag} {Count} provider(s) with pending Submitted requests.", LogTag, work.Count);

        foreach (var providerWork in work)
        {
            // Cancellation is checked before each provider and before each lookup. It throws, so
            // no summary is returned for a cancelled cycle.
            cancellationToken.ThrowIfCancellationRequested();
            await PollProviderAsync(providerWork, summary, cancellationToken);
        }

        _logger.LogInformation(
            "{Tag} Cycle done. providersWithWork={P} skippedNoConnector={S} queries={Q} " +
            "decisions={D} locatedPending={L} notFound={N} errors={E}.",
            LogTag, summary.ProvidersWithWork, summary.ProvidersSkippedNoConnector, summary.Queries,
            summary.Decisions, summary.LocatedPending, summary.NotFound, summary.Errors);
        return summary;
    }

    private async Task PollProviderAsync(
        ProviderPollWork work, PollSummary summary, CancellationToken ct)
    {
        // A provider with no pending requests or no branch accounts is neither queried nor counted
        // in the summary.
        if (work.PendingItems.Count == 0 || work.Branches.Count == 0)
        {
            return;
        }

        // The connector is chosen by portal URL alone; credentials and card numbers are supplied
        // per lookup below.
        var connector = _resolver.Resolve(new ProviderApprovalLookupRequest
        {
            PortalUrl = work.PortalUrl
        });
        if (connector == null)
        {
            _logger.LogWarning(
                "{Tag} No connector handles provider '{Provider}' portal '{Url}'; skipping (not implemented).",
                LogTag, work.ProviderName, work.PortalUrl);
            summary.ProvidersSkippedNoConnector++;
            return;
        }

        summary.ProvidersWithWork++;
        _logger.LogInformation(
            "{Tag} Provider '{Provider}' [{Connector}]: {Items} Submitted request(s) across {Branches} branch account(s).",
            LogTag, work.ProviderName, connector.ProviderKey, work.PendingItems.Count, work.Branches.Count);

        // This throws if two pending items share a RequestId. Items leave this map once a branch
        // locates them, so later branches skip them.
        var remaining = work.PendingItems.ToDictionary(i => i.RequestId);

        // Each request is looked up by its card number against every candidate
        // branch account until one of them finds it.
        foreach (var branch in work.Branches)
        {
            // Stops trying further branch accounts once every request has been located.
            if (remaining.Count == 0) break;

            // Iterates over a copy because items are removed from the map inside this loop.
            foreach (var item in remaining.Values.ToList())
            {
                ct.ThrowIfCancellationRequested();

                var lookup = new ProviderApprovalLookupRequest
                {
                    PortalUrl = work.PortalUrl,
                    UserName = branch.UserName,
                    Password = branch.Password,
                    CardNumber = item.CardNumber,
                    // Supplier-routing filter.
                    ServiceProviderCodes = item.ServiceProviderCodes
                };

                var result = await connector.GetApprovalStatusAsync(lookup, ct);
                summary.Queries++;

                // A failed lookup leaves the request in the map, so the next branch account still
                // tries it. Errors counts failed queries, not failed requests.
                if (!result.Succeeded)
                {
                    _logger.LogWarning(
                        "{Tag} Lookup error for request {RequestId} on account {Account}: {Error}",
                        LogTag, item.RequestId, branch.UserName, result.Error);
                    summary.Errors++;
                    continue;
                }

                if (!result.Found)
                {
                    // Not on this account; the next branch account may hold it.
                    continue;
                }

                // Located on a branch. Report a decision ONLY when it is
                // decisive; otherwise it is recorded as located-but-pending and
                // re-checked on the next cycle.
                remaining.Remove(item.RequestId);

                // The request is already out of the map here, so it is reported once per cycle
                // whether or not it is decisive.
                if (IsDecisive(result.Decision))
                {
                    await _resultHandler.OnDecisionAsync(item, result.BranchCode, result, ct);
                    summary.Decisions++;
                    _logger.LogInformation(
                        "{Tag} Request {RequestId} DECIDED on branch {Branch}: {Decision} (raw '{Raw}').",
                        LogTag, item.RequestId, result.BranchCode, result.Decision, result.RawStatus);
                }
                else
                {
                    await _resultHandler.OnLocatedPendingAsync(item, result.BranchCode, result, ct);
                    summary.LocatedPending++;
                    _logger.LogInformation(
                        "{Tag} Request {RequestId} located on branch {Branch} but not decisive (decision={Decision}, raw '{Raw}'); will re-check.",
                        LogTag, item.RequestId, result.BranchCode, result.Decision, result.RawStatus);
                }
            }
        }

        // This also counts requests whose every lookup failed, so NotFound and Errors can cover
        // the same request.
        if (remaining.Count > 0)
        {
            summary.NotFound += remaining.Count;
            _logger.LogInformation(
                "{Tag} Provider '{Provider}': {Count} request(s) not found on any branch this cycle.",
                LogTag, work.ProviderName, remaining.Count);
        }
    }

    /// <summary>
    /// Cancelled counts as final along with Approved and Rejected. Every other decision value is
    /// reported as located-but-pending.
    /// </summary>
    private static bool IsDecisive(ProviderApprovalDecision decision) =>
        decision is ProviderApprovalDecision.Approved
            or ProviderApprovalDecision.Rejected
            or ProviderApprovalDecision.Cancelled;
}

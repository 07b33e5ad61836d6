// The host's part, and no more: loads the module, hands in the two poll callbacks, files a helpdesk request
// and one approval request per card, polls the provider portal once and prints what came of it.
// Usage: dotnet run --project example -- PORTAL_URL USER PASSWORD CARD [CARD ...]
using Melteria.Masterdata.Enums;
using Melteria.RequestsPortal;
using Melteria.RequestsPortal.ApprovalRequests;
using Melteria.RequestsPortal.Args;
using Melteria.RequestsPortal.Enums;
using Melteria.RequestsPortal.ProviderConnectors;
using Melteria.RequestsPortal.ProviderConnectors.Polling;
using Melteria.RequestsPortal.Requests;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Modularity;

// The first three arguments are the portal URL, user name and password, and each argument after
// them is a card, so at least one card is required or the host exits with code 1.
if (args.Length < 4)
{
    Console.WriteLine("Usage: PORTAL_URL USER PASSWORD CARD [CARD ...]");
    return 1;
}

using var app = AbpApplicationFactory.Create<ExampleModule>(options =>
{
    options.Configuration.CommandLineArgs = ["--Abp:Telemetry:IsEnabled=false"];
    // This single ProviderPollWork instance is the object SubmittedApprovalsWorkProvider receives,
    // refills and returns, so every poll uses this URL and this one branch account.
    options.Services.AddSingleton(new ProviderPollWork
    {
        ProviderName = "Yodawy",
        PortalUrl = args[0],
        Branches = [new ProviderBranchAccount { UserName = args[1], Password = args[2] }]
    });
});
app.Initialize();
var services = app.ServiceProvider;

var requests = services.GetRequiredService<IRequestManager>();
var helpdesk = RequestEntity.Create(new CreateRequestArgs
{
    Id = Guid.NewGuid(),
    Title = "Portal lookups for today's approvals",
    Description = "Check the insurer's portal for the pending approvals",
    Requester = new IdNameArgs { Id = Guid.NewGuid(), Name = "Reception" },
    Branch = new IdNameArgs { Id = Guid.NewGuid(), Name = "Cairo" },
    Priority = Priority.Medium
});
// The helpdesk request is stored, commented on and closed in that order, and the line printed
// after it shows the status, comment count and log the manager left on the entity.
await requests.CreateAsync(helpdesk);
await requests.AddComment(helpdesk.Id, "Polling the portal now", helpdesk.Requester.Id, "Reception");
await requests.ClosedRequest(helpdesk, helpdesk.Requester.Id);
Console.WriteLine($"Helpdesk request '{helpdesk.Title}': {helpdesk.Status}, " +
                  $"{helpdesk.Comments.Count} comment(s), log: {string.Join(" / ", helpdesk.Logs.Select(l => l.ActionDescription))}");

var approvals = services.GetRequiredService<IApprovalRequestManager>();
var repository = services.GetRequiredService<IRepository<ApprovalRequestEntity, Guid>>();
foreach (var card in args[3..])
{
    // PatientId keeps only the card's letters and digits, so card 12-34/56 gives 123456, while the
    // full card stays as PolicyNumber, which the worklist later sends to the portal as the card
    // number.
    var create = new CreateApprovalRequestArgs
    {
        Id = Guid.NewGuid(),
        PatientName = "Patient " + card,
        PatientId = new string(card.Where(char.IsLetterOrDigit).ToArray()),
        InsuranceProviderId = Guid.NewGuid(),
        InsuranceProviderName = "Yodawy",
        PolicyNumber = card,
        ReferringPhysicianId = Guid.NewGuid(),
        ReferringPhysicianName = "Dr. Samir",
        VisitType = ApprovalVisitTypeEnum.Outpatient,
        Priority = Priority.High,
        RequestDate = DateTime.UtcNow,
        CreatorId = "reception",
        CreatorName = "Reception"
    };
    // A card that fails validation is reported and skipped: it is never stored, so it is not
    // polled and is not listed at the end.
    var validation = await approvals.ValidateApprovalRequestAsync(create);
    if (validation.IsFailed)
    {
        Console.WriteLine($"Card {card}: {string.Join("; ", validation.Errors.Select(e => e.Message))}");
        continue;
    }

    var approval = ApprovalRequestEntity.Create(create);
    // SubmittedApprovalsWorkProvider puts only requests with status Submitted on the worklist, so
    // this has to happen before the poll for the card to be looked up.
    approval.SubmitForApproval(Guid.NewGuid(), "Reception", DateTime.UtcNow);
    await repository.InsertAsync(approval);
}

// One poll cycle only: a request still pending on the portal stays Submitted and is checked again
// only by another call.
var summary = await services.GetRequiredService<ProviderApprovalPollService>().RunOnceAsync();
Console.WriteLine($"Poll: queries={summary.Queries} decisions={summary.Decisions} locatedPending={summary.LocatedPending} " +
                  $"notFound={summary.NotFound} errors={summary.Errors} skippedNoConnector={summary.ProvidersSkippedNoConnector}");

// The repository's own order is not defined, so ordering by CreationTime lists the requests in the
// order they were built.
foreach (var approval in (await repository.GetQueryableAsync()).OrderBy(a => a.CreationTime))
{
    Console.WriteLine($"Card {approval.InsuranceInfo.PolicyNumber}: {approval.Status}");
    foreach (var log in approval.AuditLogs)
    {
        Console.WriteLine($"  {log.PreviousStatus} -> {log.NewStatus}: {log.ActionDescription}");
    }
}

return 0;

/// <summary>
/// Pulls in the domain module and plugs in the host's two poll callbacks, the worklist source and
/// the result handler.
/// </summary>
[DependsOn(typeof(RequestsPortalDomainModule))]
public class ExampleModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddTransient<IApprovalPollWorkProvider, SubmittedApprovalsWorkProvider>();
        context.Services.AddTransient<IApprovalPollResultHandler, ApplyDecisionHandler>();
    }
}

/// <summary>
/// The worklist: every Submitted approval request, its policy number as the card number, for the portal and
/// branch account given on the command line.
/// </summary>
public class SubmittedApprovalsWorkProvider(IRepository<ApprovalRequestEntity, Guid> repository, ProviderPollWork portal)
    : IApprovalPollWorkProvider
{
    /// <summary>
    /// Each call reads the Submitted requests afresh and replaces PendingItems on the shared portal
    /// object, so a request whose status has moved on drops out; the result is always a one-item
    /// list. A request with no PolicyNumber gets a null CardNumber.
    /// </summary>
    public async Task<List<ProviderPollWork>> GetPendingWorkAsync(CancellationToken cancellationToken = default)
    {
        var submitted = (await repository.GetQueryableAsync()).Where(a => a.Status == ApprovalStatusEnum.Submitted);
        portal.PendingItems = submitted
            .Select(a => new PendingApprovalItem { RequestId = a.Id, CardNumber = a.InsuranceInfo.PolicyNumber })
            .ToList();
        return [portal];
    }
}

/// <summary>Applies a portal decision to the approval request through its own methods.</summary>
public class ApplyDecisionHandler(IRepository<ApprovalRequestEntity, Guid> repository) : IApprovalPollResultHandler
{
    /// <summary>
    /// Loads the request by id, and the repository throws if it is gone. It then applies the
    /// decision and writes the request back with UpdateAsync.
    /// </summary>
    public async Task OnDecisionAsync(PendingApprovalItem item, string branchCode, ProviderApprovalLookupResult result,
        CancellationToken cancellationToken = default)
    {
        var approval = await repository.GetAsync(item.RequestId, cancellationToken);
        var portalRequest = $"Portal request {result.RequestNumber} on branch {branchCode}";
        // Approved maps to Approve and Rejected to Reject. Any other decision, Cancelled included,
        // goes to Cancel.
        switch (result.Decision)
        {
            case ProviderApprovalDecision.Approved:
                // A null or past ValidTo gives no expiry date; for example, a ValidTo of yesterday
                // gives null. The co-payment is passed as PatientValue and InsuranceValue is left
                // null.
                approval.Approve(new ApproveApprovalRequestArgs
                {
                    ApproverId = Guid.Empty,
                    ApproverName = "Yodawy portal",
                    ApprovalTime = DateTime.UtcNow,
                    ApprovalExpiryDate = result.ValidTo > DateTime.UtcNow ? result.ValidTo : null,
                    PatientValue = result.CoPayment,
                    ApprovalNotes = $"{portalRequest}, approval {result.ApprovalNumber}"
                });
                break;
            case ProviderApprovalDecision.Rejected:
                approval.Reject(result.RawStatus!, portalRequest, "yodawy", "Yodawy portal");
                break;
            default:
                approval.Cancel(result.RawStatus!, portalRequest, "yodawy", "Yodawy portal");
                break;
        }

        await repository.UpdateAsync(approval, cancellationToken: cancellationToken);
    }

    /// <summary>
    /// Changes nothing, so the request stays Submitted and is on the worklist again in the next
    /// cycle.
    /// </summary>
    public Task OnLocatedPendingAsync(PendingApprovalItem item, string branchCode, ProviderApprovalLookupResult result,
        CancellationToken cancellationToken = default)
    {
        Console.WriteLine($"Card {item.CardNumber}: found on branch {branchCode} as {result.RequestNumber}, " +
                          $"still '{result.RawStatus}'; checked again next cycle.");
        return Task.CompletedTask;
    }
}

/*
 * Exercises IRequestManager end to end: create, get and delete, filtered queries, full updates,
 * status changes and their log entries, comments and attachments. Args<T> fills any
 * CreateRequestArgs subtype with the same defaults, so plain and escalation requests share one
 * builder. CreateAsync builds the entity, passes it to the manager and unwraps the result. Every
 * request uses one static requester id, which lets tests check log creator ids. The query test
 * scopes by a fresh branch id so that requests made by other tests in the shared store are left
 * out.
 */
using Melteria.Masterdata.Enums;
using Melteria.RequestsPortal.Args;
using Melteria.RequestsPortal.Enums;
using Melteria.RequestsPortal.Requests;
using Xunit;

namespace Melteria.RequestsPortal.Domain.Tests;

public class RequestTests : IClassFixture<PortalApplication>
{
    /// <summary>
    /// Static, so every request made in this class has the same requester. The log test expects
    /// this id as the creator of every log entry, even when a different modifier makes the change.
    /// </summary>
    private static readonly Guid RequesterId = Guid.NewGuid();
    private readonly IRequestManager _manager;

    public RequestTests(PortalApplication app)
    {
        _manager = app.Get<IRequestManager>();
    }

    /// <summary>
    /// The payload's status is InReview, which the request keeps. Its first log entry still records
    /// New.
    /// </summary>
    private static T Args<T>(Guid branchId, string title = "Printer broken", string requester = "Ann",
        Priority priority = Priority.Medium, RequestTypeEnum type = default) where T : CreateRequestArgs, new() => new()
    {
        Id = Guid.NewGuid(),
        Title = title,
        Description = "The printer on floor 2 jams",
        Requester = new IdNameArgs { Id = RequesterId, Name = requester },
        Branch = new IdNameArgs { Id = branchId, Name = "Cairo" },
        RequestType = type,
        Status = RequestStatusEnum.InReview,
        Priority = priority,
        AttachedFiles = [new IdNameArgs { Id = Guid.NewGuid(), Name = "photo.png" }]
    };

    /// <summary>
    /// Fails the test at .Value if the manager refuses the create.
    /// </summary>
    private async Task<RequestEntity> CreateAsync(CreateRequestArgs args) =>
        (await _manager.CreateAsync(RequestEntity.Create(args))).Value;

    [Fact]
    public async Task Create_get_and_delete_a_request()
    {
        var args = Args<CreateRequestArgs>(Guid.NewGuid());
        var created = await _manager.CreateAsync(RequestEntity.Create(args));
        Assert.True(created.IsSuccess);

        var fetched = (await _manager.GetAsync(args.Id)).Value;
        Assert.Equal("Printer broken", fetched.Title);
        Assert.Equal(RequestStatusEnum.InReview, fetched.Status);
        Assert.Equal(args.Id, Assert.Single(fetched.AttachedFiles).RequestId);
        var log = Assert.Single(fetched.Logs);
        Assert.Equal((RequestStatusEnum.New, RequestLogActionEnum.NewOpenedRequest, RequesterId),
            (log.Status, log.Action, log.CreatorId));

        // Once deleted, the id no longer resolves. The same payload can then be created again, but
        // a second create with that id fails.
        Assert.True((await _manager.DeleteAsync(args.Id)).IsSuccess);
        Assert.True((await _manager.GetAsync(args.Id)).IsFailed);
        Assert.True((await _manager.CreateAsync(RequestEntity.Create(args))).IsSuccess);
        Assert.True((await _manager.CreateAsync(RequestEntity.Create(args))).IsFailed);
    }

    [Fact]
    public async Task Deleting_an_unknown_request_fails_with_the_localized_text()
    {
        var id = Guid.NewGuid();
        // Deleting an unknown id returns a failed result rather than throwing. Its single message
        // is localized text that includes the id, not an error code.
        var result = await _manager.DeleteAsync(id);

        var message = Assert.Single(result.Errors).Message;
        Assert.Contains(id.ToString(), message);
        Assert.StartsWith("Request", message);
        Assert.DoesNotContain("ErrorCode", message);
    }

    [Fact]
    public async Task An_escalated_request_is_created_escalated()
    {
        var args = Args<CreateRequestEsclationArgs>(Guid.NewGuid());
        args.esclationValueObjectArgs = new EsclationValueObjectArgs { Id = Guid.NewGuid(), Name = "IT manager" };

        // CreateEsclation starts the request as Escalated. It stores the escalation target, and
        // the first log entry is Escalated rather than New.
        var request = (await _manager.CreateAsync(RequestEntity.CreateEsclation(args))).Value;

        Assert.Equal(RequestStatusEnum.Escalated, request.Status);
        Assert.Equal("IT manager", request.EscalatedTo!.Name);
        Assert.Equal(RequestStatusEnum.Escalated, Assert.Single(request.Logs).Status);
    }

    [Fact]
    public async Task The_filtered_query_applies_each_filter()
    {
        var branch = Guid.NewGuid();
        // The padded, mixed-case title lets a later filter show that title matching trims and
        // ignores case.
        var printer = await CreateAsync(Args<CreateRequestArgs>(branch, title: "  Printer JAM "));
        var network = await CreateAsync(Args<CreateRequestArgs>(branch, title: "Network down", requester: "Bob",
            priority: Priority.Urgent, type: (RequestTypeEnum)1));
        // A null modifier is accepted when closing.
        await _manager.ClosedRequest(network, null);
        // This request is in another branch, so the branch filter keeps it out of every query.
        await CreateAsync(Args<CreateRequestArgs>(Guid.NewGuid()));

        async Task<Guid[]> Query(RequestCreateFilteredQueryArgs args)
        {
            // Every query is restricted to this test's branch, so requests from other tests never
            // appear.
            args.BranchId = branch;
            return (await _manager.CreateFilteredQuery(args)).Value.Select(r => r.Id).OrderBy(id => id).ToArray();
        }

        var both = new[] { printer.Id, network.Id }.OrderBy(id => id).ToArray();
        Assert.Equal(both, await Query(new RequestCreateFilteredQueryArgs()));
        Assert.Equal([network.Id], await Query(new RequestCreateFilteredQueryArgs { requestStatus = RequestStatusEnum.Closed }));
        Assert.Equal([network.Id], await Query(new RequestCreateFilteredQueryArgs { RequestType = (RequestTypeEnum)1 }));
        Assert.Equal([printer.Id], await Query(new RequestCreateFilteredQueryArgs { Title = " printer jam" }));
        // The requester filter matches part of a name: "Bo" finds Bob.
        Assert.Equal([network.Id], await Query(new RequestCreateFilteredQueryArgs { Requester = "Bo" }));
        Assert.Equal([printer.Id], await Query(new RequestCreateFilteredQueryArgs { Priority = Priority.Medium }));
    }

    [Fact]
    public async Task Update_and_escalation_update_replace_the_request_details()
    {
        var request = await CreateAsync(Args<CreateRequestArgs>(Guid.NewGuid()));
        var otherRequest = Guid.NewGuid();
        var update = new UpdateEsclationRequestArgs
        {
            Title = "Scanner broken",
            Description = "Replaced",
            Requester = new IdNameArgs { Id = Guid.NewGuid(), Name = "Carl" },
            Branch = new IdNameArgs { Id = Guid.NewGuid(), Name = "Giza" },
            Status = RequestStatusEnum.Solved,
            Priority = Priority.High,
            RequestHandlers = [new RequestHandlerArgs { RequestId = otherRequest, HandlerId = Guid.NewGuid(), Name = "Desk", HandlerName = "Dina" }],
            AttachedFiles = [new IdNameArgs { Id = Guid.NewGuid(), Name = "scan.pdf" }],
            esclationValueObjectArgs = new EsclationValueObjectArgs { Id = Guid.NewGuid(), Name = "Head office" }
        };

        // Update sets the details from the arguments. Attached files get this request's id. The
        // handler's RequestId from the arguments is stored as RequestTypeId. EscalatedTo is
        // cleared even though the arguments carry an escalation.
        var updated = (await _manager.Update(request, update)).Value;
        Assert.Equal(("Scanner broken", RequestStatusEnum.Solved, Priority.High, "Carl", "Giza"),
            (updated.Title, updated.Status, updated.Priority, updated.Requester.Name, updated.Branch!.Name));
        Assert.Equal((request.Id, "scan.pdf"), (updated.AttachedFiles.Single().RequestId, updated.AttachedFiles.Single().FileName));
        Assert.Equal(otherRequest, Assert.Single(updated.RequestHandlers).RequestTypeId);
        Assert.Null(updated.EscalatedTo);

        // UpdateEsclation applies the same arguments but also sets the escalation target.
        var escalated = (await _manager.UpdateEsclation(request, update)).Value;
        Assert.Equal("Head office", escalated.EscalatedTo!.Name);

        update.RequestHandlers = null;
        // Null handlers in the arguments leave RequestHandlers null rather than empty.
        Assert.Null((await _manager.Update(request, update)).Value.RequestHandlers);
    }

    [Fact]
    public async Task Status_changes_write_log_entries_and_other_changes_do_not()
    {
        var request = await CreateAsync(Args<CreateRequestArgs>(Guid.NewGuid()));
        var modifier = Guid.NewGuid();

        // Closing sets the status, the last modifier and the closing date. Reopening returns the
        // request to InReview and clears the closing date.
        Assert.Equal(RequestStatusEnum.Closed, (await _manager.ClosedRequest(request, modifier)).Value.Status);
        Assert.Equal(modifier, request.LastModifierId);
        Assert.NotNull(request.ClosingDate);
        Assert.Equal(RequestStatusEnum.InReview, (await _manager.ReOpenedRequest(request, modifier)).Value.Status);
        Assert.Null(request.ClosingDate);
        Assert.Equal(RequestStatusEnum.Solved, (await _manager.SolvedRequest(request, modifier)).Value.Status);
        Assert.Equal(RequestStatusEnum.InPogress, (await _manager.InProgressRequest(request, modifier)).Value.Status);

        // Priority, rating and escalation changes are saved, as the reload shows, but add no log
        // entries. Escalating does not change the status, which stays InPogress.
        await _manager.ChangePriorityRequest(request, Priority.Urgent, modifier);
        await _manager.RateCommentRequest(request, (Rating)5, "Quick fix", modifier);
        await _manager.EsclationRequest(request, default, Guid.NewGuid(), "Regional IT", modifier);

        var stored = (await _manager.GetAsync(request.Id)).Value;
        Assert.Equal((Priority.Urgent, (Rating?)(Rating)5, "Quick fix", "Regional IT"),
            (stored.Priority, stored.Rating, stored.RatingComment, stored.EscalatedTo!.Name));
        Assert.Equal(RequestStatusEnum.InPogress, stored.Status);
        Assert.Null(stored.ClosingDate);

        // Log entries come back in creation order, one for creation and one per status change. The
        // creator of each entry is the requester, not the modifier.
        var logs = await _manager.GetRequestLogs(request.Id);
        Assert.Equal(
            [RequestStatusEnum.New, RequestStatusEnum.Closed, RequestStatusEnum.InReview, RequestStatusEnum.Solved, RequestStatusEnum.InPogress],
            logs.Select(l => l.Status));
        Assert.Equal(
            ["Request created", "Request closed", "Request reopened", "Request solved", "Request inprogress"],
            logs.Select(l => l.ActionDescription));
        Assert.Equal(
            [RequestLogActionEnum.NewOpenedRequest, RequestLogActionEnum.Closed, RequestLogActionEnum.ReOpened, RequestLogActionEnum.Solved, RequestLogActionEnum.InProgress],
            logs.Select(l => l.Action));
        Assert.All(logs, l => Assert.Equal(RequesterId, l.CreatorId));
    }

    [Fact]
    public async Task Comments_and_attachments()
    {
        var request = await CreateAsync(Args<CreateRequestArgs>(Guid.NewGuid()));
        var author = Guid.NewGuid();

        // A comment records its text, author and request id. Comments are listed in the order
        // added, and a comment on an unknown request fails.
        var first = await _manager.AddComment(request.Id, "Looking into it", author, "Dina");
        Assert.Equal(("Looking into it", author, request.Id), (first.Value.Text, first.Value.CreatorId, first.Value.RequestId));
        await _manager.AddComment(request.Id, "Fixed", author, "Dina");
        Assert.Equal(["Looking into it", "Fixed"], (await _manager.GetRequestComments(request.Id)).Select(c => c.Text));
        Assert.True((await _manager.AddComment(Guid.NewGuid(), "Lost", author, "Dina")).IsFailed);

        Assert.Equal("photo.png", Assert.Single(await _manager.GetRequestAttachments(request.Id)).FileName);
        // Removing attachments blanks the stored entry instead of deleting it. One entry remains
        // with an empty file name and Guid.Empty, and the call returns true.
        Assert.True(await _manager.RemoveAttachmentsValueObjectAsync(request.Id));
        var blanked = Assert.Single(await _manager.GetRequestAttachments(request.Id));
        Assert.Equal((string.Empty, Guid.Empty), (blanked.FileName, blanked.FileId));

        var bare = Args<CreateRequestArgs>(Guid.NewGuid());
        // With no files at creation there is nothing to remove, so the call returns false.
        bare.AttachedFiles = null;
        await CreateAsync(bare);
        Assert.Empty(await _manager.GetRequestAttachments(bare.Id));
        Assert.False(await _manager.RemoveAttachmentsValueObjectAsync(bare.Id));
    }
}

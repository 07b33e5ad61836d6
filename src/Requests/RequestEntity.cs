/*
 * Defines the request aggregate root: a tenant-scoped, fully audited entity holding requester,
 * branch, handlers, attachments, a status log and comments. There are two factories, one for
 * ordinary requests and one that starts already escalated. Each factory maps its argument object
 * and writes an opening log entry before returning. Logs and comments sit in private lists exposed
 * only as read-only views, so changes go through AddLog and AddComment. The query helpers filter
 * these collections by request id and return new lists.
 */
using Melteria.Masterdata.Enums;
using Melteria.RequestsPortal.Args;
using Melteria.RequestsPortal.Enums;
using Volo.Abp.Domain.Entities.Auditing;
using Volo.Abp.MultiTenancy;

namespace Melteria.RequestsPortal.Requests;

public class RequestEntity : FullAuditedAggregateRoot<Guid>, IMultiTenant
{
    public Guid? TenantId { get; internal set; }
    public string Title { get; set; }
    public string Description { get; internal set; }
    public UserValueObject Requester { get; internal set; }
    public RequestBranchValueObject? Branch { get; internal set; }
    public RequestTypeEnum RequestType { get; internal set; }
    public RequestStatusEnum Status { get; internal set; }
    public Priority Priority { get; internal set; }
    public Rating? Rating { get; internal set; }
    public string? RatingComment { get; internal set; }
    public DateTime? ClosingDate { get; set; }
    public EscalateValueObject? EscalatedTo { get; internal set; }
    public ICollection<HandlerValueObject> RequestHandlers { get; internal set; } = new List<HandlerValueObject>();
    public ICollection<RequestAttachmentFileValueObject> AttachedFiles { get; internal set; } = new List<RequestAttachmentFileValueObject>();

    /// <summary>
    /// These are the backing lists for Logs and Comments. AsReadOnly wraps the live list, so
    /// callers see later additions but cannot add or remove items themselves.
    /// </summary>
    private List<RequestLogValueObject> _logs = new();
    private List<CommentValueObject> _comments = new();
    public IReadOnlyCollection<RequestLogValueObject> Logs => _logs.AsReadOnly();
    public IReadOnlyCollection<CommentValueObject> Comments => _comments.AsReadOnly();
    private RequestEntity(Guid id) : base(id) { }
    public static RequestEntity Create(CreateRequestArgs args)
    {
        // AttachedFiles falls back to an empty list when args has none, and each file gets this
        // request's id. RequestHandlers is mapped only when args carries a list.
        var request = new RequestEntity(id: args.Id)
        {
            Requester = UserValueObject.Create(args.Requester.Id, args.Requester.Name, string.Empty, string.Empty, false),
            Branch = RequestBranchValueObject.Create(args.Branch.Id, args.Branch.Name),
            Title = args.Title,
            Priority = args.Priority,
            Description = args.Description,
            RequestType = args.RequestType,
            Status = args.Status,
            Rating = args.Rating,
            RatingComment = args.RatingComment,
            RequestHandlers = args.RequestHandlers?.Select(x => HandlerValueObject.Create(x.RequestId, x.HandlerId, x.Name, x.Type, x.HandlerName)).ToList(),
            AttachedFiles = args.AttachedFiles?.Select(x => RequestAttachmentFileValueObject.Create(args.Id, x.Id, x.Name)).ToList() ?? [],
            ClosingDate = args.ClosingDate
        };
        // The opening entry records status New and names the requester as creator, using the
        // current UTC time. It does not depend on the Status passed in args.
        request.AddLog(
            RequestLogValueObject.Create(
                new CreateRequestLogArgs {
                    RequestId = args.Id,
                    Status = RequestStatusEnum.New,
                    CreatorId = args.Requester.Id,
                    CreatorName = args.Requester.Name,
                    CreationTime = DateTime.UtcNow,
                    Action=RequestLogActionEnum.NewOpenedRequest,
                    ActionDescription = "Request created"
                }
            )
        );
        return request;
    }

    /// <summary>
    /// Uses the same mapping as Create, but the status is fixed to Escalated and EscalatedTo is
    /// built from the escalation arguments. The opening log entry also carries Escalated status,
    /// with the NewOpenedRequest action.
    /// </summary>
    public static RequestEntity CreateEsclation(CreateRequestEsclationArgs args)
    {
        var request = new RequestEntity(id: args.Id)
        {
            Requester = UserValueObject.Create(args.Requester.Id, args.Requester.Name, string.Empty, string.Empty, false),
            Branch = RequestBranchValueObject.Create(args.Branch.Id, args.Branch.Name),
            Title = args.Title,
            Priority = args.Priority,
            Description = args.Description,
            RequestType = args.RequestType,
            Status = RequestStatusEnum.Escalated,
            Rating = args.Rating,
            EscalatedTo= EscalateValueObject.Create(args.esclationValueObjectArgs.Id, args.esclationValueObjectArgs.Name, args.esclationValueObjectArgs.Type),
            RatingComment = args.RatingComment,
            RequestHandlers = args.RequestHandlers?.Select(x => HandlerValueObject.Create(x.RequestId, x.HandlerId, x.Name, x.Type, x.HandlerName)).ToList(),
            AttachedFiles = args.AttachedFiles?.Select(x => RequestAttachmentFileValueObject.Create(args.Id, x.Id, x.Name)).ToList() ?? [],
            ClosingDate= args.ClosingDate
         };
        request.AddLog(
            RequestLogValueObject.Create(
                new CreateRequestLogArgs {
                    RequestId = args.Id,
                    Status = RequestStatusEnum.Escalated,
                    CreatorId = args.Requester.Id,
                    CreatorName = args.Requester.Name,
                    CreationTime = DateTime.UtcNow,
                    Action = RequestLogActionEnum.NewOpenedRequest,
                    ActionDescription = "Request created"
                }
            )
        );
        return request;
    }

    /// <summary>
    /// Because it is internal, only code in this assembly can append history. Nothing here removes
    /// or reorders entries, so list order is insertion order.
    /// </summary>
    internal void AddLog(RequestLogValueObject log)
    {
        _logs.Add(log);
    }

    /// <summary>
    /// Filters on each entry's own RequestId, then copies the matches into a new list. The result
    /// therefore does not change when more logs are added later.
    /// </summary>
    public IReadOnlyCollection<RequestLogValueObject> GetLogsByRequestId(Guid requestId)
    {
        return _logs
            .Where(log => log.RequestId == requestId)
            .ToList()
            .AsReadOnly();
    }
    /// <summary>
    /// Returns a new mutable list, so changes to it leave AttachedFiles untouched.
    /// </summary>
    public List<RequestAttachmentFileValueObject> GetAttachedFilesByRequestId(Guid requestId)
    {
        return AttachedFiles
            .Where(x => x.RequestId == requestId).ToList();
    }

    /// <summary>
    /// The comment is bound to this aggregate's Id and stamped with the current UTC time, so
    /// callers cannot supply their own timestamp.
    /// </summary>
    public void AddComment(string text, Guid creatorId, string creatorName)
    {
        var comment = CommentValueObject.Create(
            requestId: Id,  // RequestId
            text: text,
            creatorId: creatorId,
            creatorName: creatorName,
            creationTime: DateTime.UtcNow
        );

        _comments.Add(comment);
    }
    /// <summary>
    /// Sorted by CreationTime, oldest first. Comments with equal times keep insertion order,
    /// because OrderBy is a stable sort.
    /// </summary>
    public IReadOnlyCollection<CommentValueObject> GetCommentsByRequestId(Guid requestId)
    {
        return _comments
            .Where(c => c.RequestId == requestId)
            .OrderBy(c => c.CreationTime) 
            .ToList()
            .AsReadOnly();
    }

}

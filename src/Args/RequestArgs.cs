/*
 * Input bags for helpdesk requests. The update args are the base, create adds only an Id, and each
 * escalation variant adds one escalation reference; the handler, filter and log args stand alone.
 */
using Melteria.Masterdata.Enums;
using Melteria.RequestsPortal.Enums;

namespace Melteria.RequestsPortal.Args;

/// <summary>
/// A reference by id and name: the requester, the branch or an attached file of a request.
/// </summary>
public class IdNameArgs
{
    public Guid Id { get; set; }
    public string Name { get; set; }
}

/// <summary>
/// Name and HandlerName are two separate strings beside HandlerId. HandlerTypeEnum declares no
/// members, so Type is 0 unless set.
/// </summary>
public class RequestHandlerArgs
{
    public Guid RequestId { get; set; }
    public Guid HandlerId { get; set; }
    public string Name { get; set; }
    public HandlerTypeEnum Type { get; set; }
    public string HandlerName { get; set; }
}

public class EsclationValueObjectArgs
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public EscalationTypeEnum Type { get; set; }
}

/// <summary>
/// RequestTypeEnum and Rating declare no members, so RequestType is 0 and Rating is null unless
/// set.
/// </summary>
public class UpdateeRequestArgs
{
    public string Title { get; set; }
    public string Description { get; set; }
    public IdNameArgs Requester { get; set; }
    public IdNameArgs Branch { get; set; }
    public RequestTypeEnum RequestType { get; set; }
    public RequestStatusEnum Status { get; set; }
    public Priority Priority { get; set; }
    public Rating? Rating { get; set; }
    public string? RatingComment { get; set; }
    public DateTime? ClosingDate { get; set; }
    public List<RequestHandlerArgs>? RequestHandlers { get; set; }
    public List<IdNameArgs>? AttachedFiles { get; set; }
}

public class UpdateEsclationRequestArgs : UpdateeRequestArgs
{
    public EsclationValueObjectArgs esclationValueObjectArgs { get; set; }
}

/// <summary>
/// The example host sets Title, Description, Requester, Branch and Priority, and leaves the lists
/// null.
/// </summary>
public class CreateRequestArgs : UpdateeRequestArgs
{
    public Guid Id { get; set; }
}

public class CreateRequestEsclationArgs : CreateRequestArgs
{
    public EsclationValueObjectArgs esclationValueObjectArgs { get; set; }
}

public class RequestCreateFilteredQueryArgs
{
    public RequestStatusEnum? requestStatus { get; set; }
    public Guid? BranchId { get; set; }
    public RequestTypeEnum? RequestType { get; set; }
    public string? Title { get; set; }
    public string? Requester { get; set; }
    public Priority? Priority { get; set; }
}

/// <summary>
/// CreatorId is a Guid here, unlike the string in CreateApprovalRequestLogArgs; ActionDescription
/// is optional.
/// </summary>
public class CreateRequestLogArgs
{
    public Guid RequestId { get; set; }
    public RequestStatusEnum Status { get; set; }
    public RequestLogActionEnum Action { get; set; }
    public string? ActionDescription { get; set; }
    public Guid CreatorId { get; set; }
    public string CreatorName { get; set; }
    public DateTime CreationTime { get; set; }
}

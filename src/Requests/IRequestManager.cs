/*
 * Declares domain operations on request entities: create, fetch, delete, filtered querying, field
 * and escalation updates, and status transitions such as close, reopen, solve and in progress. It
 * also declares reads and writes of logs, attachments and comments. Most members report failure
 * through a FluentResults Result, while the log, attachment and comment getters return plain lists
 * and attachment removal returns a bool.
 */
using FluentResults;
using Melteria.Masterdata.Enums;
using Melteria.RequestsPortal.Args;
using Melteria.RequestsPortal.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;

namespace Melteria.RequestsPortal.Requests;

public interface IRequestManager : IDomainService
{
    Task<Result<RequestEntity>> CreateAsync(RequestEntity entity);
    Task<Result> DeleteAsync(Guid id);
    Task<Result<RequestEntity>> GetAsync(Guid id);
    /// <summary>
    /// Returns an IQueryable instead of loaded rows, so the caller chooses when the query runs and
    /// can compose further filters first.
    /// </summary>
    Task<Result<IQueryable<RequestEntity>>> CreateFilteredQuery(RequestCreateFilteredQueryArgs args);
    Task<Result<RequestEntity>> Update(RequestEntity entity, UpdateeRequestArgs input);
    Task<Result<RequestEntity>> UpdateEsclation(RequestEntity entity, UpdateEsclationRequestArgs input);
    /// <summary>
    /// Each transition takes an entity the caller has already loaded, plus a modifier id that may
    /// be null.
    /// </summary>
    Task<Result<RequestEntity>> ClosedRequest(RequestEntity entity, Guid? ModefiedBy);
    Task<Result<RequestEntity>> ReOpenedRequest(RequestEntity entity, Guid? ModefiedBy);
    Task<Result<RequestEntity>> SolvedRequest(RequestEntity entity, Guid? ModefiedBy);
    Task<Result<RequestEntity>> ChangePriorityRequest(RequestEntity entity, Priority Priority, Guid? ModefiedBy);
    Task<Result<RequestEntity>> RateCommentRequest(RequestEntity entity, Enums.Rating rate,string comment,Guid? ModefiedBy);

    Task<List<RequestLogValueObject>> GetRequestLogs(Guid id);
    Task<List<RequestAttachmentFileValueObject>> GetRequestAttachments(Guid id);
    Task<Result<RequestEntity>> InProgressRequest(RequestEntity entity, Guid? ModefiedBy);
    Task<List<CommentValueObject>> GetRequestComments(Guid requestId);
    /// <summary>
    /// Takes the request id, not an entity, and the creator's id and name, and yields the stored
    /// comment wrapped in a Result.
    /// </summary>
    Task<Result<CommentValueObject>> AddComment(Guid requestId, string text, Guid creatorId, string creatorName);

    Task<bool> RemoveAttachmentsValueObjectAsync(Guid requestId);
    Task<Result<RequestEntity>> EsclationRequest(RequestEntity entity, EscalationTypeEnum Type,Guid EsclationToId, string EsclationToName,Guid? ModefiedBy);
}

/*
 * Domain service that creates, reads, filters, updates and deletes request entities through the
 * injected repository, and moves them between statuses. Most write methods change the passed
 * entity in place, stamp LastModificationTime with UTC now, call Repository.UpdateAsync and wrap
 * the result in a FluentResults Result. Status changes (closed, reopened, solved, in progress)
 * also append a log entry to the entity, while priority, rating and escalation changes do not.
 * Create, get and comment operations catch exceptions and return them as failed results, so
 * callers check the Result rather than catching.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Melteria.Masterdata.Enums;
using Melteria.RequestsPortal.Args;
using Melteria.RequestsPortal.Enums;
using Melteria.RequestsPortal.Localization;
using Microsoft.Extensions.Localization;
using Volo.Abp.Domain.Repositories;
using FluentResults;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Services;
namespace Melteria.RequestsPortal.Requests;

public class RequestManager : DomainService, IRequestManager, ITransientDependency
{
    private readonly IRequestRepository Repository;
    /// <summary>
    /// Used only to build the localized not-found message for the "ErrorCode:RequestsPortal:411"
    /// key, with the entity word and the id as arguments.
    /// </summary>
    private IStringLocalizer<RequestsPortalResource> Localizer;
    public RequestManager(IStringLocalizer<RequestsPortalResource> localizer, IRequestRepository repository)
    {
        Repository = repository;
        Localizer = localizer;
    }

    /// <summary>
    /// Blanks each attachment's FileName and FileId in place rather than removing the entries, then
    /// saves. Returns true only when the request had at least one attachment and all of them read
    /// blank after the update; a null entity, a null list or an empty list gives false with nothing
    /// saved.
    /// </summary>
    public async Task<bool> RemoveAttachmentsValueObjectAsync(Guid requestId)
    {
        var entity = await Repository.GetAsync(requestId);
        if (entity is not null && entity.AttachedFiles is not null && entity.AttachedFiles.Any())
        {
            foreach (var attachment in entity.AttachedFiles)
            {
                attachment.FileName = string.Empty;
                attachment.FileId = Guid.Empty;
            }
            await Repository.UpdateAsync(entity);
            return entity.AttachedFiles.All(a => a.FileName == string.Empty && a.FileId == Guid.Empty);
        }
        return false;
    }

    public async Task<Result<RequestEntity>> CreateAsync(RequestEntity entity)
    {
        try
        {
            // autoSave: true flushes the insert at once, so database errors are raised inside this
            // try and come back as Result.Fail carrying the exception message.
            var createdEntity = await Repository.InsertAsync(entity, autoSave: true);
            return Result.Ok(createdEntity);
        }
        catch (Exception e)
        {
            return Result.Fail(e.Message);
        }
    }

    public async Task<Result> DeleteAsync(Guid id)
    {
        // The existence check comes first so that a missing id yields a localized failure result
        // instead of reaching the repository delete.
        var exists = await Repository.AnyAsync(a => a.Id == id);
        if (!exists) return Result.Fail(Localizer["ErrorCode:RequestsPortal:411", "Request ", id]);
        await Repository.DeleteAsync(id);
        return Result.Ok();
    }
    /// <summary>
    /// Result wrapper over CreateFilteredQueryAsync that always returns Ok; the query is only built
    /// here, not executed.
    /// </summary>
    public async Task<Result<IQueryable<RequestEntity>>> CreateFilteredQuery(RequestCreateFilteredQueryArgs args)
    {
        return Result.Ok(await CreateFilteredQueryAsync(args));
    }

    /// <summary>
    /// Starts from the full repository queryable and adds one Where per filter that is set, so all
    /// given filters combine with AND and an args object with nothing set returns every request.
    /// </summary>
    public async Task<IQueryable<RequestEntity>> CreateFilteredQueryAsync(RequestCreateFilteredQueryArgs args)
    {
        var queryable = await Repository.GetQueryableAsync();

        if (args.requestStatus.HasValue)
        {
            queryable = queryable.Where(x => x.Status == args.requestStatus);
        }

        if (args.BranchId.HasValue)
        {
            // The null check keeps requests without a branch out of the match instead of
            // dereferencing a missing branch.
            queryable = queryable.Where(x => x.Branch != null && x.Branch.Id == args.BranchId);
        }
        if (args.RequestType.HasValue)
        {
            queryable = queryable.Where(x => x.RequestType == args.RequestType);
        }

        if (!string.IsNullOrWhiteSpace(args.Title))
        {
            // Both sides are lowercased and trimmed, so a filter of "  Printer " matches a title
            // such as "Office PRINTER jam".
            queryable = queryable.Where(x => x.Title.ToLower().Trim().Contains(args.Title.ToLower().Trim()));
        }
        // Unlike Title, this filter applies to any non-null string, including an empty one, and
        // compares without lowercasing.
        if (args.Requester is not null)
        {
            queryable = queryable.Where(x => x.Requester.Name.Contains(args.Requester));
        }
        if (args.Priority.HasValue)
        {
            queryable = queryable.Where(x => x.Priority == args.Priority);
        }
      
        return queryable;
    }

    public async Task<Result<RequestEntity>> GetAsync(Guid id)
    {
        try
        {
            var entity = await Repository.GetAsync(id);
            return Result.Ok(entity);
        }
        catch (Exception e)
        {
            return Result.Fail(e.Message);
        }
    }


    /// <summary>
    /// Overwrites every editable field from input, so fields left unset in input are cleared rather
    /// than kept. input.Requester and input.Branch must be non-null or building the value objects
    /// throws.
    /// </summary>
    public async Task<Result<RequestEntity>> Update(RequestEntity entity, UpdateeRequestArgs input)
    {
        entity.Title = input.Title;
        entity.Description = input.Description;
        entity.Priority = input.Priority;
        entity.RequestType = input.RequestType;
        entity.Status = input.Status;
        entity.Rating = input.Rating;
        entity.RatingComment = input.RatingComment;
        entity.ClosingDate = input.ClosingDate;
        entity.LastModificationTime = DateTime.UtcNow;
        entity.Requester = UserValueObject.Create(input.Requester.Id, input.Requester.Name);
        entity.Branch = RequestBranchValueObject.Create(input.Branch.Id, input.Branch.Name);
        // A null handler list in input sets RequestHandlers to null, while a null attachment list
        // below becomes an empty list.
        entity.RequestHandlers = input.RequestHandlers?.Select(x => HandlerValueObject.Create(x.RequestId, x.HandlerId, x.Name, x.Type, x.HandlerName )).ToList();
        entity.AttachedFiles = input.AttachedFiles?.Select(x =>
           RequestAttachmentFileValueObject.Create(entity.Id, x.Id, x.Name)
           ).ToList() ?? [];

        var updatedEntity = await Repository.UpdateAsync(entity);
        return Result.Ok(updatedEntity);
    }

    /// <summary>
    /// Same full overwrite as Update, plus the escalation target taken from
    /// input.esclationValueObjectArgs, which must be non-null.
    /// </summary>
    public async Task<Result<RequestEntity>> UpdateEsclation(RequestEntity entity, UpdateEsclationRequestArgs input)
    {
        entity.Title = input.Title;
        entity.Description = input.Description;
        entity.Priority = input.Priority;
        entity.RequestType = input.RequestType;
        entity.Status = input.Status;
        entity.Rating = input.Rating;
        entity.RatingComment = input.RatingComment;
        entity.ClosingDate = input.ClosingDate;
        entity.LastModificationTime = DateTime.UtcNow;
        entity.EscalatedTo = EscalateValueObject.Create(input.esclationValueObjectArgs.Id, input.esclationValueObjectArgs.Name, input.esclationValueObjectArgs.Type);
        entity.Requester = UserValueObject.Create(input.Requester.Id, input.Requester.Name);
        entity.Branch = RequestBranchValueObject.Create(input.Branch.Id, input.Branch.Name);
        entity.RequestHandlers = input.RequestHandlers?.Select(x => HandlerValueObject.Create(x.RequestId, x.HandlerId, x.Name, x.Type, x.HandlerName)).ToList();
        entity.AttachedFiles = input.AttachedFiles?.Select(x =>
           RequestAttachmentFileValueObject.Create(entity.Id, x.Id, x.Name)
           ).ToList() ?? [];

        var updatedEntity = await Repository.UpdateAsync(entity);
        return Result.Ok(updatedEntity);
    }

    /// <summary>
    /// Sets the closing date and Closed status, then logs the change; the log entry names the
    /// requester as its creator, while ModefiedBy is stored only in LastModifierId.
    /// </summary>
    public async Task<Result<RequestEntity>> ClosedRequest(RequestEntity entity, Guid? ModefiedBy)
    {
        entity.ClosingDate = DateTime.UtcNow;
        entity.Status = RequestStatusEnum.Closed;
        entity.LastModificationTime = DateTime.UtcNow;
        entity.LastModifierId = ModefiedBy;
        entity.AddLog(RequestLogValueObject.Create(new CreateRequestLogArgs
        {
            RequestId = entity.Id,
            Status = RequestStatusEnum.Closed,
            CreatorId = entity.Requester.Id,
            CreatorName = entity.Requester.Name,
            CreationTime = DateTime.UtcNow,
            Action = RequestLogActionEnum.Closed,
            ActionDescription = "Request closed"
        }
        ));
        var updatedEntity = await Repository.UpdateAsync(entity);
        return Result.Ok(updatedEntity);
    }

    public async Task<Result<RequestEntity>> ReOpenedRequest(RequestEntity entity, Guid? ModefiedBy)
    {
        // A reopened request is open again, so it has no closing date.
        entity.ClosingDate = null;
        // Reopening moves the request to InReview, not back to its status before closing.
        entity.Status = RequestStatusEnum.InReview;
        entity.LastModificationTime = DateTime.UtcNow;
        entity.LastModifierId = ModefiedBy;
        entity.AddLog(RequestLogValueObject.Create(new CreateRequestLogArgs
        {
            RequestId = entity.Id,
            Status = RequestStatusEnum.InReview,
            CreatorId = entity.Requester.Id,
            CreatorName = entity.Requester.Name,
            CreationTime = DateTime.UtcNow,
            Action = RequestLogActionEnum.ReOpened,
            ActionDescription = "Request reopened"
        }
        ));
        var updatedEntity = await Repository.UpdateAsync(entity);
        return Result.Ok(updatedEntity);
    }

    /// <summary>
    /// Changes only priority and modification stamps; no log entry is added.
    /// </summary>
    public async Task<Result<RequestEntity>> ChangePriorityRequest(RequestEntity entity, Priority Priority, Guid? ModefiedBy)
    {
        entity.Priority = Priority;
        entity.LastModificationTime = DateTime.UtcNow;
        entity.LastModifierId = ModefiedBy;
        var updatedEntity = await Repository.UpdateAsync(entity);
        return Result.Ok(updatedEntity);
    }
    /// <summary>
    /// Returns an empty list when the repository yields no entity, otherwise a copy of the log
    /// collection, so callers changing the list do not touch the entity.
    /// </summary>
    public async Task<List<RequestLogValueObject>> GetRequestLogs(Guid id)
    {
        var entity = await Repository.GetAsync(id);

        if (entity is null)
        {
            return [];
        }

        return entity.Logs.ToList();
    }

    /// <summary>
    /// Same empty-or-copy pattern as GetRequestLogs, applied to attachments.
    /// </summary>
    public async Task<List<RequestAttachmentFileValueObject>> GetRequestAttachments(Guid id)
    {
        var entity = await Repository.GetAsync(id);

        if (entity is null)
        {
            return [];
        }

        return entity.AttachedFiles.ToList();
    }

    /// <summary>
    /// Same empty-or-copy pattern, applied to comments.
    /// </summary>
    public async Task<List<CommentValueObject>> GetRequestComments(Guid requestId)
    {
        var entity = await Repository.GetAsync(requestId);

        if (entity is null)
        {
            return [];
        }


        return entity.Comments.ToList();
    }

    public async Task<Result<CommentValueObject>> AddComment(Guid requestId, string text, Guid creatorId, string creatorName)
    {
        try
        {
            var entity = await Repository.GetAsync(requestId);
            if (entity is null)
            {
                // Uses the same localized not-found key as DeleteAsync, inside a failed result.
                return Result.Fail(Localizer["ErrorCode:RequestsPortal:411", "Request", requestId]);
            }

            entity.AddComment(text, creatorId, creatorName);
            // Up to three save attempts. On a concurrency conflict the entity is reloaded and the
            // comment added again, because the previously loaded copy is stale. Trace: attempt 0
            // fails, reload; attempt 1 fails, reload; attempt 2 fails, the filter no longer
            // matches (i < 2 is false), and the exception reaches the outer catch as Result.Fail.
            const int retryCount = 3;
            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    await Repository.UpdateAsync(entity, autoSave: true);
                    break;
                }
                catch (Exception ex) when (ex.GetType().Name == "DbUpdateConcurrencyException" && i < retryCount - 1)
                {
                    entity = await Repository.GetAsync(requestId);
                    entity.AddComment(text, creatorId, creatorName);
                }
            }

            // The returned comment is the one with the latest CreationTime on the saved entity.
            var addedComment = entity.Comments.OrderByDescending(c => c.CreationTime).FirstOrDefault();
            return Result.Ok(addedComment);
        }
        catch (Exception e)
        {
            return Result.Fail(e.Message);
        }
    }

    /// <summary>
    /// Like ClosedRequest, solving also sets ClosingDate, so both Solved and Closed requests carry
    /// a closing date.
    /// </summary>
    public async Task<Result<RequestEntity>> SolvedRequest(RequestEntity entity, Guid? ModefiedBy)
    {
        entity.ClosingDate = DateTime.UtcNow;
        entity.Status = RequestStatusEnum.Solved;
        entity.LastModificationTime = DateTime.UtcNow;
        entity.LastModifierId = ModefiedBy;
        entity.AddLog(RequestLogValueObject.Create(new CreateRequestLogArgs
        {
            RequestId = entity.Id,
            Status = RequestStatusEnum.Solved,
            CreatorId = entity.Requester.Id,
            CreatorName = entity.Requester.Name,
            CreationTime = DateTime.UtcNow,
            Action = RequestLogActionEnum.Solved,
            ActionDescription = "Request solved"
        }
        ));
        var updatedEntity = await Repository.UpdateAsync(entity);
        return Result.Ok(updatedEntity);
    }
    
    /// <summary>
    /// Replaces rating and comment together and adds no log entry; a null comment clears any
    /// earlier RatingComment.
    /// </summary>
    public async Task<Result<RequestEntity>> RateCommentRequest(RequestEntity entity, Rating rate,string comment, Guid? ModefiedBy)
    {
        entity.Rating = rate;
        entity.LastModificationTime = DateTime.UtcNow;
        entity.LastModifierId = ModefiedBy;
        entity.RatingComment=comment;
        var updatedEntity = await Repository.UpdateAsync(entity);
        return Result.Ok(updatedEntity);
    }
    
    /// <summary>
    /// Clears ClosingDate as reopening does, so a request that was solved or closed and then moved
    /// to in progress has no closing date.
    /// </summary>
    public async Task<Result<RequestEntity>> InProgressRequest(RequestEntity entity, Guid? ModefiedBy)
    {
        entity.ClosingDate = null;
        entity.Status = RequestStatusEnum.InPogress;
        entity.LastModificationTime = DateTime.UtcNow;
        entity.LastModifierId = ModefiedBy;
        entity.AddLog(RequestLogValueObject.Create(new CreateRequestLogArgs
        {
            RequestId = entity.Id,
            Status = RequestStatusEnum.InPogress,
            CreatorId = entity.Requester.Id,
            CreatorName = entity.Requester.Name,
            CreationTime = DateTime.UtcNow,
            Action = RequestLogActionEnum.InProgress,
            ActionDescription = "Request inprogress"
        }
        ));
        var updatedEntity = await Repository.UpdateAsync(entity);
        return Result.Ok(updatedEntity);
    }

    /// <summary>
    /// Replaces only the escalation target and saves; status, modification stamps and logs are left
    /// as they are.
    /// </summary>
    public async Task<Result<RequestEntity>> EsclationRequest(RequestEntity entity, EscalationTypeEnum Type, Guid EsclationToId, string EsclationToName, Guid? ModefiedBy)
    {
        entity.EscalatedTo = EscalateValueObject.Create(EsclationToId, EsclationToName, Type);
        var updatedEntity = await Repository.UpdateAsync(entity);
        return Result.Ok(updatedEntity);
    }

}

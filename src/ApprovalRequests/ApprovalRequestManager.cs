using FluentResults;
using Melteria.Masterdata.Enums;
using Melteria.RequestsPortal.Args;
using Melteria.RequestsPortal.Enums;
using Melteria.RequestsPortal.Localization;
using Microsoft.Extensions.Localization;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Volo.Abp;
using Volo.Abp.Domain.Repositories;
using Volo.Abp.Domain.Services;

namespace Melteria.RequestsPortal.ApprovalRequests;

public class ApprovalRequestManager : DomainService, IApprovalRequestManager
{
    private readonly IRepository<ApprovalRequestEntity, Guid> _repository;
    private readonly IStringLocalizer<RequestsPortalResource> _localizer;

    public ApprovalRequestManager(
        IRepository<ApprovalRequestEntity, Guid> repository,
        IStringLocalizer<RequestsPortalResource> localizer)
    {
        // The repository is injected but none of the methods below read or write through it.
        _repository = repository;
        _localizer = localizer;
    }

    /// <summary>
    /// Validates approval request business rules
    /// </summary>
    public async Task<Result> ValidateApprovalRequestAsync(CreateApprovalRequestArgs args)
    {
        Check.NotNull(args, nameof(args));

        // Errors are collected rather than returned early, so one call reports every broken rule
        // at once.
        var validationErrors = new List<string>();

        // Validate Patient ID format (alphanumeric, 2-30 characters)
        if (!IsValidPatientId(args.PatientId))
        {
            validationErrors.Add(_localizer["InvalidPatientIdFormat", args.PatientId]);
        }

        // Validate Visit Type and Priority combination
        if (!IsValidVisitTypePriorityCombination(args.VisitType, args.Priority))
        {
            validationErrors.Add(_localizer["InvalidVisitTypePriorityCombination", args.VisitType, args.Priority]);
        }

        // Validate request date is not in the future
        if (args.RequestDate > DateTime.UtcNow)
        {
            validationErrors.Add(_localizer["RequestDateCannotBeInFuture"]);
        }

        // Validate that submission date is not before request date
        if (args.SubmissionDate.HasValue && args.SubmissionDate.Value < args.RequestDate)
        {
            validationErrors.Add(_localizer["SubmissionDateMustBeAfterRequestDate"]);
        }

        // The method never awaits, so it completes synchronously and returns an already finished
        // task.
        if (validationErrors.Any())
        {
            return Result.Fail(validationErrors);
        }

        return Result.Ok();
    }

    /// <summary>
    /// Validates if an approval request can be extended
    /// </summary>
    public async Task<Result<bool>> CanExtendApprovalAsync(ApprovalRequestEntity entity)
    {
        Check.NotNull(entity, nameof(entity));

        // Check if approval is in valid state for extension
        if (entity.Status != ApprovalStatusEnum.Approved &&
            entity.Status != ApprovalStatusEnum.AwaitingPatientApproval &&
            entity.Status != ApprovalStatusEnum.PendingUploadPatientApproval)
        {
            return Result.Ok(false);
        }

        // Check if approval request is still valid (not expired)
        if (entity.IsExpired())
        {
            return Result.Ok(false);
        }

        return Result.Ok(true);
    }

    /// <summary>
    /// Validates if an extension can be created for an approval request
    /// </summary>
    public async Task<Result<bool>> CanCreateExtensionAsync(ApprovalRequestEntity entity)
    {
        Check.NotNull(entity, nameof(entity));

        // First check basic eligibility
        var canExtendResult = await CanExtendApprovalAsync(entity);
        // A false or failed result is returned as is, so the pending-extension check only runs for
        // an extendable request.
        if (canExtendResult.IsFailed || !canExtendResult.Value)
        {
            return canExtendResult;
        }

        // Check if there's already a pending extension
        if (entity.HasPendingExtension())
        {
            // Unlike the eligibility checks, an existing pending extension is reported as a
            // failure with a localized message, not as Ok(false).
            return Result.Fail<bool>(_localizer["ExtensionAlreadyPending"]);
        }

        return Result.Ok(true);
    }

    /// <summary>
    /// Business rule: Calculate estimated processing time based on visit type and priority
    /// </summary>
    public async Task<Result<int>> CalculateProcessingTimeAsync(ApprovalVisitTypeEnum visitType, Priority priority)
    {
        // Base processing time in days based on visit type
        var baseProcessingDays = visitType switch
        {
            ApprovalVisitTypeEnum.Inpatient => 5,
            ApprovalVisitTypeEnum.Outpatient => 3,
            _ => 7  // Default for unknown types
        };

        // Priority multiplier (more urgent = faster processing)
        var priorityMultiplier = priority switch
        {
            Priority.Urgent => 0.5,       // Urgent = 50% faster
            Priority.High => 0.7,         // High = 70% of normal time
            Priority.Medium => 1.0,       // Medium = normal time
            Priority.Low => 1.5,          // Low = 50% slower
            _ => 1.0
        };

        // Ceiling rounds fractional days up: Inpatient Urgent is 5 * 0.5 = 2.5, giving 3;
        // Outpatient High is 3 * 0.7 = 2.1, giving 3; unknown type Low is 7 * 1.5 = 10.5, giving
        // 11.
        var processingDays = (int)Math.Ceiling(baseProcessingDays * priorityMultiplier);
        
        // Ensure minimum 1 day and maximum 14 days
        processingDays = Math.Max(1, Math.Min(14, processingDays));

        // With the current tables the result stays between 2 and 11, so the 1 to 14 clamp only
        // matters if the bases or multipliers change.
        return Result.Ok(processingDays);
    }

    #region Private Helper Methods

    /// <summary>
    /// Validates Patient ID format (alphanumeric, 2-30 characters)
    /// </summary>
    private static bool IsValidPatientId(string patientId)
    {
        // Null, empty and whitespace ids are rejected before the regex is run.
        if (string.IsNullOrWhiteSpace(patientId))
            return false;

        // Only ASCII letters and digits of length 2 to 30 match; hyphens, spaces and non-Latin
        // characters fail.
        var regex = new Regex(@"^[a-zA-Z0-9]{2,30}$");
        return regex.IsMatch(patientId);
    }

    /// <summary>
    /// Validates Visit Type and Priority combination
    /// </summary>
    private static bool IsValidVisitTypePriorityCombination(ApprovalVisitTypeEnum visitType, Priority priority)
    {
        // Inpatient visits can have any priority
        if (visitType == ApprovalVisitTypeEnum.Inpatient)
            return true;

        // Outpatient visits cannot have urgent priority
        if (visitType == ApprovalVisitTypeEnum.Outpatient && priority == Priority.Urgent)
            return false;

        // Any visit type other than Inpatient or Outpatient is accepted with every priority.
        return true;
    }

    #endregion
}

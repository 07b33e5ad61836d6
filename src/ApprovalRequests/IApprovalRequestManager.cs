using FluentResults;
using Melteria.Masterdata.Enums;
using Melteria.RequestsPortal.Args;
using Melteria.RequestsPortal.Enums;
using System.Threading.Tasks;
using Volo.Abp.Domain.Services;

namespace Melteria.RequestsPortal.ApprovalRequests;

/// <summary>
/// Every method returns a Result; rule violations are reported as failures, not thrown, except for
/// null arguments.
/// </summary>
public interface IApprovalRequestManager : IDomainService
{
    /// <summary>
    /// Validates approval request business rules
    /// </summary>
    /// <param name="args">Arguments containing approval request data to validate</param>
    /// <returns>Validation result</returns>
    Task<Result> ValidateApprovalRequestAsync(CreateApprovalRequestArgs args);

    /// <summary>
    /// Validates if an approval request can be extended
    /// </summary>
    /// <param name="entity">Approval request entity to check</param>
    /// <returns>Validation result indicating if extension is allowed</returns>
    Task<Result<bool>> CanExtendApprovalAsync(ApprovalRequestEntity entity);

    /// <summary>
    /// Calculates estimated processing time based on visit type and priority
    /// </summary>
    /// <param name="visitType">Type of visit</param>
    /// <param name="priority">Priority level</param>
    /// <returns>Estimated processing time in days</returns>
    Task<Result<int>> CalculateProcessingTimeAsync(ApprovalVisitTypeEnum visitType, Priority priority);

    /// <summary>
    /// Validates if an extension can be created for an approval request
    /// </summary>
    /// <param name="entity">Approval request entity</param>
    /// <returns>Whether extension is allowed</returns>
    Task<Result<bool>> CanCreateExtensionAsync(ApprovalRequestEntity entity);
}

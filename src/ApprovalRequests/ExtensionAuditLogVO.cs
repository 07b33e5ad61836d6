using System;
using System.Collections.Generic;
using Melteria.RequestsPortal.Args;
using Melteria.RequestsPortal.Enums;
using Volo.Abp.Auditing;
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.ApprovalRequests;

/// <summary>
/// Audit log value object for extension actions
/// Records who did what, when, and what the status change was
/// </summary>
public class ExtensionAuditLogVO : ValueObject, IHasCreationTime
{
    public Guid ExtensionId { get; internal set; }                  // ID of the extension being audited
    public ExtensionStatusEnum PreviousStatus { get; internal set; }     // Status before the change
    public ExtensionStatusEnum NewStatus { get; internal set; }          // Status after the change
    public string CreatorId { get; internal set; }              // Who performed the action
    public string CreatorName { get; internal set; }            // Display name of the person
    public DateTime CreationTime { get; internal set; }         // When the action occurred
    public string ActionDescription { get; internal set; }      // Optional description/notes

    /// <summary>
    /// Private so entries are built only through Create or by the persistence layer.
    /// </summary>
    private ExtensionAuditLogVO() { }

    /// <summary>
    /// Creates a new audit log entry for extension actions
    /// </summary>
    public static ExtensionAuditLogVO Create(CreateExtensionAuditLogArgs args)
    {
        // No argument is validated; whatever the args hold, including nulls, is stored.
        return new ExtensionAuditLogVO
        {
            ExtensionId = args.ExtensionId,
            PreviousStatus = args.PreviousStatus,
            NewStatus = args.NewStatus,
            CreatorId = args.CreatorId,
            CreatorName = args.CreatorName,
            CreationTime = args.CreationTime,
            ActionDescription = args.ActionDescription
        };
    }

    /// <summary>
    /// CreatorName is excluded, so equality ignores the display name and relies on CreatorId and
    /// the other fields.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return ExtensionId;
        yield return PreviousStatus;
        yield return NewStatus;
        yield return CreatorId;
        yield return CreationTime;
        yield return ActionDescription;
    }
}

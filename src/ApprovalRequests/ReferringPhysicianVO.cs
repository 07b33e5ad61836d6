using System;
using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.ApprovalRequests;

/// <summary>
/// Referring physician information value object
/// </summary>
public class ReferringPhysicianVO : ValueObject
{
    /// <summary>
    /// Physician ID
    /// </summary>
    public Guid PhysicianId { get; internal set; }

    /// <summary>
    /// Physician full name
    /// </summary>
    public string PhysicianName { get; internal set; }

    private ReferringPhysicianVO() { }

    /// <summary>
    /// Creates a referring physician value object
    /// </summary>
    public static ReferringPhysicianVO Create(Guid physicianId, string physicianName)
    {
        // A Guid is never null, so this check always passes; Guid.Empty is accepted, unlike the
        // document and service value objects.
        Check.NotNull(physicianId, nameof(physicianId));
        Check.NotNullOrWhiteSpace(physicianName, nameof(physicianName));

        return new ReferringPhysicianVO
        {
            PhysicianId = physicianId,
            PhysicianName = physicianName
        };
    }

    /// <summary>
    /// Both the id and the name take part in equality, so a renamed physician no longer equals the
    /// earlier value.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return PhysicianId;
        yield return PhysicianName;
    }
}

using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.ApprovalRequests;

/// <summary>
/// Patient information value object
/// </summary>
public class PatientInfoVO : ValueObject
{
    /// <summary>
    /// Patient full name
    /// </summary>
    public string Name { get; internal set; }

    /// <summary>
    /// Patient ID (MRN - Medical Record Number)
    /// </summary>
    public string PatientId { get; internal set; }

    /// <summary>
    /// Patient mobile number (optional)
    /// </summary>
    public string MobileNumber { get; internal set; }

    private PatientInfoVO() { }

    /// <summary>
    /// Creates a patient information value object
    /// </summary>
    public static PatientInfoVO Create(string name, string patientId, string mobileNumber = null)
    {
        Check.NotNullOrWhiteSpace(name, nameof(name));
        // Only non-blank is enforced here; the 2 to 30 alphanumeric format is checked separately
        // by the manager's validation.
        Check.NotNullOrWhiteSpace(patientId, nameof(patientId));

        // MobileNumber is optional and stored unchecked, with no format rule.
        return new PatientInfoVO
        {
            Name = name,
            PatientId = patientId,
            MobileNumber = mobileNumber
        };
    }

    /// <summary>
    /// The name is part of equality, so the same patient id with a differently spelled name gives
    /// an unequal value.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Name;
        yield return PatientId;
        yield return MobileNumber;
    }
}

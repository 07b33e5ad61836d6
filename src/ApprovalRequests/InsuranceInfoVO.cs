using System;
using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.ApprovalRequests;

/// <summary>
/// Insurance information value object
/// </summary>
public class InsuranceInfoVO : ValueObject
{
    /// <summary>
    /// Insurance provider ID
    /// </summary>
    public Guid ProviderId { get; internal set; }

    /// <summary>
    /// Insurance provider name
    /// </summary>
    public string ProviderName { get; internal set; }

    /// <summary>
    /// Policy number (optional)
    /// </summary>
    public string PolicyNumber { get; internal set; }

    private InsuranceInfoVO() { }

    /// <summary>
    /// Creates an insurance information value object
    /// </summary>
    public static InsuranceInfoVO Create(Guid providerId, string providerName, string policyNumber)
    {
        // A Guid is never null, so this check always passes and Guid.Empty is accepted as a
        // provider id.
        Check.NotNull(providerId, nameof(providerId));
        Check.NotNullOrWhiteSpace(providerName, nameof(providerName));

        // PolicyNumber is optional and stored unchecked, and may be null.
        return new InsuranceInfoVO
        {
            ProviderId = providerId,
            ProviderName = providerName,
            PolicyNumber = policyNumber
        };
    }

    /// <summary>
    /// A null PolicyNumber takes part in equality, so two values with null policy numbers compare
    /// as equal when the other fields match.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return ProviderId;
        yield return ProviderName;
        yield return PolicyNumber;
    }
}

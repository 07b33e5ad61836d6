using Melteria.RequestsPortal.Enums;

namespace Melteria.RequestsPortal.ProviderConnectors;

/// <summary>
/// What a lookup found on the portal. Succeeded is false when the portal could not be asked;
/// Found is false when it was asked and holds no matching request.
/// </summary>
public class ProviderApprovalLookupResult
{
    public bool Succeeded { get; set; }
    public bool Found { get; set; }
    public int MatchCount { get; set; }
    public string? Error { get; set; }

    public ProviderApprovalDecision Decision { get; set; }
    public ApprovalStatusEnum? MappedStatus { get; set; }
    public string? RawStatus { get; set; }
    public string? BranchCode { get; set; }

    public string? RequestNumber { get; set; }
    public string? ApprovalNumber { get; set; }
    public string? PrescriptionNumber { get; set; }
    public string? FhirReference { get; set; }
    public string? CardNumber { get; set; }
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    public DateTime? AuthoredOn { get; set; }
    public DateTime? PrescriptionDate { get; set; }
    public DateTime? PortalCreatedAt { get; set; }
    public DateTime? PortalUpdatedAt { get; set; }
    public decimal? CoPayment { get; set; }
    public decimal? MaxAmount { get; set; }
    public decimal? Debit { get; set; }
    public decimal? Credit { get; set; }
    public string? InsurerName { get; set; }
    public string? InsurerCountryPortalId { get; set; }
    public string? ClaimFormType { get; set; }
    public string? Prescriber { get; set; }
    /// <summary>Every field of the portal row, by attribute name.</summary>
    public Dictionary<string, string?>? RawFields { get; set; }

    public List<PortalServiceLine>? Services { get; set; }
    public List<string>? ServiceCodes { get; set; }
    public List<string>? MatchedServiceCodes { get; set; }
    public List<string>? DiagnosisCodes { get; set; }

    public static ProviderApprovalLookupResult Fail(string error) => new()
    {
        Succeeded = false,
        Error = error
    };
}

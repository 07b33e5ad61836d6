using System;
using System.Collections.Generic;
using Volo.Abp;
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.ApprovalRequests;

/// <summary>
/// Value object for service information
/// References a service from the masterdata by ID and name
/// </summary>
public class ServiceInfoVO : ValueObject
{
    /// <summary>
    /// Reference to the actual service ID from masterdata
    /// </summary>
    public Guid ServiceId { get; private set; }
    
    /// <summary>
    /// Service name for convenience
    /// </summary>
    public string ServiceName { get; private set; }

    private ServiceInfoVO() { }

    private ServiceInfoVO(Guid serviceId, string serviceName)
    {
        ServiceId = serviceId;
        ServiceName = serviceName;
    }

    /// <summary>
    /// Create service info value object
    /// </summary>
    /// <param name="serviceId">Service ID from masterdata</param>
    /// <param name="serviceName">Service name</param>
    /// <returns>Service info value object</returns>
    public static ServiceInfoVO Create(Guid serviceId, string serviceName)
    {
        // A Guid is never null, so the Guid.Empty check below is what rejects a missing service
        // id.
        Check.NotNull(serviceId, nameof(serviceId));
        Check.NotNullOrWhiteSpace(serviceName, nameof(serviceName));
        
        if (serviceId == Guid.Empty)
            throw new ArgumentException("ServiceId cannot be empty", nameof(serviceId));

        // The 255-character limit counts UTF-16 code units.
        if (serviceName.Length > 255)
            throw new ArgumentException("Service name cannot exceed 255 characters", nameof(serviceName));

        return new ServiceInfoVO(serviceId, serviceName);
    }

    /// <summary>
    /// The name is part of equality, so a renamed service in masterdata no longer matches the
    /// stored value.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return ServiceId;
        yield return ServiceName;
    }
}

/*
 * Picks the provider approval connector that will serve a lookup request. It asks each injected
 * connector, in enumeration order, whether it can handle the request, and returns the first that
 * accepts. It logs the registered keys and the outcome, and returns null rather than throwing when
 * no connector matches.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Volo.Abp.DependencyInjection;

namespace Melteria.RequestsPortal.ProviderConnectors;

public class ProviderApprovalConnectorResolver : IProviderApprovalConnectorResolver, ITransientDependency
{
    private readonly IEnumerable<IProviderApprovalConnector> _connectors;
    private readonly ILogger<ProviderApprovalConnectorResolver> _logger;

    public ProviderApprovalConnectorResolver(
        IEnumerable<IProviderApprovalConnector> connectors,
        ILogger<ProviderApprovalConnectorResolver> logger)
    {
        _connectors = connectors;
        _logger = logger;
    }

    public IProviderApprovalConnector? Resolve(ProviderApprovalLookupRequest request)
    {
        var registeredKeys = _connectors.Select(c => c.ProviderKey).ToList();
        // The request may be null here; the null-conditional only protects the log arguments, and
        // CanHandle still receives the null.
        _logger.LogInformation(
            "[ProviderApprovalConnector] Resolving connector for portal '{PortalUrl}'. Registered: {Registered}",
            request?.PortalUrl, string.Join(", ", registeredKeys));

        // If two connectors accept the same request, the one enumerated earlier is returned.
        var connector = _connectors.FirstOrDefault(c => c.CanHandle(request));
        if (connector == null)
        {
            _logger.LogWarning(
                "[ProviderApprovalConnector] No connector handles portal '{PortalUrl}'.",
                request?.PortalUrl);
        }
        else
        {
            _logger.LogInformation(
                "[ProviderApprovalConnector] Resolved connector '{ProviderKey}' for portal '{PortalUrl}'.",
                connector.ProviderKey, request?.PortalUrl);
        }

        return connector;
    }
}

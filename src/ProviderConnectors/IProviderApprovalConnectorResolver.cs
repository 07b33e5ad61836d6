namespace Melteria.RequestsPortal.ProviderConnectors
{
    /// <summary>
    /// Resolves the correct IProviderApprovalConnector for a given request.
    /// </summary>
    public interface IProviderApprovalConnectorResolver
    {
        /// <summary>
        /// Returns the connector that can handle the request.
        /// </summary>
        IProviderApprovalConnector Resolve(ProviderApprovalLookupRequest request);
    }
}

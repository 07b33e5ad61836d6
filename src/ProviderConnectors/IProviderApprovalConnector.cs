using System.Threading;
using System.Threading.Tasks;

namespace Melteria.RequestsPortal.ProviderConnectors
{
    /// <summary>
    /// Provider-agnostic approval connector.
    /// Each implementation wraps one insurance/TPA provider portal.
    /// </summary>
    public interface IProviderApprovalConnector
    {
        /// <summary>
        /// Stable key identifying the provider connector.
        /// E.g. "Yodawy", "Tawuniya"
        /// </summary>
        string ProviderKey { get; }

        /// <summary>
        /// Return true if this connector can handle the given request.
        /// </summary>
        bool CanHandle(ProviderApprovalLookupRequest request);

        /// <summary>
        /// Fetch the live approval status from the provider portal.
        /// </summary>
        Task<ProviderApprovalLookupResult> GetApprovalStatusAsync(
            ProviderApprovalLookupRequest request,
            CancellationToken cancellationToken = default);
    }
}

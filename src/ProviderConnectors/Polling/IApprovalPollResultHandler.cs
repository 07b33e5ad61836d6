using System.Threading;
using System.Threading.Tasks;
using Melteria.RequestsPortal.ProviderConnectors;

namespace Melteria.RequestsPortal.ProviderConnectors.Polling;

/// <summary>
/// Callback for the connector-polling host, fired when a provider lookup returns a result.
/// The host implements this to apply approval decisions.
/// </summary>
public interface IApprovalPollResultHandler
{
	/// <summary>
	/// Called for a terminal decision returned by the provider.
	/// </summary>
	Task OnDecisionAsync(
		PendingApprovalItem item,
		string branchCode,
		ProviderApprovalLookupResult result,
		CancellationToken cancellationToken = default);

	/// <summary>
	/// Called when a pending/awaiting result is received.
	/// </summary>
	Task OnLocatedPendingAsync(
		PendingApprovalItem item,
		string branchCode,
		ProviderApprovalLookupResult result,
		CancellationToken cancellationToken = default);
}

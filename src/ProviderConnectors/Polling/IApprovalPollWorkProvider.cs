using Melteria.RequestsPortal.ProviderConnectors;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Melteria.RequestsPortal.ProviderConnectors.Polling;

/// <summary>
/// Supplies the per-tick worklist for the polling host.
/// </summary>
public interface IApprovalPollWorkProvider
{
	/// <summary>
	/// Called once per polling tick; an empty list means there is nothing to poll in that tick.
	/// </summary>
	Task<List<ProviderPollWork>> GetPendingWorkAsync(CancellationToken cancellationToken = default);
}

/*
 * The repository contract for helpdesk requests keyed by Guid; it adds nothing to the generic one.
 */
using Volo.Abp.Domain.Repositories;

namespace Melteria.RequestsPortal.Requests;

public interface IRequestRepository : IRepository<RequestEntity, Guid>
{
}

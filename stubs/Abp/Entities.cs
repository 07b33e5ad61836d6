// Stand-in for the entity base classes of Volo.Abp.Ddd.Domain, which NuGet does not serve here.
// Only the members that the module calls are written.
namespace Volo.Abp.Domain.Entities
{
    public abstract class Entity<TKey>
    {
        public virtual TKey Id { get; protected set; } = default!;

        protected Entity() { }

        protected Entity(TKey id)
        {
            Id = id;
        }
    }

    public abstract class AggregateRoot<TKey> : Entity<TKey>
    {
        /// <summary>
        /// Events are only collected and are never published or cleared, whereas ABP publishes an
        /// aggregate's local events when it is saved.
        /// </summary>
        private readonly List<object> _localEvents = new();

        protected AggregateRoot() { }

        protected AggregateRoot(TKey id) : base(id) { }

        /// <summary>The events added by the aggregate, in the order they were raised.</summary>
        public IReadOnlyCollection<object> GetLocalEvents() => _localEvents.AsReadOnly();

        protected void AddLocalEvent(object eventData)
        {
            _localEvents.Add(eventData);
        }
    }
}

namespace Volo.Abp.Domain.Entities.Auditing
{
    using Volo.Abp.Auditing;

    public abstract class FullAuditedEntity<TKey> : Entity<TKey>, IHasCreationTime, IHasModificationTime
    {
        public DateTime CreationTime { get; set; } = DateTime.UtcNow;
        public DateTime? LastModificationTime { get; set; }
        public Guid? LastModifierId { get; set; }

        protected FullAuditedEntity() { }

        protected FullAuditedEntity(TKey id) : base(id) { }
    }

    public abstract class FullAuditedAggregateRoot<TKey> : AggregateRoot<TKey>, IHasCreationTime, IHasModificationTime
    {
        /// <summary>
        /// Set at construction and publicly settable, whereas ABP sets it when the entity is
        /// inserted.
        /// </summary>
        public DateTime CreationTime { get; set; } = DateTime.UtcNow;
        public DateTime? LastModificationTime { get; set; }
        public Guid? LastModifierId { get; set; }

        protected FullAuditedAggregateRoot() { }

        protected FullAuditedAggregateRoot(TKey id) : base(id) { }
    }
}

namespace Volo.Abp.Domain.Values
{
    public abstract class ValueObject
    {
        protected abstract IEnumerable<object> GetAtomicValues();
    }
}

namespace Volo.Abp.Auditing
{
    public interface IHasCreationTime
    {
        DateTime CreationTime { get; }
    }

    public interface IHasModificationTime
    {
        DateTime? LastModificationTime { get; }
    }
}

namespace Volo.Abp.MultiTenancy
{
    public interface IMultiTenant
    {
        Guid? TenantId { get; }
    }
}

namespace Volo.Abp.Domain.Services
{
    using Volo.Abp.DependencyInjection;

    public interface IDomainService : ITransientDependency { }

    public abstract class DomainService : IDomainService { }
}

/*
 * Holds the branch a request belongs to as an id and name pair, copied into RequestEntity at
 * creation; two branches are equal only when both id and name match.
 */
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.Requests
{
    public class RequestBranchValueObject : ValueObject
    {
        public Guid Id { get; internal set; }
        public string Name { get; internal set; }

        private RequestBranchValueObject() { }

        public static RequestBranchValueObject Create(Guid id, string name)
        {
            return new RequestBranchValueObject
            {
                Id = id,
                Name = name
            };
        }


        protected override IEnumerable<object> GetAtomicValues()
        {
            yield return Id;
            yield return Name;
        }
    }
}

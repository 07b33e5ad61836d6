/*
 * Describes the target a request was escalated to, as an id, a name and an escalation type.
 * RequestEntity stores it in EscalatedTo, and two instances compare equal only when all three
 * values match.
 */
using Melteria.RequestsPortal.Enums;
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.Requests
{
    public class EscalateValueObject : ValueObject
    {
        public Guid Id { get; internal set; }
        public string Name { get; internal set; }
        public EscalationTypeEnum Type { get; internal set; }

        private EscalateValueObject() { }

        public static EscalateValueObject Create(Guid id, string name, EscalationTypeEnum type)
        {
            return new EscalateValueObject
            {
                Id = id,
                Name = name,
                Type = type
            };
        }


        protected override IEnumerable<object> GetAtomicValues()
        {
            yield return Id;
            yield return Name;
            yield return Type;
        }

    }
}

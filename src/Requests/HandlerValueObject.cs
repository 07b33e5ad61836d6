/*
 * Records one handler assigned to a request, with a request-type id, a handler id, names and a
 * handler type. RequestEntity maps its creation arguments into a list of these, and every field
 * takes part in equality.
 */
using Melteria.RequestsPortal.Enums;
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.Requests
{
    public class HandlerValueObject : ValueObject
    {
        public Guid RequestTypeId { get; internal set; }
        public string Name { get; internal set; }
        public HandlerTypeEnum Type { get; internal set; }
        public Guid HandlerId { get; internal set; }
        public string HandlerName { get; internal set; }

        private HandlerValueObject() { }

        /// <summary>
        /// The parameters RequestTypeId and HandlerName shadow the properties of the same name. In
        /// the initializer, the left sides are properties and the right sides are these parameters.
        /// </summary>
        public static HandlerValueObject Create(Guid RequestTypeId, Guid handlerId, string name, HandlerTypeEnum type, string HandlerName)
        {
            return new HandlerValueObject
            {
                RequestTypeId = RequestTypeId,
                HandlerId = handlerId,
                Name = name,
                Type = type,
                HandlerName = HandlerName
            };
        }

        protected override IEnumerable<object> GetAtomicValues()
        {
            yield return RequestTypeId;
            yield return HandlerId;
            yield return Name;
            yield return Type;
            yield return HandlerName;
        }

    }
}

/*
 * Holds a user's id, name, code, role and VIP flag as an ABP value object, built through Create
 * and compared by value rather than by reference.
 */
using System;
using System.Collections.Generic;
using Volo.Abp.Domain.Values;

namespace Melteria.RequestsPortal.Requests;
public class UserValueObject : ValueObject
{
    public Guid Id { get; internal set; }
    public string Name { get; internal set; }
    public string Code { get; internal set; }
    public string Role { get; internal set; }
    public bool IsVip { get; internal set; }

    private UserValueObject() { }

    public static UserValueObject Create(Guid id, string name, string code = "", string role = "", bool isVip = false)
    {
        return new UserValueObject
        {
            Id = id,
            Name = name,
            Code = code,
            IsVip = isVip,
            Role = role
        };
    }

    /// <summary>
    /// Equality covers all five properties, so two instances with the same Id but a different Name
    /// or Role are not equal.
    /// </summary>
    protected override IEnumerable<object> GetAtomicValues()
    {
        yield return Id;
        yield return Name;
        yield return Code;
        yield return IsVip;
        yield return Role;
    }
}

/*
 * Join row tying an address to a person, optionally per unit, with navigations to both.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthPersonAddress
{
    public int Id { get; set; }

    public int AddressId { get; set; }

    public int PersonId { get; set; }

    public int? UnitId { get; set; }

    public virtual AuthAddress Address { get; set; }

    public virtual AuthPerson Person { get; set; }
}

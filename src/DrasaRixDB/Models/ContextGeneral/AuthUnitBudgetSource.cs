/*
 * Pairs a unit with a SursaFinantare entry. The row has no Id of its own.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthUnitBudgetSource
{
    public int UnitId { get; set; }

    public int SursaFinantareId { get; set; }

    public virtual CommonNomenclatorSurseFinantare SursaFinantare { get; set; }
}

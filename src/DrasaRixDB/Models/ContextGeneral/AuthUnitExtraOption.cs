/*
 * A per-unit option row with no Id of its own, holding DefaultAddClientAsCompany.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthUnitExtraOption
{
    public int UnitId { get; set; }

    public bool DefaultAddClientAsCompany { get; set; }
}

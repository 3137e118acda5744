/*
 * Financing-source entities: a source with a one-character code, an optional link to a budget, and
 * a collection of detail rows holding payment and receipt accounts. The collection starts as an
 * empty list, so code can add detail rows to a newly built source without a null check.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class CommonNomenclatorSurseFinantare
{
    public int Id { get; set; }

    public char Cod { get; set; }

    public string Denumire { get; set; }

    public string TextFormular { get; set; }

    public int? CommonNomenclatorBugeteId { get; set; }

    public virtual CommonNomenclatorBugete CommonNomenclatorBugete { get; set; }

    public virtual ICollection<CommonNomenclatorCapitoleDetaliiSurse> CommonNomenclatorCapitoleDetaliiSurses { get; set; } = new List<CommonNomenclatorCapitoleDetaliiSurse>();
}

// Payment and receipt accounts of a financing source per type (venit, cheltuiala, excedent).
public partial class CommonNomenclatorCapitoleDetaliiSurse
{
    public int Id { get; set; }

    public int SursaFinantareId { get; set; }

    /// <summary>
    /// The detail row keeps the source both as the numeric SursaFinantareId and as a char matching
    /// CommonNomenclatorSurseFinantare.Cod.
    /// </summary>
    public char Sursa { get; set; }

    public string Tip { get; set; }

    public string ContPlata { get; set; }

    public string ContIncasare { get; set; }
}

/*
 * The chapter lookup. Each chapter has its code in Capitol, a name, Titluri text, a type, boolean
 * kind flags, a level, accounts and a range of validity years. It lists its financing sources
 * through CommonNomenclatorCapitoleSurse.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class CommonNomenclatorCapitole
{
    public int Id { get; set; }

    public string Capitol { get; set; }

    public string Denumire { get; set; }

    public string Titluri { get; set; }

    public int TipCapitol { get; set; }

    public bool Venit { get; set; }

    public bool Cheltuiala { get; set; }

    public bool Excedent { get; set; }

    public bool Functionare { get; set; }

    public bool Dezvoltare { get; set; }

    public bool CapitolVirtual { get; set; }

    public bool CuDebit { get; set; }

    public short Nivel { get; set; }

    public short AnValabilDeLa { get; set; }

    /// <summary>
    /// The end year is nullable, while AnValabilDeLa is required.
    /// </summary>
    public short? AnValabilPanaLa { get; set; }

    public string ContMatricola { get; set; }

    public string ContVenit { get; set; }

    /// <summary>
    /// Starts as an empty list, so sources can be added to a new chapter before saving.
    /// </summary>
    public virtual ICollection<CommonNomenclatorCapitoleSurse> CommonNomenclatorCapitoleSurses { get; set; } = new List<CommonNomenclatorCapitoleSurse>();
}

// The financing sources allowed for a chapter.
public partial class CommonNomenclatorCapitoleSurse
{
    /// <summary>
    /// This type has no Id of its own; a row is the pairing of CapitolId with SursaFinantareId,
    /// with Sursa as an extra char.
    /// </summary>
    public int CapitolId { get; set; }

    public int SursaFinantareId { get; set; }

    public char Sursa { get; set; }

    public virtual CommonNomenclatorCapitole Capitol { get; set; }

    public virtual CommonNomenclatorSurseFinantare CommonNomenclatorSurseFinantare { get; set; }
}

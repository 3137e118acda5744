namespace DrasaRixDB.Models.ContextGeneral;

// Budget template; UnitId null for the standard one.
public partial class CommonSabloaneBuget
{
    public int Id { get; set; }

    public string Denumire { get; set; }

    public int? UnitId { get; set; }

    public DateOnly DataValabilDeLa { get; set; }

    public DateOnly? DataValabilPanaLa { get; set; }
}

public partial class CommonSabloaneBugetRanduri
{
    public int Id { get; set; }

    public int CommonSabloaneBugetId { get; set; }

    public string Cod { get; set; }

    public string Denumire { get; set; }

    // jsonb array of { buget, sectiune, denumire }.
    public string Denumiri { get; set; }

    // "venit" or "cheltuiala".
    public string Tip { get; set; }

    public int Ordine { get; set; }

    public virtual CommonSabloaneBuget CommonSabloaneBuget { get; set; }
}

// One term of a row's formula: a chapter or another row, with a sign.
public partial class CommonSabloaneBugetFormule
{
    public int Id { get; set; }

    public int CommonSabloaneBugetRanduriId { get; set; }

    public short Semn { get; set; }

    public string Capitol { get; set; }

    public int? CommonSabloaneBugetRanduriReferitId { get; set; }
}

public partial class CommonTipuriNoteContabile
{
    public int Id { get; set; }

    public int Cod { get; set; }

    public string Denumire { get; set; }

    public int GrupaCod { get; set; }

    public string GrupaDenumire { get; set; }

    public string Descriere { get; set; }

    public bool PermiteManual { get; set; }
}

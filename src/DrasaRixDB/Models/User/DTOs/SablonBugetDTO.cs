namespace DrasaRixDB.Models.User.DTOs;

// A budget template; a standard one has no unit.
public class SablonBugetDTO
{
    public int Id { get; set; }

    public string Denumire { get; set; }

    public int? UnitId { get; set; }

    public bool IsStandard { get; set; }

    public DateOnly DataValabilDeLa { get; set; }

    public DateOnly? DataValabilPanaLa { get; set; }

    // On add: start a unit template as a copy of the standard one.
    public bool CopyStandard { get; set; }
}

public class SablonRandDTO
{
    public int Id { get; set; }

    public int SablonId { get; set; }

    public string Cod { get; set; }

    public string Denumire { get; set; }

    // JSON array of { buget, sectiune, denumire }.
    public string Denumiri { get; set; }

    // "venit" or "cheltuiala".
    public string Tip { get; set; }

    public int Ordine { get; set; }
}

// One term of a row's formula: a chapter or another row, with sign 1 or -1.
public class SablonFormulaDTO
{
    public int Id { get; set; }

    public int RandId { get; set; }

    public short Semn { get; set; }

    public string Capitol { get; set; }

    public int? RandReferitId { get; set; }
}

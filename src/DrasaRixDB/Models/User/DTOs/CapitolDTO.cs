namespace DrasaRixDB.Models.User.DTOs;

public class CapitolDTO
{
    public int Id { get; set; }

    // The chapter code: 2, 4 or 6 digits.
    public string Capitol { get; set; }

    public string Denumire { get; set; }

    public string Titluri { get; set; }

    public int TipCapitol { get; set; }

    // "venit", "cheltuiala" or "excedent".
    public string Tip { get; set; }

    public bool Venit { get; set; }

    public bool Cheltuiala { get; set; }

    public bool Excedent { get; set; }

    public short Nivel { get; set; }

    public bool Functionare { get; set; }

    public bool Dezvoltare { get; set; }

    public bool CapitolVirtual { get; set; }

    public bool CuDebit { get; set; }

    public short AnValabilDeLa { get; set; }

    public short? AnValabilPanaLa { get; set; }

    public string ContMatricola { get; set; }

    public string ContVenit { get; set; }

    public string ParentCode { get; set; }

    public bool HasChildren { get; set; }

    // The financing sources the chapter may be used with.
    public List<int> SursaIds { get; set; }

    public bool CodBlocat { get; set; }

    public bool AreCopii { get; set; }
}

// A chapter / financing source pair.
public class CapitolSursaLookupDTO
{
    public string Key { get; set; }

    public int CapitolId { get; set; }

    public string Capitol { get; set; }

    public string CapitolDenumire { get; set; }

    public short AnValabilDeLa { get; set; }

    public short? AnValabilPanaLa { get; set; }

    public int SursaFinantareId { get; set; }

    public string Sursa { get; set; }

    public string SursaDenumire { get; set; }
}

// One page of a code tree: the rows of TotalRoots roots' subtrees.
public class TreePageDTO<T>
{
    public List<T> Data { get; set; } = new List<T>();

    public int TotalRoots { get; set; }
}

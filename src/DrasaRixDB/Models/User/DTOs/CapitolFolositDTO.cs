/*
 * Plain data shapes for the chapters and financing sources a unit uses. One holds a stored usage
 * row with its validity dates and accounts, one a candidate row for the tree the unit picks from,
 * and one an add request that puts a single validity period over many chapter/source rows. The
 * classes hold no logic, so any rule on their values is kept by the code that fills and reads
 * them.
 */
namespace DrasaRixDB.Models.User.DTOs;

// A chapter and financing source used by a unit over a period.
public class CapitolFolositDTO
{
    public long Id { get; set; }

    public int UnitId { get; set; }

    public DateOnly DataValabilDeLa { get; set; }

    public DateOnly? DataValabilPanaLa { get; set; }

    public int CapitolId { get; set; }

    public string Capitol { get; set; }

    public string CapitolDenumire { get; set; }

    public int SursaFinantareId { get; set; }

    public string Sursa { get; set; }

    public string ContPlata { get; set; }

    public string ContIncasare { get; set; }

    public string ContMatricola { get; set; }

    public string ContVenit { get; set; }

    public string Descriere { get; set; }

    public bool Activ { get; set; }

    public bool Structura { get; set; }

    // "venit", "cheltuiala" or "excedent".
    public string Tip { get; set; }
}

// A chapter / source pair a unit may choose, in tree form.
public class CapitolFolositCandidatDTO
{
    public string Key { get; set; }

    /// <summary>
    /// In the tree form, a row's ParentKey holds the Key of another candidate row.
    /// </summary>
    public string ParentKey { get; set; }

    public int CapitolId { get; set; }

    public string Capitol { get; set; }

    public string CapitolDenumire { get; set; }

    public int SursaFinantareId { get; set; }

    public string Sursa { get; set; }

    public string Tip { get; set; }

    public bool Frunza { get; set; }

    public bool Folosit { get; set; }

    public string ContPlata { get; set; }

    public string ContIncasare { get; set; }

    public string ContMatricola { get; set; }

    public string ContVenit { get; set; }
}

// Several chapters added for one period.
public class CapitoleFolositeAddDTO
{
    public DateOnly DataValabilDeLa { get; set; }

    public DateOnly? DataValabilPanaLa { get; set; }

    /// <summary>
    /// The initialiser means a request that leaves Randuri out gives an empty list, not null.
    /// </summary>
    public List<CapitoleFolositeRandDTO> Randuri { get; set; } = new List<CapitoleFolositeRandDTO>();
}

/// <summary>
/// Has no dates of its own: every row in an add request takes DataValabilDeLa and DataValabilPanaLa
/// from the CapitoleFolositeAddDTO that holds it.
/// </summary>
public class CapitoleFolositeRandDTO
{
    public int CapitolId { get; set; }

    public int SursaFinantareId { get; set; }

    public string ContPlata { get; set; }

    public string ContIncasare { get; set; }

    public string ContMatricola { get; set; }

    public string ContVenit { get; set; }
}

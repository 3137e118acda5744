/*
 * Data shapes for the CPV classification. There is a full code row with its tree position
 * (ParentCode, HasChildren, Nivel) and validity years, a short parent entry, and a
 * supplementary-code row sorted by section and group.
 */
namespace DrasaRixDB.Models.User.DTOs;

public class CpvDTO
{
    public int Id { get; set; }

    public string Cod { get; set; }

    public string CodParinte { get; set; }

    public string Denumire { get; set; }

    public string DenumireEn { get; set; }

    public short AnValabilDeLa { get; set; }

    public short? AnValabilPanaLa { get; set; }

    public string CodNumeric { get; set; }

    public string CifraControl { get; set; }

    public short Nivel { get; set; }

    public string ParentCode { get; set; }

    public bool HasChildren { get; set; }
}

/// <summary>
/// Holds only what is needed to show an ancestor of a code: code, name and level.
/// </summary>
public class CpvParinteDTO
{
    public string Cod { get; set; }

    public string Denumire { get; set; }

    public short Nivel { get; set; }
}

public class CpvSuplimentarDTO
{
    public int Id { get; set; }

    public string Cod { get; set; }

    public string Denumire { get; set; }

    public string DenumireEn { get; set; }

    public short AnValabilDeLa { get; set; }

    public short? AnValabilPanaLa { get; set; }

    public string Sectiune { get; set; }

    public string Grupa { get; set; }

    public string CifraControl { get; set; }
}

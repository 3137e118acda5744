namespace DrasaRixDB.Models.ContextGeneral;

// CPV code ("03111000-4"). CodNumeric, CifraControl and Nivel are computed by the database
// from Cod.
public partial class CommonNomenclatorCpv
{
    public int Id { get; set; }

    public string Cod { get; set; }

    public string CodParinte { get; set; }

    public string Denumire { get; set; }

    public string DenumireEn { get; set; }

    public short AnValabilDeLa { get; set; }

    public short? AnValabilPanaLa { get; set; }

    public string CodNumeric { get; set; }

    public short? CifraControl { get; set; }

    public short Nivel { get; set; }
}

// Supplementary CPV code ("AA01-1"). Sectiune, Grupa and CifraControl are computed by the
// database from Cod.
public partial class CommonNomenclatorCpvSuplimentar
{
    public int Id { get; set; }

    public string Cod { get; set; }

    public string Denumire { get; set; }

    public string DenumireEn { get; set; }

    public short AnValabilDeLa { get; set; }

    public short? AnValabilPanaLa { get; set; }

    public char? Sectiune { get; set; }

    public string Grupa { get; set; }

    public short? CifraControl { get; set; }
}

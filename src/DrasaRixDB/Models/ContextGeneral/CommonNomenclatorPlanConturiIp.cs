namespace DrasaRixDB.Models.ContextGeneral;

// Chart of accounts of public institutions. Clasa, Grupa, Sintetic and Nivel are computed by
// the database from Cont.
public partial class CommonNomenclatorPlanConturiIp
{
    public int Id { get; set; }

    public string Cont { get; set; }

    public string Denumire { get; set; }

    // A (activ), P (pasiv) or B (bifunctional).
    public char Tip { get; set; }

    public string CodSector { get; set; }

    public string SursaFinantare { get; set; }

    public string ClasifFct { get; set; }

    public bool ClasifEc { get; set; }

    public bool MultiClasificare { get; set; }

    public short AnValabilDeLa { get; set; }

    public short? AnValabilPanaLa { get; set; }

    public char? Clasa { get; set; }

    public string Grupa { get; set; }

    public string Sintetic { get; set; }

    public short? Nivel { get; set; }
}

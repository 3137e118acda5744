/*
 * Holds one row of the expenditure-detail nomenclature as plain settable properties: a code with a
 * parent code and a level, operating and development flags, a sign, a sort order, and a validity
 * range of years.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class CommonNomenclatorDetalieriCheltuieli
{
    public int Id { get; set; }

    public string Cod { get; set; }

    public string Denumire { get; set; }

    public string CodParinte { get; set; }

    public short Nivel { get; set; }

    public string TipIndicator { get; set; }

    public string CodFormular { get; set; }

    public string CodMonitorizare { get; set; }

    public bool Functionare { get; set; }

    public bool Dezvoltare { get; set; }

    public short Semn { get; set; }

    public int Ordine { get; set; }

    public short AnValabilDeLa { get; set; }

    /// <summary>
    /// The end year is nullable while AnValabilDeLa is not, so a row can be stored with only a
    /// starting year.
    /// </summary>
    public short? AnValabilPanaLa { get; set; }
}

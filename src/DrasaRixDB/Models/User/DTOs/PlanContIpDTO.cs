/*
 * Data shapes for a chart of accounts. There is a full account row with its classification fields,
 * validity years and tree position (Nivel, ParentCode, HasChildren), and a bare account/name pair
 * for the lists of accounts that postings may use.
 */
namespace DrasaRixDB.Models.User.DTOs;

public class PlanContIpDTO
{
    public int Id { get; set; }

    public string Cont { get; set; }

    public string Denumire { get; set; }

    // "A", "P" or "B".
    public string Tip { get; set; }

    public string CodSector { get; set; }

    public string SursaFinantare { get; set; }

    public string ClasifFct { get; set; }

    public bool ClasifEc { get; set; }

    public bool MultiClasificare { get; set; }

    public short AnValabilDeLa { get; set; }

    public short? AnValabilPanaLa { get; set; }

    public string Clasa { get; set; }

    public string Grupa { get; set; }

    public string Sintetic { get; set; }

    /// <summary>
    /// Nullable here, unlike the Nivel of the other code lists.
    /// </summary>
    public short? Nivel { get; set; }

    public string ParentCode { get; set; }

    public bool HasChildren { get; set; }

    public bool CodBlocat { get; set; }
}

// An account that postings may use.
public class ContSelectabilDTO
{
    public string Cont { get; set; }

    public string Denumire { get; set; }
}

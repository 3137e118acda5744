/*
 * Two lookups that both have Cod and Denumire. CommonNomenclatorBugete adds DenumireContExecutie,
 * AnexaVenituri and AnexaCheltuieli. CommonNomenclatorSectoareBugetare adds TextFormular.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class CommonNomenclatorBugete
{
    public int Id { get; set; }

    public string Cod { get; set; }

    public string Denumire { get; set; }

    public string DenumireContExecutie { get; set; }

    public string AnexaVenituri { get; set; }

    public string AnexaCheltuieli { get; set; }
}

public partial class CommonNomenclatorSectoareBugetare
{
    public int Id { get; set; }

    public string Cod { get; set; }

    public string Denumire { get; set; }

    public string TextFormular { get; set; }
}

using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User.DTOs;

public class BugetDTO
{
    public BugetDTO()
    {
    }

    public BugetDTO(CommonNomenclatorBugete buget)
    {
        Id = buget.Id;
        Cod = buget.Cod;
        Denumire = buget.Denumire;
        DenumireContExecutie = buget.DenumireContExecutie;
        AnexaVenituri = buget.AnexaVenituri;
        AnexaCheltuieli = buget.AnexaCheltuieli;
    }

    public int Id { get; set; }

    public string Cod { get; set; }

    public string Denumire { get; set; }

    public string DenumireContExecutie { get; set; }

    public string AnexaVenituri { get; set; }

    public string AnexaCheltuieli { get; set; }

    // The code is in use and can no longer be changed.
    public bool CodBlocat { get; set; }
}

public class SectorBugetarDTO
{
    public SectorBugetarDTO()
    {
    }

    public SectorBugetarDTO(CommonNomenclatorSectoareBugetare sector)
    {
        Id = sector.Id;
        Cod = sector.Cod;
        Denumire = sector.Denumire;
        TextFormular = sector.TextFormular;
    }

    public int Id { get; set; }

    public string Cod { get; set; }

    public string Denumire { get; set; }

    public string TextFormular { get; set; }

    public bool CodBlocat { get; set; }
}

public class SursaFinantareDTO
{
    public int Id { get; set; }

    // One character.
    public string Cod { get; set; }

    public string Denumire { get; set; }

    public string TextFormular { get; set; }

    public int? BugetId { get; set; }

    public string BugetDenumire { get; set; }

    // The payment and receipt accounts per type (venit, cheltuiala, excedent). Not initialised:
    // an edit deletes the types missing from the list.
    public List<SursaFinantareDetaliuDTO> Detalii { get; set; }

    public bool CodBlocat { get; set; }
}

public class SursaFinantareDetaliuDTO
{
    public string Tip { get; set; }

    public string ContPlata { get; set; }

    public string ContIncasare { get; set; }
}

// A financing source allowed to a unit.
public class SursaUnitateDTO
{
    public int Id { get; set; }

    public string Cod { get; set; }

    public string Denumire { get; set; }
}

namespace DrasaRixDB.Models.ContextGeneral;

// A chapter and financing source used by a unit over a period.
public partial class CommonCapitoleFolosite
{
    public long Id { get; set; }

    public int UnitId { get; set; }

    public DateOnly DataValabilDeLa { get; set; }

    public DateOnly? DataValabilPanaLa { get; set; }

    public int CapitolId { get; set; }

    public string Capitol { get; set; }

    public int SursaFinantareId { get; set; }

    public char Sursa { get; set; }

    public string ContPlata { get; set; }

    public string ContIncasare { get; set; }

    public string ContMatricola { get; set; }

    public string ContVenit { get; set; }

    public string Descriere { get; set; }

    public bool Activ { get; set; }

    // Parent row kept by the service from its children, not entered by hand.
    public bool Structura { get; set; }

    public virtual CommonNomenclatorCapitole CapitolNavigation { get; set; }
}

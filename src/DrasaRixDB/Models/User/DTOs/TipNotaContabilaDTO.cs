namespace DrasaRixDB.Models.User.DTOs;

// An accounting note type; its code starts with its group's code.
public class TipNotaContabilaDTO
{
    public int Id { get; set; }

    public int Cod { get; set; }

    public string Denumire { get; set; }

    public int GrupaCod { get; set; }

    public string GrupaDenumire { get; set; }

    public string Descriere { get; set; }

    public bool PermiteManual { get; set; }
}

public class TipNotaGrupaDTO
{
    public int GrupaCod { get; set; }

    public string GrupaDenumire { get; set; }
}

/*
 * A paper record of a unit, with number, series, issuer, issue and expiry dates, and optional
 * type, file and upload ids. The AuthPeople collection reaches its holders. AuthPersonPaper is the
 * explicit join row, with its own Id and optional UnitId.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthPaper
{
    public int Id { get; set; }

    public int? UnitId { get; set; }

    public string Number { get; set; }

    public string Series { get; set; }

    public string IssuedBy { get; set; }

    public DateTime? IssuedAt { get; set; }

    public DateTime? ExpiresAt { get; set; }

    public int? TypeId { get; set; }

    public int? FileId { get; set; }

    public int? UploadEntityId { get; set; }

    // The persons holding this paper, through AuthPersonPaper.
    public virtual ICollection<AuthPerson> AuthPeople { get; set; } = new List<AuthPerson>();
}

public partial class AuthPersonPaper
{
    /// <summary>
    /// Join row with its own Id; PaperId and PersonId are both required.
    /// </summary>
    public int Id { get; set; }

    public int? UnitId { get; set; }

    public int PaperId { get; set; }

    public int PersonId { get; set; }
}

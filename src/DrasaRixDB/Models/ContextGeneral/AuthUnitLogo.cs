/*
 * The logo image of a unit, stored as bytes with a content type and file name. Rows are told apart
 * by Variant and carry the last update time and user.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthUnitLogo
{
    public int Id { get; set; }

    public int UnitId { get; set; }

    public string Variant { get; set; }

    public byte[] Content { get; set; }

    public string ContentType { get; set; }

    public string FileName { get; set; }

    public DateTime? UpdatedAt { get; set; }

    public int? UpdatedByUserId { get; set; }
}

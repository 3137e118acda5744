/*
 * Copies a paper entity into a transfer shape, together with the persons attached to it; each
 * person is built without addresses.
 */
using DrasaRixDB.Models.ContextGeneral;

namespace DrasaRixDB.Models.User;

public class PaperDTO
{
    public PaperDTO()
    {
    }

    public PaperDTO(AuthPaper paper)
    {
        Id = paper.Id;
        UnitId = paper.UnitId;
        Number = paper.Number;
        Series = paper.Series;
        IssuedBy = paper.IssuedBy;
        IssuedAt = paper.IssuedAt;
        ExpiresAt = paper.ExpiresAt;
        TypeId = paper.TypeId;
        FileId = paper.FileId;
        UploadEntityId = paper.UploadEntityId;
        // Passing null as the address list skips the person's address links, so every person's
        // Addresses is an empty list. A null AuthPeople gives an empty Persons list, not null.
        Persons = paper.AuthPeople?.Select(p => new PersonDTO(p, null)).ToList() ?? new List<PersonDTO>();
    }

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

    // The persons holding the paper, when the callers load them.
    public List<PersonDTO> Persons { get; set; }
}

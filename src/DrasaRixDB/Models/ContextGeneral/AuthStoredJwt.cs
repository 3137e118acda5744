/*
 * An issued JWT stored for a user, with creation and expiry dates and the client's IP address and
 * location.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthStoredJwt
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public string Token { get; set; }

    public DateTime CreationDate { get; set; }

    public DateTime ExpireDate { get; set; }

    public string IpAddress { get; set; }

    public string Location { get; set; }
}

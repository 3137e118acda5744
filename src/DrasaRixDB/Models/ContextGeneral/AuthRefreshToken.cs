/*
 * A refresh token issued to a user of a unit for one install, with creation and expiry times, a
 * revocation time and the token that replaced it.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthRefreshToken
{
    public int Id { get; set; }

    public int UnitId { get; set; }

    public int UserId { get; set; }

    public string Token { get; set; }

    /// <summary>
    /// IsActive compares this with DateTime.UtcNow, so it must be stored in UTC.
    /// </summary>
    public DateTime Expires { get; set; }

    public DateTime Created { get; set; }

    public string InstallId { get; set; }

    /// <summary>
    /// Any non-null value makes IsActive false, whatever Expires holds.
    /// </summary>
    public DateTime? Revoked { get; set; }

    public string ReplacedByToken { get; set; }

    // Neither revoked nor expired.
    [NotMapped]
    public bool IsActive => Revoked == null && DateTime.UtcNow < Expires;

    public virtual AuthUser User { get; set; }
}

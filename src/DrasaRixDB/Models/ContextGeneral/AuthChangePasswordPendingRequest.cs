/*
 * A pending password change: user, key and code, request time and an attempt counter.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthChangePasswordPendingRequest
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public string Key { get; set; }

    public string Code { get; set; }

    public DateTime RequestDateTime { get; set; }

    public int Attempts { get; set; }
}

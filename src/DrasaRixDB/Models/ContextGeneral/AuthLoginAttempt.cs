/*
 * Failed-login counter for a user, with an optional lockout end and the length in minutes of the
 * next lockout.
 */
namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthLoginAttempt
{
    public int Id { get; set; }

    public int UserId { get; set; }

    public int Attempts { get; set; }

    public DateTime? LockedUntil { get; set; }

    public int NextLockoutDurationMinutes { get; set; }
}

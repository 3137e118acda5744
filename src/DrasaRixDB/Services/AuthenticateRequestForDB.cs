/*
 * Sign-in input: user name or e-mail, password, and the company's CIF.
 */
namespace DrasaRixDB.Services;

public class AuthenticateRequestForDB
{
    public string UsernameOrEmail { get; set; }

    public string Password { get; set; }

    public string CIF { get; set; }
}

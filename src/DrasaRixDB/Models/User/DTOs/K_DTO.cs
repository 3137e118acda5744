namespace DrasaRixDB.Models.User.DTOs;

// An encrypted key (reset link, 2FA enrolment) and the data sent with it.
public class K_DTO
{
    public string K { get; set; }

    public object Data { get; set; }
}

public class ResetPasswordRequestDTO
{
    public int? Id { get; set; }

    public string Email { get; set; }

    // Base address of the web client that the e-mailed link points to.
    public string CurrentUrl { get; set; }
}

// The decrypted content of a reset or welcome link: {userId, expire}.
public class ResetPasswordDTO
{
    public int UserId { get; set; }

    public DateTime Expire { get; set; }
}

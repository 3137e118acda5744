/*
 * Supplies the Error for a failed email send through Error.Problem.
 */
using MelviLin.Results;

namespace MelviLin.Errors;

public static class EmailErrors
{
    public static Error Sending() =>
        Error.Problem("Email.Sending", "There was an error when sending the email");
}

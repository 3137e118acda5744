/*
 * Supplies a not-found Error for an email template; the message does not name the template.
 */
using MelviLin.Results;

namespace MelviLin.Errors;

public static class EmailTemplateErrors
{
    public static Error NotFound() =>
        Error.NotFound(
            "EmailTemplate.NotFound",
            $"Email template was not found");
}

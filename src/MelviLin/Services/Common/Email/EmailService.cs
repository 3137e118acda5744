/*
 * Sends e-mail through FluentEmail, either from a stored Razor template rendered with a model or
 * from a given HTML body. Both paths start from the factory's sender, replace it only when a
 * sender is given, and attach the attachments that have content. Each maps the send response or
 * any exception to a Result, logging failures and returning EmailErrors.Sending. The template path
 * first fetches the template by name and language and passes on its not-found error unchanged.
 */
using FluentEmail.Core;
using FluentEmail.Core.Models;
using MelviLin.DTOs.Common.Email;
using MelviLin.Errors;
using MelviLin.Interfaces.Email;
using MelviLin.Results;

namespace MelviLin.Services.Common.Email;

public class EmailService : IEmailService
{
    private readonly IFluentEmailFactory _emailFactory;
    private readonly IRazorEmailTemplateRepository _templates;
    private readonly ILogger<EmailService> _logger;

    public EmailService(IFluentEmailFactory emailFactory, IRazorEmailTemplateRepository templates, ILogger<EmailService> logger)
    {
        _emailFactory = emailFactory;
        _templates = templates;
        _logger = logger;
    }

    /// <summary>
    /// Subject and Body come from the template row matching the envelope's template name and
    /// recipient language, and the model fills the Razor placeholders.
    /// </summary>
    public async Task<Result> SendEmailAsync<TModel>(EmailEnvelope envelope, TModel model, List<EmailAttachment> attachments = null)
    {
        var template = await _templates.GetTemplate(envelope.EmailTemplateName, envelope.ToMailLanguageId);
        if (template.IsFailure)
        {
            _logger.LogWarning("E-mail template {Name} for language {LanguageId} not found",
                envelope.EmailTemplateName, envelope.ToMailLanguageId);
            // The lookup's own error is returned through the implicit Error-to-Result conversion,
            // so callers see "not found" rather than a sending error.
            return template.Error;
        }

        try
        {
            // Create() starts from the default sender registered with AddFluentEmail.
            IFluentEmail email = _emailFactory.Create().To(envelope.ToMail);
            if (!string.IsNullOrWhiteSpace(envelope.FromMail))
            {
                email.SetFrom(envelope.FromMail);
            }
            email.Subject(template.Value.Subject)
                .UsingTemplate(template.Value.Body, model)
                .Attach(ToAttachments(attachments));

            return Outcome(await email.SendAsync(), envelope.EmailTemplateName);
        }
        catch (Exception ex)
        {
            // Rendering or transport exceptions are logged and become the same Sending error as an
            // unsuccessful send response.
            _logger.LogError(ex, "Sending e-mail {Name} failed", envelope.EmailTemplateName);
            return EmailErrors.Sending();
        }
    }

    public async Task<Result> SendEmailBodyAsync(string fromEmail, string fromName, Dictionary<string, string> toEmails, string subject, string htmlMessage, List<EmailAttachment> attachments = null)
    {
        // A null or empty recipient list fails at once with the Sending error, before any message
        // is built.
        if (toEmails == null || toEmails.Count == 0)
        {
            return EmailErrors.Sending();
        }

        try
        {
            // Keys are the addresses, values the display names.
            IFluentEmail email = _emailFactory.Create()
                .To(toEmails.Select(t => new Address(t.Key, string.IsNullOrWhiteSpace(t.Value) ? null : t.Value)));
            if (!string.IsNullOrWhiteSpace(fromEmail))
            {
                email.SetFrom(fromEmail, fromName);
            }
            email.Subject(subject)
                .Body(htmlMessage, true)
                .Attach(ToAttachments(attachments));

            return Outcome(await email.SendAsync(), subject);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sending e-mail {Subject} failed", subject);
            return EmailErrors.Sending();
        }
    }

    private Result Outcome(SendResponse response, string what)
    {
        if (response.Successful)
        {
            return Result.Success();
        }
        // All error messages are joined with "; " into one log entry. Here "what" is the template
        // name or the subject.
        _logger.LogError("Sending e-mail {What} failed: {Errors}", what, string.Join("; ", response.ErrorMessages));
        return EmailErrors.Sending();
    }

    private static IEnumerable<Attachment> ToAttachments(List<EmailAttachment> attachments)
    {
        // A null list counts as empty, and entries that are null or have no content are skipped.
        // Each remaining attachment wraps its bytes in a new MemoryStream.
        return (attachments ?? new List<EmailAttachment>())
            .Where(a => a?.Content != null)
            .Select(a => new Attachment
            {
                Filename = a.FileName,
                ContentType = a.ContentType,
                Data = new MemoryStream(a.Content)
            });
    }
}

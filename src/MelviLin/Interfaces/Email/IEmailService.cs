/*
 * Declares email sending in two forms: from a template model plus an envelope, or from ready HTML
 * to a dictionary of recipients. Both return Result. It also declares a repository that fetches an
 * AuthRazorEmailTemplate by name and languageId.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.DTOs.Common.Email;
using MelviLin.Results;

namespace MelviLin.Interfaces.Email;

public interface IEmailService
{
    Task<Result> SendEmailAsync<TModel>(EmailEnvelope envelope, TModel model, List<EmailAttachment> attachments = null);

    Task<Result> SendEmailBodyAsync(string fromEmail, string fromName, Dictionary<string, string> toEmails, string subject, string htmlMessage, List<EmailAttachment> attachments = null);
}

public interface IRazorEmailTemplateRepository
{
    Task<Result<AuthRazorEmailTemplate>> GetTemplate(string name, int languageId);
}

/*
 * Looks up an e-mail template by name and language id and wraps it in a Result. Callers such as
 * EmailService then branch on IsFailure and get a not-found error rather than a null.
 */
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using MelviLin.Errors;
using MelviLin.Interfaces.Email;
using MelviLin.Results;
using Microsoft.EntityFrameworkCore;

namespace MelviLin.Repository;

public class RazorEmailTemplateRepository : IRazorEmailTemplateRepository
{
    private readonly IAuthApplicationDbContext _db;

    public RazorEmailTemplateRepository(IAuthApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<Result<AuthRazorEmailTemplate>> GetTemplate(string name, int languageId)
    {
        // The template is only read, so AsNoTracking keeps the context from tracking the row.
        AuthRazorEmailTemplate template = await _db.AuthRazorEmailTemplates
            .AsNoTracking()
            .FirstOrDefaultAsync(t => t.Name == name && t.LanguageId == languageId);

        if (template == null)
        {
            return EmailTemplateErrors.NotFound();
        }
        return template;
    }
}

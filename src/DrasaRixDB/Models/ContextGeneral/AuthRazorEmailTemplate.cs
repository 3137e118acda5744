namespace DrasaRixDB.Models.ContextGeneral;

// A Razor e-mail template per name and language (IRazorEmailTemplateRepository).
public partial class AuthRazorEmailTemplate
{
    public int Id { get; set; }

    public string Name { get; set; }

    public int LanguageId { get; set; }

    public string Subject { get; set; }

    public string Body { get; set; }
}

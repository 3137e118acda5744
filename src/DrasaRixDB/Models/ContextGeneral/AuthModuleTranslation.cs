/*
 * Title and description of a module in one language. The DTO constructor copies the module id,
 * both texts and the language id. A null LanguageId leaves the row without a Language navigation.
 */
using DrasaRixDB.Models.User;

namespace DrasaRixDB.Models.ContextGeneral;

public partial class AuthModuleTranslation
{
    public AuthModuleTranslation()
    {
    }

    public AuthModuleTranslation(ModuleTranslationDTO dto)
    {
        ModuleId = dto.ModuleId;
        Title = dto.Title;
        Description = dto.Description;
        LanguageId = dto.LanguageId;
    }

    public int Id { get; set; }

    public int ModuleId { get; set; }

    public string Title { get; set; }

    public string Description { get; set; }

    public int? LanguageId { get; set; }

    public virtual AuthModule Module { get; set; }

    public virtual AuthLanguage Language { get; set; }
}

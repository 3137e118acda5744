namespace DrasaRixDB.Models.ContextGeneral;

// Link of a module to one of its functionalities (older module model, UnitService.2).
public partial class AuthFunctionality
{
    public int Id { get; set; }

    public int ModuleId { get; set; }

    public int FunctionalityId { get; set; }

    public virtual AuthGenericFunctionality Functionality { get; set; }
}

public partial class AuthGenericFunctionality
{
    public int Id { get; set; }

    public string Uniqueidentifier { get; set; }
}

public partial class AuthLanguageTitlesFunctionality
{
    public int Id { get; set; }

    public int FunctionalityId { get; set; }

    public int LanguageId { get; set; }

    public string Description { get; set; }
}

// Welcome card of a unit for a functionality (older module model, UnitService.2).
public partial class AuthUnitWelcome
{
    public int Id { get; set; }

    public int UnitId { get; set; }

    public int FunctionalityId { get; set; }

    public virtual ICollection<AuthCardWelcomeTitle> AuthCardWelcomeTitles { get; set; } = new List<AuthCardWelcomeTitle>();
}

public partial class AuthCardWelcomeTitle
{
    public int Id { get; set; }

    public int UnitWelcomeId { get; set; }

    public string Text { get; set; }

    public int LanguageId { get; set; }
}

// Old unit-to-module join table (UnitService.2).
public partial class AuthUnitAuthModule
{
    public int UnitId { get; set; }

    public int ModuleId { get; set; }
}

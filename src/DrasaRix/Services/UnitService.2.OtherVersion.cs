/*
 * Creates or updates a unit together with its module links and, for three checked modules, welcome
 * cards titled from stored functionality translations. AddUnit returns an error at once for a
 * company name fixed in the code. Otherwise it picks a branch from the DTO: with a company found
 * by name and Id 0 it creates a unit and a default colour configuration, and with a non-zero Id it
 * updates contact fields and adds missing module links. EditUnit looks up the unit by its id
 * argument, overwrites its fields, reconciles module links, then adds welcome cards. Success is
 * answered with a pair of responses passed through ToTupleResponse.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Primitives;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Models;
namespace DrasaRix.Services;

// The older create/edit (global module ids from an in-house enumerator, a join table, welcome
// cards). IUnitService now points at AddUnitAndCompanyAsync and EditAsync; kept out of the build (see README).
public partial class UnitService
{
    /// <summary>
    /// Returns the error response when the company name equals the fixed name checked first, or
    /// when neither branch applies, for example when the company is not found and Id is 0.
    /// </summary>
    public async Task<ResponseDetailDTO> AddUnit(UnitDTO unitDto, UserDTO currentUser, int languageId)
    {
       if (unitDto.Company.Name != "Pelvavio-Pelrelin")
       {
            // Only requested module ids that have a row are kept; the others are dropped here
            // without notice.
            var modules = await _db.AuthModules.Where(p => unitDto.AuthModules.Select(p => p.Id).Contains(p.Id)).ToListAsync();
            var company = await _db.AuthCompanies.FirstOrDefaultAsync(p => p.Name == unitDto.Company.Name);

            // Languages are loaded up front only to find a default when the DTO names none.
            var languages = await _db.AuthLanguages.OrderBy(p => p.Name).ToListAsync();

            if (company != null && unitDto.Id == 0)
            {

                // Each new unit gets a fresh Guid string as Uniqueidentifier, which the second
                // response carries back. A null BaseUnit means false. A missing Language falls
                // back to the language whose ShortName is "ro" in any letter case.
                var unit = new AuthUnit()
                {
                    Name = unitDto.Name,
                    CompanyId = company.Id,
                    LanguageId = unitDto.Language == null ? languages.Where(p => p.ShortName.ToLower() == "ro").FirstOrDefault().Id : unitDto.Language.Id,
                    Uniqueidentifier = Guid.NewGuid().ToString(),
                    IsActive = true,
                    BaseUnit = unitDto.BaseUnit ?? false,
                    TelephoneNumber = unitDto.TelephoneNumber,
                    Email = unitDto.Email,
                    CustomLogo = unitDto.CustomLogo,
                    CustomIcon = unitDto.CustomIcon,
                    WebPage = unitDto.WebPage

                };

            await _db.AuthUnits.AddAsync(unit);

            // Every new unit starts with the same set of colour strings; these are defaults and
            // are not read from the DTO.
            await _db.AuthUnitConfigurations.AddAsync(new AuthUnitConfiguration()
            {
                UnitId = unit.Id,
                ColorButton = new List<string>() { "#000000", "#000000" },
                ColorFontButton = "#FFFFFF",
                ColorFontHeaderSelectedModule = "#000000",
                ColorFontNavItemContainerSelect = "#000000",
                ColorFontNavItemContainerHover = "#000000",
                ColorFontNavigation = "#38699F",
                ColorFontSelectLabel = "#000000",
                ColorFontSelectedItemText = "#000000",
                ColorHeader = "#FFFFFF",
                ColorNavItemContainerBackground = "#FFFFFF",
                ColorNavItemContainerHover = "#FFFFFF",
                ColorNavItemContainerSelect = "#FFFFFF",
                ColorNavigationBackground = "#FFFFFF",
                ColorSelectBackgroundHover = "#FFFFFF",
                ColorSelectBackgroundOntainerDisable = "#FFFFFF"

            });

            // The unit and its configuration are written in one save.
            await _db.SaveChangesAsync();

            // Welcome cards are chosen by module id. Each checked module that was requested adds
            // at most one card, so requesting all three adds up to three cards.
            var hasMINEd = modules.Select(x => x.Id).Any(p => p == (int)ModuleEnumerator.MINEd);
            var hasOperator = modules.Select(x => x.Id).Any(p => p == (int)ModuleEnumerator.Operator);
            var hasAdministrator = modules.Select(x => x.Id).Any(p => p == (int)ModuleEnumerator.Administrator);

            if (hasAdministrator)
            {
                // Finds the module's functionality whose Uniqueidentifier equals the name of
                // GenericFunctionality.Init. If the module has none, no card is added.
                var introAdministrator = await _db.AuthModules.Where(m => m.Id == (int)ModuleEnumerator.Administrator)
                    .SelectMany(p => p.AuthFunctionalities).Where(p => p.Functionality.Uniqueidentifier == GenericFunctionality.Init.ToString()).Select(p => p.Functionality).FirstOrDefaultAsync();

                if (introAdministrator != null)
                {
                    // Titles come from every stored translation of that functionality except the
                    // one in the request language, and a languageId of 0 is read as 1. With titles
                    // in languages 1, 2 and 3 and languageId 2, the card gets the titles for 1 and
                    // 3.
                    var introAdministratorLanguages = await _db.AuthLanguageTitlesFunctionalities
                        .Where(p => p.FunctionalityId == introAdministrator.Id &&
                    p.LanguageId != (languageId == 0 ? 1 : languageId)).ToListAsync();

                    // The card and its titles are added together as one graph, and each title
                    // keeps its own LanguageId.
                    await _db.AuthUnitWelcomes.AddAsync(new AuthUnitWelcome()
                    {
                        UnitId = unit.Id,
                        FunctionalityId = introAdministrator.Id,
                        AuthCardWelcomeTitles = introAdministratorLanguages.Select(t => new AuthCardWelcomeTitle()
                        {
                            Text = t.Description,
                            LanguageId = t.LanguageId
                        }).ToList()
                    });
                }
            }

            if (hasMINEd)
            {
                // Same lookup and card as for the Administrator module, here for the MINEd module.
                var introMINEd = await _db.AuthModules.Where(m => m.Id == (int)ModuleEnumerator.MINEd)
                    .SelectMany(p => p.AuthFunctionalities).Where(p => p.Functionality.Uniqueidentifier == GenericFunctionality.Init.ToString()).Select(p => p.Functionality).FirstOrDefaultAsync();

                if (introMINEd != null)
                {
                    var introMINEdLanguages = await _db.AuthLanguageTitlesFunctionalities
                        .Where(p => p.FunctionalityId == introMINEd.Id &&
                    p.LanguageId != (languageId == 0 ? 1 : languageId)).ToListAsync();

                    await _db.AuthUnitWelcomes.AddAsync(new AuthUnitWelcome()
                    {
                        UnitId = unit.Id,
                        FunctionalityId = introMINEd.Id,
                        AuthCardWelcomeTitles = introMINEdLanguages.Select(t => new AuthCardWelcomeTitle()
                        {
                            Text = t.Description,
                            LanguageId = t.LanguageId
                        }).ToList()
                    });
                }
            }

            if (hasOperator)
            {

                // Same steps for the Operator module; the three blocks differ only in the module
                // id.
                var introOperator = await _db.AuthModules.Where(m => m.Id == (int)ModuleEnumerator.Operator)
                    .SelectMany(p => p.AuthFunctionalities).Where(p => p.Functionality.Uniqueidentifier == GenericFunctionality.Init.ToString()).Select(p => p.Functionality).FirstOrDefaultAsync();

                if (introOperator != null)
                {
                    var introOperatorLanguages = await _db.AuthLanguageTitlesFunctionalities
                        .Where(p => p.FunctionalityId == introOperator.Id &&
                    p.LanguageId != (languageId == 0 ? 1 : languageId)).ToListAsync();


                    await _db.AuthUnitWelcomes.AddAsync(new AuthUnitWelcome()
                    {
                        UnitId = unit.Id,
                        FunctionalityId = introOperator.Id,
                        AuthCardWelcomeTitles = introOperatorLanguages.Select(t => new AuthCardWelcomeTitle()
                        {
                            Text = t.Description,
                            LanguageId = t.LanguageId
                        }).ToList()
                    });
                }
            }

            // The first response carries the message and the second the new unit's
            // Uniqueidentifier. Both are passed together through ToTupleResponse.
            return new List<ResponseDetailDTO>() {
                new ResponseDetailDTO("Unit added successfully", false, (Dictionary<string, string>)null), 
                new ResponseDetailDTO(unit.Uniqueidentifier, false, default) }.ToTupleResponse();
        }
        else if (unitDto.Id != 0)
        {
            // This branch runs for any non-zero Id, whether or not the company was found. Only the
            // contact fields, the name, the active flag and the module links change.
            var unit = await _db.AuthUnits.FirstOrDefaultAsync(p => p.Id == unitDto.Id);

            unit.Email = unitDto.Email;
            unit.TelephoneNumber = unitDto.TelephoneNumber;
            unit.Name = unitDto.Name;

            // The unit is active exactly when the DTO requests at least one module. A null module
            // list compares as false, so it deactivates the unit.
            unit.IsActive = unitDto.AuthModules?.Count() > 0;


            // Links are added only for modules the unit lacks, judged by its AuthModules
            // collection; none are removed here.
            foreach (var item in modules)
            {
                if (!unit.AuthModules.Any(p => p.Id == item.Id))
                {
                    await _db.AuthUnitAuthModules.AddAsync(new AuthUnitAuthModule()
                    {
                        UnitId = unitDto.Id,
                        ModuleId = item.Id
                    });
                }
            }

            return new ResponseDetailDTO("Unitatea a fost modificata cu success", false, (Dictionary<string, string>)null);
        }

            }
       // Reached for the fixed company name, and for Id 0 when the company is not found.
       return new ResponseDetailDTO("Error adding unit", true, default);
    }

    /// <summary>
    /// Returns an error response when the company name matches no row or unitDto.Id is 0. The unit
    /// itself is looked up by the id argument, not by unitDto.Id.
    /// </summary>
    public async Task<ResponseDetailDTO> EditUnit(int id, UnitDTO unitDto, UserDTO currentUser, int languageId)
    {
        {
            var company = await _db.AuthCompanies.Where(p => p.Name == unitDto.Company.Name).FirstOrDefaultAsync();
            var modules = await _db.AuthModules.Where(p => unitDto.AuthModules.Select(p => p.Id).Contains(p.Id)).ToListAsync();

            if (company != null && unitDto.Id != 0)
            {
                // Related collections are loaded so that the module checks and the Clear below see
                // the unit's current links.
                var unit = await _db.AuthUnits.Include(x => x.AuthUnitConfiguration).Include(x => x.AuthModules).
                    Include(x => x.Company).Include(p => p.AuthModules).Include(p => p.AuthDepartments)
                    .Include(p => p.AuthPositions).Where(p => p.Id == id).FirstOrDefaultAsync();

                unit.Name = unitDto.Name;
                unit.CompanyId = company.Id;
                // Unlike AddUnit, a Language is required here: its Id is read from
                // unitDto.Language directly.
                unit.LanguageId = unitDto.Language.Id;
                unit.BaseUnit = unitDto.BaseUnit ?? false;
                // An explicit IsActive wins. Without one, the unit is active when at least one
                // module is requested, so a null IsActive with two modules gives true.
                unit.IsActive = unitDto.IsActive ?? (unitDto.AuthModules != null && unitDto.AuthModules.Count() > 0);
                unit.TelephoneNumber = unitDto.TelephoneNumber;
                unit.Email = unitDto.Email;
                unit.CustomLogo = unitDto.CustomLogo;
                unit.CustomIcon = unitDto.CustomIcon;
                unit.IsWebView = unitDto.IsWebView ?? false;
                unit.WebPage = unitDto.WebPage;

                // Field changes are saved before the module links are touched.
                await _db.SaveChangesAsync();


                // Requested modules are only added, never removed, unless the request resolves to
                // no modules at all; then every link is cleared. Existing links 1 and 2 with a
                // request for 2 and 3 leave 1, 2 and 3.
                if (modules.Count() > 0)
                {
                    // A unit with no links gets all requested modules in one AddRange instead of
                    // the per-item check.
                    if (unit.AuthModules == null || unit.AuthModules.Count() == 0)
                    {
                        await _db.AuthUnitAuthModules.AddRangeAsync(
                               modules.Select(m => new AuthUnitAuthModule()
                               {
                                   UnitId = unit.Id,
                                   ModuleId = m.Id
                               }));
                    }
                    else
                    {
                        foreach (var item in modules)
                        {
                            if (!unit.AuthModules.Any(p => p.Id == item.Id))
                            {
                                await _db.AuthUnitAuthModules.AddAsync(new AuthUnitAuthModule()
                                {
                                    UnitId = id,
                                    ModuleId = item.Id
                                });
                            }
                        }
                    }

                }
                else
                {
                    // The save below persists the emptied collection.
                    unit.AuthModules.Clear();
                };

                await _db.SaveChangesAsync();

                // Welcome cards are built the same way as in AddUnit, from the modules in this
                // request.
                var hasMINEd = modules.Select(x => x.Id).Any(p => p == (int)ModuleEnumerator.MINEd);
                var hasOperator = modules.Select(x => x.Id).Any(p => p == (int)ModuleEnumerator.Operator);
                var hasAdministrator = modules.Select(x => x.Id).Any(p => p == (int)ModuleEnumerator.Administrator);

                if (hasAdministrator)
                {
                    var introAdministrator = await _db.AuthModules.Where(m => m.Id == (int)ModuleEnumerator.Administrator)
                        .SelectMany(p => p.AuthFunctionalities).Where(p => p.Functionality.Uniqueidentifier == GenericFunctionality.Init.ToString()).Select(p => p.Functionality).FirstOrDefaultAsync();

                    if (introAdministrator != null)
                    {
                        var introAdministratorLanguages = await _db.AuthLanguageTitlesFunctionalities
                            .Where(p => p.FunctionalityId == introAdministrator.Id &&
                        p.LanguageId != (languageId == 0 ? 1 : languageId)).ToListAsync();


                        await _db.AuthUnitWelcomes.AddAsync(new AuthUnitWelcome()
                        {
                            UnitId = unit.Id,
                            FunctionalityId = introAdministrator.Id,
                            AuthCardWelcomeTitles = introAdministratorLanguages.Select(t => new AuthCardWelcomeTitle()
                            {
                                Text = t.Description,
                                LanguageId = t.LanguageId
                            }).ToList()
                        });
                    }
                }

                if (hasMINEd)
                {
                    var introMINEd = await _db.AuthModules.Where(m => m.Id == (int)ModuleEnumerator.MINEd)
                        .SelectMany(p => p.AuthFunctionalities).Where(p => p.Functionality.Uniqueidentifier == GenericFunctionality.Init.ToString()).Select(p => p.Functionality).FirstOrDefaultAsync();

                    if (introMINEd != null)
                    {
                        var introMINEdLanguages = await _db.AuthLanguageTitlesFunctionalities
                            .Where(p => p.FunctionalityId == introMINEd.Id &&
                        p.LanguageId != (languageId == 0 ? 1 : languageId)).ToListAsync();

                        await _db.AuthUnitWelcomes.AddAsync(new AuthUnitWelcome()
                        {
                            UnitId = unit.Id,
                            FunctionalityId = introMINEd.Id,
                            AuthCardWelcomeTitles = introMINEdLanguages.Select(t => new AuthCardWelcomeTitle()
                            {
                                Text = t.Description,
                                LanguageId = t.LanguageId
                            }).ToList()
                        });
                    }
                }

                if (hasOperator)
                {

                    var introOperator = await _db.AuthModules.Where(m => m.Id == (int)ModuleEnumerator.Operator)
                        .SelectMany(p => p.AuthFunctionalities).Where(p => p.Functionality.Uniqueidentifier == GenericFunctionality.Init.ToString()).Select(p => p.Functionality).FirstOrDefaultAsync();

                    if (introOperator != null)
                    {


                        var introOperatorLanguages = await _db.AuthLanguageTitlesFunctionalities
                            .Where(p => p.FunctionalityId == introOperator.Id &&
                        p.LanguageId != (languageId == 0 ? 1 : languageId)).ToListAsync();

                        await _db.AuthUnitWelcomes.AddAsync(new AuthUnitWelcome()
                        {
                            UnitId = unit.Id,
                            FunctionalityId = introOperator.Id,
                            AuthCardWelcomeTitles = introOperatorLanguages.Select(t => new AuthCardWelcomeTitle()
                            {
                                Text = t.Description,
                                LanguageId = t.LanguageId
                            }).ToList()
                        });
                    }
                }

                // Unlike AddUnit, the second response carries the unit's numeric Id as a string,
                // and the message text is the same as for adding.
                return new List<ResponseDetailDTO>() { new ResponseDetailDTO("Unit added successfully", false, (Dictionary<string, string>)null), new ResponseDetailDTO(unit.Id.ToString(), false, default) }.ToTupleResponse();

            }
        }

        return new ResponseDetailDTO("Error adding unit", true, (Dictionary<string, string>)null);
    }
}

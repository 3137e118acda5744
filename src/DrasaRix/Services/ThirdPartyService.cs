/*
 * Resolves a third party to a stored record. A company is found by CIF and a person by CNP, and
 * either can be created when the request allows it. When the request carries an IBAN, a bank
 * account under that record is then found or created. For companies, an ANAF lookup supplies the
 * name, NIRC and phone for a new record, or fills gaps in an existing one. Any failure returns a
 * null result with an error response, and records already added earlier in the same call stay
 * added. The main record is always handled first, because the bank account step needs its
 * CompanyId or PersonId.
 */
using DrasaRix.Interfaces;
using DrasaRixDB.Models.User;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;

namespace DrasaRix.Services
{
    public class ThirdPartyService : IThirdPartyService
    {
        /// <summary>
        /// Permission names passed to the optional hasPermission callback before any record is
        /// created or changed.
        /// </summary>
        private const string EditCompanies = "EditCompanies";
        private const string EditPersons = "EditPersons";
        private const string EditBankAccounts = "EditBankAccounts";

        private readonly ICompanyService _companyService;
        private readonly IPersonService _personService;
        private readonly IBankAccountService _bankAccountService;
        private readonly IBankService _bankService;
        /// <summary>
        /// Used only through LookupAnafAsync, so every ANAF call goes through its exception
        /// handling.
        /// </summary>
        private readonly IAnafService _anafService;

        public ThirdPartyService(ICompanyService companyService, IPersonService personService,
            IBankAccountService bankAccountService, IBankService bankService, IAnafService anafService)
        {
            _companyService = companyService;
            _personService = personService;
            _bankAccountService = bankAccountService;
            _bankService = bankService;
            _anafService = anafService;
        }

        // ANAF ca sursă de completare: fail-soft. Indisponibilitatea ANAF
        // (sau cerere incompletă) nu blochează fluxul — se continuă fără
        // completare, iar disponibilitatea se raportează în rezultat.
        private async Task<AnafCompanyDTO> LookupAnafAsync(ThirdPartyResolveRequest request, ThirdPartyResolveResult result)
        {
            // When completion is not requested, ANAF is never called and the Anaf fields of the
            // result keep their default values.
            if (!request.CompleteFromAnaf)
            {
                return null;
            }
            try
            {
                var info = await _anafService.GetCompanyByCuiAsync(request.Cif);
                // AnafChecked means the service answered at all, so it can be true while AnafFound
                // is false.
                result.AnafChecked = info != null;
                result.AnafFound = info?.Found ?? false;
                if (info == null || !info.Found)
                {
                    return null;
                }
                // An inactive company is still returned and used for completion; the inactive flag
                // is only reported.
                result.AnafInactive = info.Inactive;
                result.AnafAddress = info.Address;
                return info;
            }
            catch (AnafUnavailableException e)
            {
                // Only AnafUnavailableException is caught here; any other exception from the
                // lookup propagates out of Resolve.
                result.AnafError = e.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns the trimmed value, or null for a blank value or one longer than 20 characters
        /// after trimming; for example "  ABC123 " becomes "ABC123".
        /// </summary>
        private static string ValidNirc(string value)
            => string.IsNullOrWhiteSpace(value) || value.Trim().Length > 20 ? null : value.Trim();

        private static string ValidPhone(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }
            // Keeps only digits and '+', so "+40 (21) 123-4567" becomes "+40211234567", which has
            // 11 digits and passes the 7 to 15 digit pattern. A '+' that is not first survives the
            // filter but fails the pattern, and the phone is then dropped.
            string digits = new string(value.Where(c => char.IsDigit(c) || c == '+').ToArray());
            return !System.Text.RegularExpressions.Regex.IsMatch(digits, @"^\+?[0-9]{7,15}$")
                ? null
                : digits;
        }

        /// <summary>
        /// The tuple holds either a filled result with an "OK" response, or null with an error
        /// response built by Err or forwarded from a service.
        /// </summary>
        public async Task<(ThirdPartyResolveResult, ResponseDetailDTO)> Resolve(ThirdPartyResolveRequest request,
            UserDTO currentUser, int unitId, Func<string, bool>? hasPermission = null)
        {
            // Fără hasPermission se presupune că permisiunea este prezentă.
            bool Has(string permission) => hasPermission == null || hasPermission(permission);

            var result = new ThirdPartyResolveResult { IsCompany = request.IsCompany };
            // An IBAN that is empty after normalization skips the whole bank account step.
            string iban = BankIbanHelper.NormalizeIban(request.Iban);
            bool wantsAccount = iban.Length > 0;

            // 1. Înregistrarea principală.
            if (request.IsCompany)
            {
                if (string.IsNullOrWhiteSpace(request.Cif))
                {
                    return (null, Err("CIF is required"));
                }

                var company = await _companyService.GetCompanyByCif(request.Cif, currentUser, unitId);

                // ANAF: date publice pe CIF; doar ca sursă de completare.
                var anaf = await LookupAnafAsync(request, result);

                if (company == null)
                {
                    if (!request.CreateIfMissing)
                    {
                        return (null, Err("Company not found"));
                    }
                    // A registry name takes precedence over the name in the request. The request
                    // name is used only when the registry gives no name or a blank one.
                    string name = string.IsNullOrWhiteSpace(anaf?.Name) ? request.Name : anaf.Name;
                    // The name check runs before the permission check, so a request with neither a
                    // name nor the permission reports the missing name.
                    if (string.IsNullOrWhiteSpace(name))
                    {
                        return (null, Err("Company name is required to create a new company"));
                    }
                    if (!Has(EditCompanies))
                    {
                        return (null, Err("Missing permission: " + EditCompanies));
                    }

                    // Create-from-ANAF: toate datele disponibile (nume, NIRC,
                    // telefon dacă e valid) trec la creare, fiecare completare
                    // înregistrată în AnafFilled.
                    string createNirc = ValidNirc(anaf?.RegistrationNumber);
                    // A phone given in the request wins and is passed on unvalidated; the ANAF
                    // phone is used only when the request has none, and only if ValidPhone accepts
                    // it.
                    string createPhone = string.IsNullOrWhiteSpace(request.PhoneNumber)
                        ? ValidPhone(anaf?.Phone) : request.PhoneNumber;
                    if (anaf != null)
                    {
                        if (!string.IsNullOrWhiteSpace(anaf.Name)) result.AnafFilled.Add("name");
                        if (createNirc != null) result.AnafFilled.Add("nirc");
                        // The phone is tagged as filled only when it came from ANAF, not from the
                        // request.
                        if (string.IsNullOrWhiteSpace(request.PhoneNumber) && createPhone != null)
                        {
                            result.AnafFilled.Add("phone");
                        }
                    }

                    var addReq = new CompanyDTO
                    {
                        Name = name.Trim(),
                        Cif = request.Cif.Trim(),
                        EmailAddress = request.EmailAddress,
                        PhoneNumber = createPhone,
                        Nirc = createNirc,
                    };
                    var added = await _companyService.AddCompany(addReq, currentUser, unitId);
                    // A non-positive id without the Err flag is also treated as failure; a service
                    // error response is forwarded as it is.
                    if (added.Err || added.Id <= 0)
                    {
                        return (null, added.Err ? added : Err("Company could not be created"));
                    }
                    // Reads the stored company back, so the result carries stored values rather
                    // than the request's values.
                    company = await _companyService.GetCompanyById(added.Id, currentUser);
                    if (company == null)
                    {
                        return (null, Err("Company could not be read back"));
                    }
                    result.CompanyCreated = true;
                }
                else if (anaf != null && Has(EditCompanies))
                {
                    // On an existing company only NIRC and phone are offered, never the name. The
                    // returned field names go into AnafFilled. Without EditCompanies this step is
                    // silently skipped rather than failing.
                    foreach (var field in await _companyService.FillMissingFieldsAsync(company.Id,
                        ValidNirc(anaf.RegistrationNumber), ValidPhone(anaf.Phone), currentUser))
                    {
                        result.AnafFilled.Add(field);
                    }
                }

                // All of these come from the stored record, so the CIF reflects what was saved.
                result.CompanyId = company.Id;
                result.Name = company.Name;
                result.Cif = company.Cif;
            }
            else
            {
                // The person branch makes no ANAF lookup.
                if (string.IsNullOrWhiteSpace(request.Cnp))
                {
                    return (null, Err("CNP is required"));
                }

                var person = await _personService.GetPersonByCnp(request.Cnp, currentUser, unitId);
                if (person == null)
                {
                    if (!request.CreateIfMissing)
                    {
                        return (null, Err("Person not found"));
                    }
                    // Either name alone is enough to create the person.
                    if (string.IsNullOrWhiteSpace(request.LastName) && string.IsNullOrWhiteSpace(request.FirstName))
                    {
                        return (null, Err("Person name is required to create a new person"));
                    }
                    if (!Has(EditPersons))
                    {
                        return (null, Err("Missing permission: " + EditPersons));
                    }

                    var addRequest = new PersonDTO
                    {
                        FirstName = request.FirstName?.Trim(),
                        LastName = request.LastName?.Trim(),
                        PersonalIdentificationNumber = request.Cnp.Trim(),
                        EmailAddress = request.EmailAddress,
                        PhoneNumber = request.PhoneNumber,
                    };
                    var added = await _personService.AddPerson(addRequest, currentUser, unitId);
                    if (added.Err || added.Id <= 0)
                    {
                        return (null, added.Err ? added : Err("Person could not be created"));
                    }
                    person = await _personService.GetPersonById(added.Id, currentUser);
                    if (person == null)
                    {
                        return (null, Err("Person could not be read back"));
                    }
                    result.PersonCreated = true;
                }

                result.PersonId = person.Id;
                // Built as last name then first name. If one part is null it concatenates as
                // empty, and Trim removes the leftover space.
                result.Name = (person.LastName + " " + person.FirstName).Trim();
                result.Cnp = person.PersonalIdentificationNumber;
            }

            // This is a default, replaced later by the matched account's display name when that
            // name is set.
            result.DisplayName = result.Name;

            // 2. Contul bancar.
            if (wantsAccount)
            {
                // Uses the id set in step 1 for the same branch, which is why the main record must
                // be resolved first.
                var existing = request.IsCompany
                    ? await _bankAccountService.GetBankAccountsByCompanyId(currentUser, result.CompanyId!.Value)
                    : await _bankAccountService.GetBankAccountsByPersonId(currentUser, result.PersonId!.Value);

                // A blank display name is treated as none, so that it compares equal to accounts
                // without one.
                string requestedDisplay = string.IsNullOrWhiteSpace(request.CompanyDisplayName) ? null : request.CompanyDisplayName.Trim();

                var matches = existing.Where(a => BankIbanHelper.NormalizeIban(a.Iban) == iban).ToList();
                // Among accounts with the same normalized IBAN, the code prefers one whose trimmed
                // display name equals the requested one, ignoring case; two missing names count as
                // equal. With no display name requested, it falls back to the first IBAN match. If
                // a name is requested and none matches, no account is found. For example, with an
                // existing account named "Shop", a request for "shop" reuses it, while a request
                // for "Depot" creates a second account with the same IBAN.
                var account = matches.FirstOrDefault(a =>
                        string.Equals(string.IsNullOrWhiteSpace(a.CompanyDisplayName) ? null : a.CompanyDisplayName.Trim(),
                            requestedDisplay, StringComparison.OrdinalIgnoreCase))
                    ?? (requestedDisplay == null ? matches.FirstOrDefault() : null);

                // Nu există cont → creare.
                if (account == null)
                {
                    // An error here is returned even though the main record was found or created.
                    if (!request.CreateIfMissing)
                    {
                        return (null, Err("Bank account not found"));
                    }
                    if (!Has(EditBankAccounts))
                    {
                        return (null, Err("Missing permission: " + EditBankAccounts));
                    }
                    // bankId: din request sau după IBAN; fără potrivire → bankId lipsă.
                    int? bankId = request.BankId;
                    // A BankId of zero or less is treated as absent, and the bank is looked up by
                    // IBAN; when no bank matches, the account is created without a BankId.
                    if (!bankId.HasValue || bankId <= 0)
                    {
                        bankId = (await _bankService.GetBankByIban(iban))?.Id;
                    }
                    // The IBAN is stored normalized, which is the same form used for matching
                    // above.
                    var addRequest = new BankAccountDTO
                    {
                        Iban = iban,
                        Name = request.BankAccountName,
                        CompanyDisplayName = requestedDisplay,
                        CompanyId = result.CompanyId,
                        PersonId = result.PersonId,
                        CurrencyId = request.CurrencyId,
                        BankId = bankId,
                    };
                    var added = await _bankAccountService.AddBankAccount(currentUser, addRequest, unitId);
                    if (added.Err || added.Id <= 0)
                    {
                        return (null, added.Err ? added : Err("Bank account could not be created"));
                    }
                    account = await _bankAccountService.GetBankAccountById(currentUser, added.Id);
                    if (account == null)
                    {
                        return (null, Err("Bank account could not be read back"));
                    }
                    result.BankAccountCreated = true;
                }

                result.BankAccountId = account.Id;
                result.BankId = account.BankId;
                result.Iban = account.Iban;
                // Bank is read through navigation and may be null, which leaves BankName null.
                result.BankName = account.Bank?.Name;

                // DisplayName: CompanyDisplayName-ul contului, dacă e setat.
                if (!string.IsNullOrWhiteSpace(account.CompanyDisplayName))
                {
                    result.DisplayName = account.CompanyDisplayName;
                }
            }

            return (result, new ResponseDetailDTO("OK", false));
        }

        /// <summary>
        /// Builds an error response with the given message and its error flag set to true.
        /// </summary>
        internal static ResponseDetailDTO Err(string msg) => new(msg, true);
    }
}

/*
 * Runs integration tests against the host that ProgramFactory builds, taking each service from a
 * fresh DI scope and checking both the values the services return and the rows read back through
 * the database context. Each test makes its own unit through NewUnit and uses random codes, CUIs
 * and CNPs from Letters and Digits, so tests that share one database in the ProgramCollection do
 * not collide on unique values. The ANAF and external API tests first register data on the local
 * HTTP server behind the StandIn client and then let the services call it. Where a call count
 * matters, a test reads that server's request log afterwards. Import tests build CSV text or an
 * Excel workbook in memory and pass it in as an IFormFile.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Interfaces;
using MelviLin.Models;
using MelviLin.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MelviLin.Tests;

// Banks, bank accounts, ANAF look-up, third-party resolve and the import of persons and companies.
// The ANAF and external-API cases need the stand-in server (stubs/start.sh).
[Collection(nameof(ProgramCollection))]
public class PartnersTests(ProgramFactory factory)
{
    /// <summary>
    /// Static, so every test shares one client for registering data on the local HTTP server at
    /// this base address and for reading its request log.
    /// </summary>
    private static readonly HttpClient StandIn = new() { BaseAddress = new Uri("http://127.0.0.1:8090") };

    /// <summary>
    /// Gives four random upper-case letters from A to Z, used as the bank code in SWIFT/BIC codes
    /// and in IBANs, where the four letters follow the country code and check digits. There are
    /// 26^4 = 456976 possible codes, which keeps most runs from reusing one.
    /// </summary>
    private static string Letters() => new(Enumerable.Range(0, 4).Select(_ => (char)('A' + Random.Shared.Next(26))).ToArray());

    /// <summary>
    /// Builds a string of count digits whose first digit is 1 to 9, so it never starts with zero
    /// and long.Parse keeps its length; Digits(3) may give "407", for example. With count 1 the
    /// range is empty and only the leading digit remains; with count 0 Enumerable.Range throws.
    /// </summary>
    private static string Digits(int count) =>
        Random.Shared.Next(1, 10) + string.Concat(Enumerable.Range(1, count - 1).Select(_ => Random.Shared.Next(10)));

    // A unit of its own with its company, and a plain (not super-admin) user of that unit.
    private static async Task<(int UnitId, int CompanyId, UserDTO User)> NewUnit(IAuthApplicationDbContext db)
    {
        // Reuses any stored language, or else creates one that is inserted along with the unit
        // through the navigation property.
        var language = await db.AuthLanguages.FirstOrDefaultAsync() ?? new AuthLanguage { Name = "Romanian", Code = "ro" };
        // The unit and its company are added as one graph, so a single SaveChangesAsync inserts
        // both and fills in the generated keys.
        var unit = new AuthUnit { Name = "Partners", Language = language, IsActive = true, Company = new AuthCompany { Name = "Unit company", IsActive = true } };
        db.AuthUnits.Add(unit);
        await db.SaveChangesAsync();
        // CompanyId is only set once saving has filled the foreign key from the new company. The
        // returned UserDTO sets just an id, this unit's id and a user name, and the tests use it
        // as a plain unit user.
        return (unit.Id, unit.CompanyId!.Value, new UserDTO { Id = 1, UnitId = unit.Id, UserName = "partners" });
    }

    /// <summary>
    /// Posts the objects as one JSON array and throws on a non-success status, so a test fails
    /// early when the local server is not running.
    /// </summary>
    private static async Task RegisterAnaf(params object[] companies) =>
        (await StandIn.PostAsJsonAsync("/_standin/anaf/companies", companies)).EnsureSuccessStatusCode();

    /// <summary>
    /// Wraps the bytes in a FormFile whose form field is "file" and whose file name carries the
    /// extension, such as persons.csv or firme.xlsx.
    /// </summary>
    private static IFormFile Upload(byte[] content, string name) => new FormFile(new MemoryStream(content), 0, content.Length, "file", name);

    [Fact]
    public async Task Bank_is_found_from_the_code_in_an_IBAN()
    {
        // A scope per test keeps scoped services and their database context from being shared with
        // other tests.
        using var scope = factory.Services.CreateScope();
        var banks = scope.ServiceProvider.GetRequiredService<IBankService>();
        // A random code, so the IBAN look-ups below can only match the bank this test adds.
        var code = Letters();

        var added = await banks.AddBank(new BankDTO
        {
            Name = "Banca " + code, Swiftcode = code + "ROBU", CountryCode = "RO",
            Address = new AddressDTO { Country = "Romania", County = "Cluj", Settlement = "Cluj-Napoca", Street = "Strada Memorandumului", Number = "2" }
        });
        Assert.False(added.Err, added.Message);

        // The IBAN is given in lower case with spaces, so a match shows that the look-up ignores
        // case and spacing when it takes the bank code.
        var found = await banks.GetBankByIban($"ro49 {code.ToLowerInvariant()} 1b31 0075 9384 0000");
        Assert.Equal(added.Id, found?.Id);
        Assert.Equal(("Banca " + code, "Cluj-Napoca"), (found.Name, found.Address?.Settlement));
        // A code made of digits cannot come from Letters, so no bank added here matches it, and
        // the look-up returns null rather than throwing.
        Assert.Null(await banks.GetBankByIban("RO49 9999 1B31 0075 9384 0000"));

        // A second bank whose BIC starts with the same code makes the IBAN ambiguous.
        Assert.False((await banks.AddBank(new BankDTO { Name = "Alta " + code, BicCode = code + "XXXX" })).Err);
        // The first bank's Swiftcode and the second bank's BicCode both start with the code, so
        // both fields take part in the match. The same IBAN in compact form then yields null
        // rather than either bank.
        Assert.Null(await banks.GetBankByIban($"RO49{code}1B31007593840000"));
    }

    [Fact]
    public async Task Bank_in_use_by_an_account_is_not_deleted()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var banks = scope.ServiceProvider.GetRequiredService<IBankService>();
        var accounts = scope.ServiceProvider.GetRequiredService<IBankAccountService>();
        var (unitId, _, user) = await NewUnit(db);
        var bankId = (await banks.AddBank(new BankDTO { Name = "Banca " + Letters(), Swiftcode = Letters() + "RO22" })).Id;
        // BankId is set explicitly. This account is the link that must block the bank's deletion.
        var accountId = (await accounts.AddBankAccount(user, new BankAccountDTO { Iban = "RO49AAAA1B31007593840000", BankId = bankId }, unitId)).Id;

        // While the account exists, deletion is refused with the title Bank.HasAssociatedAccounts,
        // and the bank row must remain.
        var refused = await banks.DeleteBank(bankId);
        Assert.True(refused.Err);
        Assert.Equal("Bank.HasAssociatedAccounts", refused.Title);
        Assert.True(await db.AuthBanks.AnyAsync(b => b.Id == bankId));

        // Once the account is deleted the link is gone, so the same bank deletion now succeeds and
        // the row disappears.
        Assert.False((await accounts.DeleteBankAccount(user, accountId)).Err);
        Assert.False((await banks.DeleteBank(bankId)).Err);
        Assert.False(await db.AuthBanks.AnyAsync(b => b.Id == bankId));
    }

    [Fact]
    public async Task Bank_account_of_a_unit_user_goes_to_the_callers_unit_and_its_company()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var accounts = scope.ServiceProvider.GetRequiredService<IBankAccountService>();
        var (unitId, companyId, user) = await NewUnit(db);
        // The second unit supplies a unitId that is not the caller's, and a user who must not see
        // the account.
        var (otherUnitId, _, otherUser) = await NewUnit(db);

        // The unitId argument names another unit; a unit user's account still belongs to the user's unit.
        var added = await accounts.AddBankAccount(user, new BankAccountDTO { Iban = "RO49BBBB1B31007593840000", Name = "Cont curent" }, otherUnitId);
        Assert.False(added.Err, added.Message);
        // Read without tracking, so the values come from the database rather than from entities
        // already tracked in this scope.
        var stored = await db.AuthBankAccounts.AsNoTracking().SingleAsync(a => a.Id == added.Id);
        Assert.Equal((unitId, companyId), (stored.UnitId, stored.CompanyId));
        Assert.Equal(added.Id, (await accounts.GetBankAccountsByCompanyId(user, companyId)).Single().Id);
        // Even when given the other unit's id, GetAllBankAccounts returns exactly this user's one
        // account, so the listing also follows the caller's unit.
        Assert.Equal(added.Id, (await accounts.GetAllBankAccounts(user, otherUnitId)).Single().Id);

        // The other unit's user can neither read nor delete the account: the read gives null and
        // the delete returns an error response.
        Assert.Null(await accounts.GetBankAccountById(otherUser, added.Id));
        Assert.True((await accounts.DeleteBankAccount(otherUser, added.Id)).Err);
        // An account that names both a company and a person is refused.
        Assert.True((await accounts.AddBankAccount(user, new BankAccountDTO { CompanyId = companyId, PersonId = 1 }, unitId)).Err);
    }

    [Fact]
    public async Task Anaf_answers_a_batch_of_CUIs_and_caches_them()
    {
        // Three random eight-digit CUIs: the first two are registered below, and the third stays
        // unknown to ANAF.
        var (alfa, beta, unknown) = (Digits(8), Digits(8), Digits(8));
        // The first company is registered with a numeric cui and the second with an RO-prefixed
        // string, so both shapes of the identifier appear in the answer.
        await RegisterAnaf(
            new { cui = long.Parse(alfa), denumire = "ALFA SRL", nrRegCom = "J12/1/2020", scpTVA = true, data_inregistrare = "2020-01-15", sdenumire_Judet = "CLUJ" },
            new { cui = "RO" + beta, denumire = "BETA SA", statusInactivi = true, dataInactivare = "2024-03-01" });
        using var scope = factory.Services.CreateScope();
        var anaf = scope.ServiceProvider.GetRequiredService<IAnafService>();

        // The input mixes an RO prefix, a leading space, an unknown code and a code containing a
        // letter. The expected result keeps the three valid codes in input order, with the prefix
        // and space removed, and drops the invalid one.
        var companies = await anaf.GetCompaniesByCuiAsync(new[] { "RO" + alfa, " " + beta, unknown, "12x" });
        Assert.Equal(new[] { alfa, beta, unknown }, companies.Select(c => c.Cui));
        Assert.Equal(("ALFA SRL", "J12/1/2020", true, new DateOnly(2020, 1, 15), "CLUJ"),
            (companies[0].Name, companies[0].RegistrationNumber, companies[0].VatPayer, companies[0].RegistrationDate, companies[0].County));
        // The second company is found, and is reported inactive together with its inactivation
        // date.
        Assert.Equal((true, true, new DateOnly(2024, 3, 1)), (companies[1].Found, companies[1].Inactive, companies[1].InactivationDate));
        Assert.False(companies[2].Found);

        // A code containing a letter gives null rather than a company.
        Assert.Null(await anaf.GetCompanyByCuiAsync("12x"));
        // The earlier batch already answered this CUI. The request log must contain it only once,
        // so this second call is answered without asking ANAF again.
        Assert.Equal("ALFA SRL", (await anaf.GetCompanyByCuiAsync(alfa)).Name);
        var asked = await StandIn.GetStringAsync("/_standin/anaf/requests");
        // The \b ends the match at the end of the number, so a longer CUI that starts with the
        // same digits is not counted.
        Assert.Single(Regex.Matches(asked, $"\"cui\":{alfa}\\b"));
    }

    [Fact]
    public async Task Anaf_out_of_reach_raises_its_error_and_resolve_goes_on_without_it()
    {
        // Every outgoing call of this host goes through a proxy port where nothing listens.
        await using var offline = factory.WithWebHostBuilder(b => b.ConfigureTestServices(s => s.ConfigureHttpClientDefaults(h =>
            h.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler { Proxy = new WebProxy("http://127.0.0.1:9"), UseProxy = true }))));
        // Services come from the offline host, so their outgoing HTTP calls go through the
        // unreachable proxy.
        using var scope = offline.Services.CreateScope();
        var (unitId, _, user) = await NewUnit(scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>());

        // A direct look-up turns the connection failure into AnafUnavailableException.
        await Assert.ThrowsAsync<AnafUnavailableException>(() => scope.ServiceProvider.GetRequiredService<IAnafService>().GetCompanyByCuiAsync(Digits(8)));

        // With CompleteFromAnaf set, Resolve still creates the company from the request's own
        // name. It reports the ANAF failure in AnafError, with AnafChecked false, instead of
        // failing the whole response.
        var (result, response) = await scope.ServiceProvider.GetRequiredService<IThirdPartyService>().Resolve(
            new ThirdPartyResolveRequest { IsCompany = true, CreateIfMissing = true, CompleteFromAnaf = true, Cif = Digits(8), Name = "Gamma SRL" }, user, unitId);
        Assert.False(response.Err, response.Message);
        Assert.True(result.CompanyCreated);
        Assert.False(result.AnafChecked);
        Assert.NotNull(result.AnafError);
    }

    [Fact]
    public async Task Resolve_creates_a_company_with_its_bank_account_once()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var thirdParty = scope.ServiceProvider.GetRequiredService<IThirdPartyService>();
        var (unitId, _, user) = await NewUnit(db);
        var code = Letters();
        var bankId = (await scope.ServiceProvider.GetRequiredService<IBankService>().AddBank(new BankDTO { Name = "Banca " + code, Swiftcode = code + "RO22" })).Id;
        var cif = Digits(8);
        // The name has surrounding spaces and the IBAN is lower case with spaces. The asserts
        // expect a trimmed name and an IBAN stored in upper case without spaces, linked to the
        // bank found from its code.
        var request = new ThirdPartyResolveRequest { IsCompany = true, CreateIfMissing = true, Cif = cif, Name = " Omega SRL ", Iban = $"ro49 {code} 1b31 0075 9384 0000" };

        var (first, response) = await thirdParty.Resolve(request, user, unitId);
        Assert.False(response.Err, response.Message);
        Assert.True(first.CompanyCreated && first.BankAccountCreated);
        Assert.Equal(("Omega SRL", bankId, "Banca " + code), (first.Name, first.BankId, first.BankName));
        var account = await db.AuthBankAccounts.AsNoTracking().SingleAsync(a => a.Id == first.BankAccountId);
        Assert.Equal(($"RO49{code}1B31007593840000", first.CompanyId, unitId, bankId), (account.Iban, account.CompanyId, account.UnitId, account.BankId));

        // Resolving the same request again must find the company by its CIF and the account by its
        // IBAN, and create neither.
        var (second, again) = await thirdParty.Resolve(request, user, unitId);
        Assert.False(again.Err, again.Message);
        Assert.False(second.CompanyCreated || second.BankAccountCreated);
        Assert.Equal((first.CompanyId, first.BankAccountId), (second.CompanyId, second.BankAccountId));
        // After two calls exactly one company with this CIF exists.
        Assert.Equal(1, await db.AuthCompanies.CountAsync(c => c.Cif == cif));
    }

    [Fact]
    public async Task Resolve_person_needs_CreateIfMissing_and_permission()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var thirdParty = scope.ServiceProvider.GetRequiredService<IThirdPartyService>();
        var (unitId, _, user) = await NewUnit(db);
        var cnp = Digits(13);
        // IsCompany is left unset, so the request resolves a person by CNP, and the IBAN's code
        // cannot match any bank code from Letters.
        var request = new ThirdPartyResolveRequest { Cnp = cnp, FirstName = "Ana", LastName = "Pop", Iban = "RO49 9999 0000 1111 2222 3333" };

        // Without CreateIfMissing, a person who does not exist is an error with this message.
        Assert.Equal("Person not found", (await thirdParty.Resolve(request, user, unitId)).Item2.Message);
        request.CreateIfMissing = true;
        // The last argument is a permission check that receives each permission name. Here it
        // denies only EditPersons, so the call fails naming that permission and no person is
        // stored.
        Assert.Equal("Missing permission: EditPersons", (await thirdParty.Resolve(request, user, unitId, p => p != "EditPersons")).Item2.Message);
        Assert.False(await db.AuthPersons.AnyAsync(p => p.PersonalIdentificationNumber == cnp));

        // An IBAN whose code names no bank still gets its account, without a bank.
        var (result, response) = await thirdParty.Resolve(request, user, unitId, p => true);
        // Passing a check that allows every permission lets the person and the account both be
        // created.
        Assert.False(response.Err, response.Message);
        Assert.True(result.PersonCreated && result.BankAccountCreated);
        // The display name is the last name followed by the first name, and BankId stays null.
        Assert.Equal(("Pop Ana", null), (result.Name, result.BankId));
        var person = await db.AuthPersons.AsNoTracking().SingleAsync(p => p.PersonalIdentificationNumber == cnp);
        // The new person is stored under the caller's unit with the returned id.
        Assert.Equal((result.PersonId, (int?)unitId), (person.Id, person.UnitId));
        Assert.Equal(person.Id, (await db.AuthBankAccounts.AsNoTracking().SingleAsync(a => a.Id == result.BankAccountId)).PersonId);
    }

    [Fact]
    public async Task Resolve_completes_a_new_company_from_ANAF()
    {
        var cif = Digits(8);
        // The registered data carries a phone number with spaces, an inactive flag and an address,
        // so the test can check which fields Resolve copies.
        await RegisterAnaf(new { cui = long.Parse(cif), denumire = "DELTA CONSTRUCT SRL", nrRegCom = "J12/345/2019", telefon = "0264 555 123", statusInactivi = true, adresa = "CLUJ-NAPOCA, STR. MICA NR. 1" });
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var (unitId, _, user) = await NewUnit(db);

        var (result, response) = await scope.ServiceProvider.GetRequiredService<IThirdPartyService>().Resolve(
            new ThirdPartyResolveRequest { IsCompany = true, CreateIfMissing = true, CompleteFromAnaf = true, Cif = "RO" + cif }, user, unitId);
        Assert.False(response.Err, response.Message);
        // The request holds only the RO-prefixed CIF. ANAF found the company and reported it
        // inactive, and the company was still created.
        Assert.True(result.CompanyCreated && result.AnafChecked && result.AnafFound && result.AnafInactive);
        // AnafFilled lists the fields taken from ANAF in the order name, nirc, phone. The address
        // is not among them and comes back separately in AnafAddress.
        Assert.Equal(new[] { "name", "nirc", "phone" }, result.AnafFilled);
        Assert.Equal("CLUJ-NAPOCA, STR. MICA NR. 1", result.AnafAddress);
        var company = await db.AuthCompanies.AsNoTracking().SingleAsync(c => c.Id == result.CompanyId);
        // The phone number is stored with its spaces removed, and the company belongs to the
        // caller's unit.
        Assert.Equal(("DELTA CONSTRUCT SRL", "J12/345/2019", "0264555123", unitId), (company.Name, company.Nirc, company.PhoneNumber, company.UnitId));
    }

    [Fact]
    public async Task Csv_import_adds_persons_and_fills_only_what_existing_ones_miss()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var persons = scope.ServiceProvider.GetRequiredService<IPersonService>();
        var (unitId, _, user) = await NewUnit(db);
        var (known, fresh) = (Digits(13), Digits(13));
        // A stored person with a CNP that a CSV row repeats, but with no email yet.
        var knownId = (await persons.AddPerson(new PersonDTO { FirstName = "Ana", LastName = "Pop", PersonalIdentificationNumber = known }, user, unitId)).Id;
        // A stored person without a CNP, whose missing email must stay empty after the import.
        var pinLessId = (await persons.AddPerson(new PersonDTO { FirstName = "Fara", LastName = "Cnp" }, user, unitId)).Id;
        // Semicolon-separated text with a header of property names, where columns prefixed with
        // Address_ fill the person's address.
        var csv = "FirstName;LastName;PersonalIdentificationNumber;EmailAddress;Address_Settlement;Address_Street\n" +
                  $"Ana;Pop;{known};ana@example.ro;;\n" +
                  $"Nul\0;Rand;{Digits(13)};nul@example.ro;;\n" + // PostgreSQL refuses a NUL character: this row is not saved
                  $"Ion;Rus;{fresh};ion@example.ro;Cluj-Napoca;Strada Horea, bloc 3\n" +
                  "Alt;Nume;;alt@example.ro;;\n";

        var result = await scope.ServiceProvider.GetRequiredService<IImportPersonsService>()
            .ImportPersonsFromCsv(unitId, user, Upload(Encoding.UTF8.GetBytes(csv), "persons.csv"), false, null);

        // Only the three saved rows are returned, in file order.
        Assert.Equal(new[] { "Ana", "Ion", "Alt" }, result.Persons.Select(p => p.FirstName));
        var stored = await db.AuthPersons.AsNoTracking().Include(p => p.AuthPersonAddresses).ThenInclude(pa => pa.Address)
            .Where(p => p.UnitId == unitId).ToListAsync();
        // The row with the known CNP fills in the email the stored person lacked, instead of
        // adding a second person.
        Assert.Equal("ana@example.ro", stored.Single(p => p.Id == knownId).EmailAddress);
        // The CNP-less row is not merged into the stored person without a CNP, so that person
        // still has no email.
        Assert.Null(stored.Single(p => p.Id == pinLessId).EmailAddress);
        // A row without CNP is added beside the person without CNP already stored.
        Assert.Equal("alt@example.ro", stored.Single(p => p.FirstName == "Alt").EmailAddress);
        var ion = stored.Single(p => p.PersonalIdentificationNumber == fresh);
        Assert.Equal(("ion@example.ro", "Strada Horea, bloc 3"), (ion.EmailAddress, ion.AuthPersonAddresses.Single().Address.Street));
    }

    [Fact]
    public async Task Excel_import_adds_companies_with_active_contact_persons()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var (unitId, _, user) = await NewUnit(db);
        var (cif1, cif2, cnp1, cnp2) = (Digits(8), Digits(8), Digits(13), Digits(13));
        // A header of company columns plus ContactPerson_ columns giving one contact per row. The
        // all-empty row between the two companies must be skipped.
        string[][] cells =
        {
            new[] { "Name", "Cif", "EmailAddress", "Address_Settlement", "ContactPerson_FirstName", "ContactPerson_LastName", "ContactPerson_PersonalIdentificationNumber" },
            new[] { "Alfa Impex SRL", cif1, "office@alfa.ro", "Turda", "Maria", "Ionescu", cnp1 },
            new[] { "", "", "", "", "", "", "" },
            new[] { "Beta Trans SA", cif2, "", "", "Dan", "Mureșan", cnp2 },
        };
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Firme");
        // Writes row r, column c into the 1-based cell (r + 1, c + 1), so the header lands in row
        // 1.
        for (var r = 0; r < cells.Length; r++)
            for (var c = 0; c < cells[r].Length; c++)
                sheet.Cell(r + 1, c + 1).Value = cells[r][c];
        using var file = new MemoryStream();
        // Saves the workbook as xlsx into the stream, whose bytes are then uploaded under an .xlsx
        // name.
        workbook.SaveAs(file);

        // Passing true, as the company CSV test also does, fills result.Companies; the person
        // imports pass false.
        var result = await scope.ServiceProvider.GetRequiredService<IImportPersonsService>()
            .ImportPersonsFromExcel(unitId, user, Upload(file.ToArray(), "firme.xlsx"), true, null);

        Assert.Equal(new[] { "Alfa Impex SRL", "Beta Trans SA" }, result.Companies.Select(c => c.Name));
        var companies = await db.AuthCompanies.AsNoTracking().Include(c => c.AuthCompanyLocations).ThenInclude(l => l.Address)
            .Where(c => c.UnitId == unitId && (c.Cif == cif1 || c.Cif == cif2)).OrderBy(c => c.Name).ToListAsync();
        Assert.Equal(new[] { "Alfa Impex SRL", "Beta Trans SA" }, companies.Select(c => c.Name));
        // The Address_Settlement column becomes the first company's single location address.
        Assert.Equal("Turda", companies[0].AuthCompanyLocations.Single().Address.Settlement);
        var contacts = scope.ServiceProvider.GetRequiredService<IContactPersonsService>();
        // Each company gets exactly one contact person: the first is matched by CNP, and the
        // second by a last name that contains a diacritic.
        Assert.Equal(cnp1, (await contacts.GetContactPersonsForCompanyAsync(companies[0].Id)).Single().PersonalIdentificationNumber);
        Assert.Equal("Mureșan", (await contacts.GetContactPersonsForCompanyAsync(companies[1].Id)).Single().LastName);
    }

    [Fact]
    public async Task Csv_import_lists_only_the_companies_it_saved()
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var (unitId, _, user) = await NewUnit(db);
        // Three company rows, where the middle name contains a NUL character.
        var csv = $"Name;Cif\nAlfa SRL;{Digits(8)}\nNul\0 SRL;{Digits(8)}\nGama SA;{Digits(8)}\n";

        var result = await scope.ServiceProvider.GetRequiredService<IImportPersonsService>()
            .ImportPersonsFromCsv(unitId, user, Upload(Encoding.UTF8.GetBytes(csv), "firme.csv"), true, null);

        // Both the returned list and the stored rows leave out the middle company, so the result
        // reflects what was saved, not what was read.
        Assert.Equal(new[] { "Alfa SRL", "Gama SA" }, result.Companies.Select(c => c.Name));
        Assert.Equal(new[] { "Alfa SRL", "Gama SA" }, await db.AuthCompanies.Where(c => c.UnitId == unitId && c.Cif != null).OrderBy(c => c.Name).Select(c => c.Name).ToArrayAsync());
    }

    [Fact]
    public async Task Api_import_maps_json_paths_to_persons()
    {
        // A short random API name keeps this test's account and data apart on the local server.
        var api = "partners-" + Guid.NewGuid().ToString("N")[..8];
        (await StandIn.PostAsJsonAsync("/_standin/extapi/accounts", new { username = api, password = "secret" })).EnsureSuccessStatusCode();
        // Two persons posted as nested JSON objects; only the first has an address object.
        var (cnp1, cnp2) = (Digits(13), Digits(13));
        (await StandIn.PostAsJsonAsync($"/_standin/extapi/data?path={api}/persons", new object[]
        {
            new { nume = new { prenume = "Elena", familie = "Stan" }, cnp = cnp1, contact = new { email = "elena@example.ro" }, adresa = new { localitate = "Iasi" } },
            new { nume = new { prenume = "Radu", familie = "Marin" }, cnp = cnp2, contact = new { email = "radu@example.ro" } },
        })).EnsureSuccessStatusCode();
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var (unitId, _, user) = await NewUnit(db);
        // The login templates hold {{username}}, {{password}} and {{token}} placeholders next to
        // ClientId and ClientPassword. LinkObjects maps each person property to a dot path inside
        // each returned object, for example nume.prenume to FirstName.
        var import = new APIimportDto
        {
            ApiCredential = new AuthApiCredential
            {
                Urllogin = $"http://127.0.0.1:8090/extapi/{api}/login", Urlapi = $"http://127.0.0.1:8090/extapi/{api}/persons",
                ClientId = api, ClientPassword = "secret", JsonSettings = "{\"page\":1}",
                LoginRequestTemplate = "{\"username\":\"{{username}}\",\"password\":\"{{password}}\"}", LoginResponseTemplate = "{\"token\":\"{{token}}\"}"
            },
            LinkObjects = new List<KeyValueString>
            {
                new("FirstName", "nume.prenume"), new("LastName", "nume.familie"), new("PersonalIdentificationNumber", "cnp"),
                new("EmailAddress", "contact.email"), new("Address_Settlement", "adresa.localitate")
            }
        };

        // Passing false imports persons, as in the CSV person import.
        var result = await scope.ServiceProvider.GetRequiredService<IImportPersonsService>().ImportPersonsFromApi(unitId, user, import, false);

        Assert.Equal(new[] { "Elena", "Radu" }, result.Persons.Select(p => p.FirstName));
        var stored = await db.AuthPersons.AsNoTracking().Include(p => p.AuthPersonAddresses).ThenInclude(pa => pa.Address)
            .Where(p => p.UnitId == unitId).OrderBy(p => p.FirstName).ToListAsync();
        // Rows are ordered by first name, so the expected CNP and email pairs follow that order.
        Assert.Equal(new[] { (cnp1, "elena@example.ro"), (cnp2, "radu@example.ro") }, stored.Select(p => (p.PersonalIdentificationNumber, p.EmailAddress)));
        // Only the first person had an address object, and it becomes that person's single
        // address.
        Assert.Equal("Iasi", stored[0].AuthPersonAddresses.Single().Address.Settlement);
    }
}

/*
 * Integration tests for the person, address, company, company-address link, client, contact-person
 * and paper services, run against the database behind ProgramFactory. Each test opens a scope and,
 * through NewUnitUser, a new unit with a plain caller in it. Random CNPs, CIFs and phone numbers
 * from Digits keep lookups from matching rows left by other tests. Tests check the returned Err,
 * Id, Title or Message and the stored rows. Before some reads they clear the context's change
 * tracker, so entities tracked from earlier calls are dropped.
 */
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace MelviLin.Tests;

// Persons, addresses, companies, contact persons, clients and papers.
[Collection(nameof(ProgramCollection))]
public class OrganisationTests(ProgramFactory factory)
{
    /// <summary>
    /// NextInt64 takes the upper bound as exclusive, so the result always has 13 digits with a
    /// non-zero first digit. Callers cut it with [..8] when they need CIFs or phone suffixes.
    /// </summary>
    private static string Digits() => Random.Shared.NextInt64(1_000_000_000_000, 9_999_999_999_999).ToString();

    /// <summary>
    /// Sorts by Id so the string follows insertion order. Each address becomes
    /// "county/settlement/street/stair", and a null part interpolates as an empty string, so an
    /// address with only county 22 and stair C prints "22///C".
    /// </summary>
    private static string Codes(IEnumerable<AuthAddress> addresses) =>
        string.Join(";", addresses.OrderBy(a => a.Id).Select(a => $"{a.CountyCode}/{a.SettlementCode}/{a.StreetCode}/{a.Stair}"));

    // A unit of its own and a plain (not super-admin) user of it.
    private static async Task<UserDTO> NewUnitUser(IServiceProvider services)
    {
        var db = services.GetRequiredService<IAuthApplicationDbContext>();
        // Uses any existing language, or a new Romanian one when the table is empty; the new one
        // is saved together with the unit.
        var language = await db.AuthLanguages.FirstOrDefaultAsync() ?? new AuthLanguage { Name = "Romanian", Code = "ro" };
        var unit = new AuthUnit { Name = "Organisation", Language = language, IsActive = true };
        db.AuthUnits.Add(unit);
        await db.SaveChangesAsync();
        // Only the unit is saved. The returned UserDTO is built in memory, with no super-admin or
        // admin flag, and carries the new unit's id.
        return new UserDTO { Id = 1, UnitId = unit.Id, UserName = "org" };
    }

    [Fact]
    public async Task Person_is_added_with_addresses_found_edited_synced_and_deleted()
    {
        using var scope = factory.Services.CreateScope();
        var persons = scope.ServiceProvider.GetRequiredService<IPersonService>();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var user = await NewUnitUser(scope.ServiceProvider);
        // The 13-digit number serves as the CNP and makes the last name and e-mail unique as well.
        var cnp = Digits();

        // The addresses are given by country, county, settlement and street names only; the
        // service is expected to fill in their codes.
        var added = await persons.AddPerson(new PersonDTO
        {
            FirstName = "Ana", LastName = "Pop" + cnp, PersonalIdentificationNumber = cnp, EmailAddress = $"ana.{cnp}@org.test",
            Addresses = new List<AddressDTO>
            {
                new() { Country = "Romania", County = "Cluj", Settlement = "Cluj Napoca", Street = "Str. Memorandumului", Stair = "A" },
                new() { Country = "România", County = "Iasi", Settlement = "Iași", Street = "Bulevardul Carol I" }
            }
        }, user, 0);
        // Passing the message makes a failed add print the service's reason.
        Assert.False(added.Err, added.Message);
        // The lambda re-runs the query on each call and reads the person's addresses through the
        // link rows.
        var stored = () => db.AuthPersonAddresses.AsNoTracking().Where(pa => pa.PersonId == added.Id).Select(pa => pa.Address).ToList();
        // The two name spellings, with and without diacritics, both resolve to codes. The first
        // address keeps stair A; the second has none, so its string ends in "/".
        Assert.Equal("12/54984/1/A;22/95079/2/", Codes(stored()));
        // The person's unit comes from the caller, not from the DTO.
        Assert.Equal(user.UnitId, (await db.AuthPersons.AsNoTracking().SingleAsync(p => p.Id == added.Id)).UnitId);
        // The leading space is expected to be ignored when looking up by CNP.
        Assert.Equal(added.Id, (await persons.GetPersonByCnp(" " + cnp, user, 0)).Id);
        Assert.Equal(added.Id, (await persons.GetPersonByEmailAsync($"ana.{cnp}@org.test", user)).Id);
        Assert.Equal(added.Id, (await persons.GetPersonByQueryAsync("Pop" + cnp, user.UnitId.Value, user)).Id);
        Assert.Equal(added.Id, Assert.Single(await persons.GetAllPersons(user, null)).Id);

        // Edit keeps the Cluj address with another stair, drops Iași and adds București.
        var person = await persons.GetPersonById(added.Id, user);
        // The Cluj address is picked by county code, so its id and codes go back unchanged with
        // only the stair altered.
        var cluj = person.Addresses.Single(a => a.CountyCode == 12);
        cluj.Stair = "B";
        person.FirstName = "Ana Maria";
        // The new address is given by codes and a street name only; no street code results, hence
        // the empty third part below.
        person.Addresses = new List<AddressDTO> { cluj, new() { CountyCode = 40, SettlementCode = 179132, Street = "Calea Victoriei" } };
        Assert.False((await persons.EditPerson(added.Id, person, user)).Err);
        Assert.Equal("12/54984/1/B;40/179132//", Codes(stored()));
        Assert.Equal("Ana Maria", (await db.AuthPersons.AsNoTracking().SingleAsync(p => p.Id == added.Id)).FirstName);

        var addressIds = stored().Select(a => a.Id).ToList();
        // The sync replaces the whole address list with one entry of county 22 and stair C.
        Assert.False((await persons.SyncPersonAddresses(added.Id, new List<AddressDTO> { new() { CountyCode = 22, Stair = "C" } }, user)).Err);
        Assert.Equal("22///C", Codes(stored()));
        // The replaced addresses are deleted from the address table, not only unlinked.
        Assert.False(await db.AuthAddresses.AnyAsync(a => addressIds.Contains(a.Id)));

        // After a soft delete the person drops out of the listing, but the row stays for the hard
        // delete below.
        Assert.False((await persons.SoftDeletePerson(added.Id, user)).Err);
        Assert.Empty(await persons.GetAllPersons(user, null));
        addressIds = stored().Select(a => a.Id).ToList();
        // The hard delete removes the person and its address rows; deleting it again reports Err.
        Assert.False((await persons.DeletePerson(added.Id, user)).Err);
        Assert.False(await db.AuthPersons.AnyAsync(p => p.Id == added.Id));
        Assert.False(await db.AuthAddresses.AnyAsync(a => addressIds.Contains(a.Id)));
        Assert.True((await persons.DeletePerson(added.Id, user)).Err);
    }

    [Fact]
    public async Task AddPerson_checks_the_CNP_in_the_callers_unit_and_reports_a_failed_save()
    {
        using var scope = factory.Services.CreateScope();
        var persons = scope.ServiceProvider.GetRequiredService<IPersonService>();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var user = await NewUnitUser(scope.ServiceProvider);
        var cnp = Digits();

        Assert.False((await persons.AddPerson(new PersonDTO { FirstName = "Ion", PersonalIdentificationNumber = cnp }, user, 0)).Err);
        // A second add with the same CNP in the caller's unit fails, and Title carries the message
        // key.
        var again = await persons.AddPerson(new PersonDTO { FirstName = "Ion", PersonalIdentificationNumber = cnp }, user, 0);
        Assert.True(again.Err);
        Assert.Equal("Person.PersonSameCNP", again.Title);

        // PostgreSQL refuses a NUL character in text, so this save fails; the next add still works.
        var failed = await persons.AddPerson(new PersonDTO { FirstName = "Bad\0Name", PersonalIdentificationNumber = Digits() }, user, 0);
        // The failed save is reported as Err rather than thrown.
        Assert.True(failed.Err);
        Assert.False((await persons.AddPerson(new PersonDTO { FirstName = "Dan", PersonalIdentificationNumber = Digits() }, user, 0)).Err);
        // Only the two successful adds are stored in the unit; the failed person is absent.
        Assert.Equal(new[] { "Dan", "Ion" }, db.AuthPersons.Where(p => p.UnitId == user.UnitId).Select(p => p.FirstName).OrderBy(n => n).ToArray());
    }

    [Fact]
    public async Task Addresses_get_Romanian_codes_keep_the_stair_and_are_deleted()
    {
        using var scope = factory.Services.CreateScope();
        var addresses = scope.ServiceProvider.GetRequiredService<IAddressService>();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var unitId = (await NewUnitUser(scope.ServiceProvider)).UnitId;
        // Every address here carries the new unit's id, so this query sees only this test's rows.
        var stored = () => db.AuthAddresses.AsNoTracking().Where(a => a.UnitId == unitId).ToList();

        // The county is given as "Municipiul București" and still resolves to codes.
        var added = await addresses.AddAddress(new AddressDTO { UnitId = unitId, Country = "Romania", County = "Municipiul București", Settlement = "București", Street = "Bd. Unirii" });
        Assert.False(added.Err, added.Message);
        Assert.Equal("40/179132/2/", Codes(stored()));

        // The edit moves the address to another county and settlement and adds stair C, without a
        // Country.
        Assert.False((await addresses.EditAddress(added.Id, new AddressDTO { UnitId = unitId, County = "Iasi", Settlement = "Iași", Street = "Strada Lăpușneanu", Stair = "C" })).Err);
        // Without a county, even the settlement "Dej" gets no codes, so both rows print as "///"
        // plus their stair.
        Assert.False((await addresses.AddAddresses(new List<AddressDTO> { new() { UnitId = unitId, Settlement = "Dej", Stair = "1" }, new() { UnitId = unitId, Stair = "2" } })).Err);
        Assert.Equal("22/95079/3/C;///1;///2", Codes(stored()));
        Assert.Equal("Iași", (await addresses.GetAddressById(added.Id)).Settlement);
        // Id 0 matches no address and reports Err.
        Assert.True((await addresses.EditAddress(0, new AddressDTO())).Err);

        Assert.False((await addresses.DeleteAddress(added.Id)).Err);
        // Only the two addresses without codes remain after the delete; a repeated delete reports
        // Err.
        Assert.Equal(2, stored().Count);
        Assert.True((await addresses.DeleteAddress(added.Id)).Err);
    }

    [Fact]
    public async Task Company_is_added_with_VAT_types_and_addresses_found_by_CIF_edited_and_deleted()
    {
        using var scope = factory.Services.CreateScope();
        var companies = scope.ServiceProvider.GetRequiredService<ICompanyService>();
        var persons = scope.ServiceProvider.GetRequiredService<IPersonService>();
        var contacts = scope.ServiceProvider.GetRequiredService<IContactPersonsService>();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var user = await NewUnitUser(scope.ServiceProvider);
        // Both VAT types are saved first so their database ids exist; the exempt type carries one
        // VATEX code.
        var standard = new CommonVatType();
        var exempt = new CommonVatType { CommonVatexCodes = { new CommonVatexCode() } };
        db.CommonVatTypes.AddRange(standard, exempt);
        await db.SaveChangesAsync();
        // The first 8 digits serve as the CIF.
        var cif = Digits()[..8];

        var added = await companies.AddCompany(new CompanyDTO
        {
            Name = "Firma " + cif, Cif = cif, IsVATPayer = true,
            VatTypes = new List<CompanyVatTypeDTO>
            {
                new() { VatTypeId = standard.Id, Rate = 19, IsDefault = true },
                new() { VatTypeId = exempt.Id, Rate = 19, VatexId = exempt.CommonVatexCodes.Single().Id, ExemptionReason = " art. 292 " }
            },
            Addresses = new List<AddressDTO>
            {
                new() { Country = "Romania", County = "Cluj", Settlement = "Turda", Street = "Piața Republicii", Stair = "A" },
                new() { Country = "Romania", County = "Cluj", Settlement = "Dej" }
            }
        }, user, 0);
        Assert.False(added.Err, added.Message);
        // The same CIF in the same unit is refused with the "Company.CompanySameCIF" title.
        var again = await companies.AddCompany(new CompanyDTO { Name = "Copie", Cif = cif }, user, 0);
        Assert.Equal("Company.CompanySameCIF", again.Title);
        Assert.True(again.Err);

        // Clears tracked entities so the read below starts from the saved data.
        db.Instance.ChangeTracker.Clear();
        // The "ro " prefix is expected to be stripped before matching the CIF.
        var company = await companies.GetCompanyByCif("ro " + cif, user, 0);
        Assert.Equal(added.Id, company.Id);
        Assert.Equal(user.UnitId, company.UnitId);
        // The standard type keeps rate 19 and the default flag, giving "19/True/". The exempt type
        // is stored with rate 0 and the trimmed reason, giving "0/False/art. 292".
        Assert.Equal("19/True/;0/False/art. 292", string.Join(";", company.VatTypes.OrderBy(v => v.VatTypeId).Select(v => $"{v.Rate:0}/{v.IsDefault}/{v.ExemptionReason}")));
        // Both addresses resolve to codes in the same county. The second address was given no
        // street, so its street part is empty.
        Assert.Equal("12/55268/8/A;12/55017//", Codes(db.AuthCompanyLocations.Where(l => l.CompanyId == added.Id).Select(l => l.Address)));
        Assert.Equal(added.Id, Assert.Single(await companies.GetAllCompanies(user, user.UnitId.Value)).Id);
        // A blank CIF is no duplicate of another blank one.
        Assert.False((await companies.AddCompany(new CompanyDTO { Name = "Fara CIF" }, user, 0)).Err);
        // A second company with no CIF is accepted as well.
        Assert.False((await companies.AddCompany(new CompanyDTO { Name = "Fara CIF" }, user, 0)).Err);

        // Keeps only the first address, with a new stair, and drops the exempt VAT type before the
        // edit.
        var turda = company.Addresses.Single(a => a.Settlement == "Turda");
        turda.Stair = "B";
        company.Addresses = new List<AddressDTO> { turda };
        company.VatTypes.RemoveAll(v => v.VatTypeId == exempt.Id);
        Assert.False((await companies.EditCompany(added.Id, company, user)).Err);
        // The tracker is cleared again so the edited company is read fresh.
        db.Instance.ChangeTracker.Clear();
        var edited = await companies.GetCompanyById(added.Id, user);
        Assert.Equal("B", Assert.Single(edited.Addresses).Stair);
        Assert.Equal(standard.Id, Assert.Single(edited.VatTypes).VatTypeId);

        var person = await persons.AddPerson(new PersonDTO { FirstName = "Contact", PersonalIdentificationNumber = Digits() }, user, 0);
        // Links an existing person to the company by id only.
        await contacts.AddContactPersonToCompany(new CompanyContactPersonDTO { CompanyId = added.Id, Person = new PersonDTO { Id = person.Id } }, user);
        Assert.Equal(person.Id, Assert.Single(await companies.GetContactPersonsForCompanyAsync(added.Id)).Id);
        // Both fields were empty, so the call fills them and returns their names, "nirc" and
        // "phone".
        Assert.Equal(new[] { "nirc", "phone" }, await companies.FillMissingFieldsAsync(added.Id, "J12/1/2020", "0264 000 000", user));
        Assert.Equal("J12/1/2020", (await db.AuthCompanies.AsNoTracking().SingleAsync(c => c.Id == added.Id)).Nirc);

        Assert.False((await companies.SoftDeleteCompany(added.Id, user)).Err);
        // After a soft delete the company no longer resolves by CIF.
        Assert.Null(await companies.GetCompanyByCif(cif, user, 0));
        // A plain caller gets Err for the hard delete, while a super-admin caller succeeds.
        Assert.True((await companies.DeleteCompany(added.Id, user)).Err);
        Assert.False((await companies.DeleteCompany(added.Id, new UserDTO { IsSuperAdmin = true })).Err);
        Assert.False(await db.AuthCompanies.AnyAsync(c => c.Id == added.Id));
        // The hard delete also removes the company's contact-person links.
        Assert.False(await db.AuthCompanyContactPeople.AnyAsync(c => c.CompanyId == added.Id));
    }

    [Fact]
    public async Task Company_address_link_reports_success_and_failure_the_right_way_round()
    {
        using var scope = factory.Services.CreateScope();
        var links = scope.ServiceProvider.GetRequiredService<ICompanyAddress>();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var user = await NewUnitUser(scope.ServiceProvider);
        // The company and address are inserted directly, so only the link service is under test.
        var company = new AuthCompany { Name = "Link", UnitId = user.UnitId };
        var address = new AuthAddress { Settlement = "Gherla" };
        db.AuthCompanies.Add(company);
        db.AuthAddresses.Add(address);
        await db.SaveChangesAsync();

        // A successful link returns Err false; the stored link row is then read back to get its
        // id.
        Assert.False((await links.AddCompanyAddress(new CompanyLocationDTO { AddressId = address.Id, CompanyId = company.Id }, user)).Err);
        var link = await db.AuthCompanyLocations.AsNoTracking().SingleAsync(l => l.CompanyId == company.Id);
        Assert.False((await links.DeleteCompanyAddress(link.Id, user)).Err);
        Assert.False(await db.AuthCompanyLocations.AnyAsync(l => l.CompanyId == company.Id));
        // Deleting the already removed link reports Err.
        Assert.True((await links.DeleteCompanyAddress(link.Id, user)).Err);
        // No address -1: the foreign key refuses the row.
        Assert.True((await links.AddCompanyAddress(new CompanyLocationDTO { AddressId = -1, CompanyId = company.Id }, user)).Err);
    }

    [Fact]
    public async Task Clients_are_found_by_the_phone_and_email_of_their_contacts_updated_and_deleted()
    {
        using var scope = factory.Services.CreateScope();
        var clients = scope.ServiceProvider.GetRequiredService<IClientService>();
        var persons = scope.ServiceProvider.GetRequiredService<IPersonService>();
        var companies = scope.ServiceProvider.GetRequiredService<ICompanyService>();
        var contacts = scope.ServiceProvider.GetRequiredService<IContactPersonsService>();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var user = await NewUnitUser(scope.ServiceProvider);
        int unitId = user.UnitId.Value;
        // Both phones start with "07" followed by 8 random digits; the contact's e-mail reuses its
        // phone to stay unique.
        string phone = "07" + Digits()[..8], contactPhone = "07" + Digits()[..8], email = $"contact.{contactPhone}@org.test";

        var person = await persons.AddPerson(new PersonDTO { FirstName = "Ion", LastName = "Client", PhoneNumber = phone, PersonalIdentificationNumber = Digits() }, user, 0);
        var contact = await persons.AddPerson(new PersonDTO { FirstName = "Eva", PhoneNumber = contactPhone, EmailAddress = email, PersonalIdentificationNumber = Digits() }, user, 0);
        var company = await companies.AddCompany(new CompanyDTO { Name = "Client SRL", Cif = Digits()[..8] }, user, 0);
        await contacts.AddContactPersonToCompany(new CompanyContactPersonDTO { CompanyId = company.Id, Person = new PersonDTO { Id = contact.Id } }, user);
        // One client points at a person, the other at a company with a contact person.
        var personClient = await clients.AddClientAsync(new ClientDTO { Name = "Persoana fizica", PersonId = person.Id }, user, 0);
        var companyClient = await clients.AddClientAsync(new ClientDTO { Name = "Client SRL", IsCompany = true, CompanyId = company.Id }, user, 0);
        Assert.False(companyClient.Err, companyClient.Message);

        // The trailing space is expected to be ignored. A person client is found through its own
        // person's phone.
        Assert.Equal(personClient.Id, (await clients.GetClientByContactPersonPhoneNumberAsync(phone + " ", unitId)).Id);
        // A company client is found through its contact person's phone.
        Assert.Equal(companyClient.Id, (await clients.GetClientByContactPersonPhoneNumberAsync(contactPhone, unitId)).Id);
        Assert.Equal(companyClient.Id, (await clients.GetClientByContactPersonsEmailAsync(unitId, email, user)).Id);
        // The query "SRL" matches only the company client's name.
        Assert.Equal(companyClient.Id, Assert.Single(await clients.GetAllClientsWithQueryAsync("SRL", unitId, user)).Id);
        Assert.Equal(2, (await clients.GetAllClientsAsync(user, unitId)).Count());

        var client = await clients.GetClientByIdAsync(personClient.Id, user);
        client.Name = "Ion Client";
        client.PaymentDays = 30;
        Assert.False((await clients.UpdateClientAsync(personClient.Id, client, user)).Err);
        // The update is read back from AuthClientsOlds by the new name within the unit.
        Assert.Equal(30, (await db.AuthClientsOlds.AsNoTracking().SingleAsync(c => c.Name == "Ion Client" && c.UnitId == unitId)).PaymentDays);

        // After deleting the company client only the person client is left; a second delete
        // reports Err.
        Assert.False((await clients.DeleteClientAsync(companyClient.Id, user)).Err);
        Assert.Equal(personClient.Id, Assert.Single(await clients.GetAllClientsInUnitAsync(unitId, user)).Id);
        Assert.True((await clients.DeleteClientAsync(companyClient.Id, user)).Err);
    }

    [Fact]
    public async Task Contact_persons_of_clients_are_found_by_phone_linked_and_removed()
    {
        using var scope = factory.Services.CreateScope();
        var contacts = scope.ServiceProvider.GetRequiredService<IContactPersonsService>();
        var clients = scope.ServiceProvider.GetRequiredService<IClientService>();
        var persons = scope.ServiceProvider.GetRequiredService<IPersonService>();
        var companies = scope.ServiceProvider.GetRequiredService<ICompanyService>();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var user = await NewUnitUser(scope.ServiceProvider);
        int unitId = user.UnitId.Value;
        string phone = "07" + Digits()[..8], contactPhone = "07" + Digits()[..8];

        var person = await persons.AddPerson(new PersonDTO { FirstName = "Ion", PhoneNumber = phone, PersonalIdentificationNumber = Digits() }, user, 0);
        var other = await persons.AddPerson(new PersonDTO { FirstName = "Dan", LastName = "Popescu", PersonalIdentificationNumber = Digits() }, user, 0);
        var company = await companies.AddCompany(new CompanyDTO { Name = "Firma", Cif = Digits()[..8] }, user, 0);
        var personClientId = (await clients.AddClientAsync(new ClientDTO { Name = "Ion", PersonId = person.Id }, user, 0)).Id;
        var clientId = (await clients.AddClientAsync(new ClientDTO { Name = "Firma", IsCompany = true, CompanyId = company.Id }, user, 0)).Id;

        // Creates a new person and links it as a contact of the company client in one call.
        var created = await contacts.CreatePersonAndAddAsClientContactAsync(clientId, new PersonDTO { FirstName = "Eva", PhoneNumber = contactPhone, UnitId = unitId }, user);
        Assert.False(created.Err, created.Message);
        // For the person client, its own person is returned as the contact for its phone.
        Assert.Equal(person.Id, Assert.Single(await contacts.GetContactPersonsByPhoneNumberAsync(phone, unitId)).Id);
        Assert.Equal(created.Id, Assert.Single(await contacts.GetContactPersonsByPhoneNumberAsync(contactPhone, unitId)).Id);

        Assert.False((await contacts.AddExistingContactPersonToClientAsync(clientId, other.Id, user)).Err);
        // Linking the same person to the same client twice is refused.
        Assert.True((await contacts.AddExistingContactPersonToClientAsync(clientId, other.Id, user)).Err);
        // The lowercase query still matches the last name "Popescu".
        Assert.Equal(other.Id, Assert.Single(await contacts.GetContactPersonsForClientByQueryAsync(clientId, "popescu", unitId, user)).Id);
        // The client has two contacts: the created person and the linked one.
        Assert.Equal(2, (await contacts.GetContactPersonsForClientAsync(clientId)).Count());

        Assert.False((await contacts.RemoveContactPersonFromClientAsync(clientId, other.Id, user)).Err);
        await contacts.SoftDeleteClientContactPerson(clientId, created.Id);
        // After one removal and one soft delete, the client, the query and the company show no
        // contacts.
        Assert.Empty(await contacts.GetContactPersonsForClientAsync(clientId));
        Assert.Empty(await contacts.GetContactPersonsForClientByQueryAsync(clientId, "eva", unitId, user));
        Assert.Empty(await companies.GetContactPersonsForCompanyAsync(company.Id));
        await contacts.SoftDeleteClientContactPerson(personClientId, person.Id);
        // Soft-deleting the person client's own person hides it from that client's query as well.
        Assert.Empty(await contacts.GetContactPersonsForClientByQueryAsync(personClientId, "ion", unitId, user));
        var linked = () => db.AuthCompanyContactPeople.AsNoTracking().Where(c => c.CompanyId == company.Id).Select(c => c.PersonId).ToList();
        // Only the created person's company link row remains; the soft delete did not remove it.
        Assert.Equal(new int?[] { created.Id }, linked());
        // Deleting the contact removes the person row and its company link.
        Assert.False((await contacts.DeleteContactPersonFromClientAsync(clientId, created.Id, user)).Err);
        Assert.False(await db.AuthPersons.AnyAsync(p => p.Id == created.Id));
        Assert.Empty(linked());

        // The contact of a person client is the client's person: deleting it unlinks and deletes it.
        Assert.False((await contacts.DeleteContactPersonFromClientAsync(personClientId, person.Id, user)).Err);
        // The person is gone and the person client's PersonId is set to null.
        Assert.False(await db.AuthPersons.AnyAsync(p => p.Id == person.Id));
        Assert.Null((await db.AuthClientsOlds.AsNoTracking().SingleAsync(c => c.Id == personClientId)).PersonId);
        // A second delete finds nothing and reports Err.
        Assert.True((await contacts.DeleteContactPersonFromClientAsync(personClientId, person.Id, user)).Err);
    }

    [Fact]
    public async Task Papers_are_added_linked_edited_and_deleted_unless_someone_holds_them()
    {
        using var scope = factory.Services.CreateScope();
        var papers = scope.ServiceProvider.GetRequiredService<IPaperService>();
        var persons = scope.ServiceProvider.GetRequiredService<IPersonService>();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        var user = await NewUnitUser(scope.ServiceProvider);
        int unitId = user.UnitId.Value;

        var person = await persons.AddPerson(new PersonDTO { FirstName = "Ana", PersonalIdentificationNumber = Digits() }, user, 0);
        // held gets an issuer, loose does not; both belong to the unit.
        var held = (await papers.AddPaper(new PaperDTO { Number = "123456", Series = "CJ", IssuedBy = "SPCLEP Cluj" }, unitId)).Id;
        var loose = (await papers.AddPaper(new PaperDTO { Number = "654321", Series = "IS" }, unitId)).Id;
        // Only held is linked to the person.
        Assert.False((await papers.AddPersonPaper(person.Id, held, unitId)).Err);
        Assert.Equal(held, Assert.Single(await papers.GetPapersForPerson(user, unitId, new PersonDTO { Id = person.Id })).Id);

        // The expiry value is created with UTC kind, and the same value is expected back after the
        // edit below.
        var expires = new DateTime(2034, 5, 1, 0, 0, 0, DateTimeKind.Utc);
        // The issue date is set ten years before the expiry.
        Assert.False((await papers.EditPaper(held, new PaperDTO { Number = "999999", Series = "CJ", IssuedBy = "SPCLEP", IssuedAt = expires.AddYears(-10), ExpiresAt = expires })).Err);
        // Clears tracked entities so GetPaperById reads the stored values.
        db.Instance.ChangeTracker.Clear();
        var edited = await papers.GetPaperById(held, user);
        Assert.Equal(("999999", expires), (edited.Number, edited.ExpiresAt.Value));
        // The read paper lists the person who holds it.
        Assert.Equal(person.Id, Assert.Single(edited.Persons).Id);
        // An edit without dates keeps the stored ones.
        Assert.False((await papers.EditPaper(held, new PaperDTO { Number = "888888", Series = "CJ" })).Err);
        // The second edit has no dates, and the read after clearing still shows the earlier
        // expiry.
        db.Instance.ChangeTracker.Clear();
        Assert.Equal(expires, (await papers.GetPaperById(held, user)).ExpiresAt.Value);

        // held has a person linked and its delete reports Err, while loose is deleted. held is
        // then the only paper listed.
        Assert.True((await papers.DeletePaper(held)).Err);
        Assert.False((await papers.DeletePaper(loose)).Err);
        Assert.Equal(held, Assert.Single(await papers.GetAllPapers(user, null)).Id);
    }
}

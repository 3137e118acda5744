/*
 * Imports people or companies into one unit from an external JSON API, an uploaded CSV file or the
 * first sheet of an Excel workbook. Each entry point turns its source into JSON tokens or row
 * dictionaries and maps them to PersonDTO or CompanyDTO objects through key/value links. Each link
 * pairs a target property with a JSON path or column name, and the Address_, ContactPerson_ and
 * ContactPersonAddress_ prefixes send values to nested objects. AddPersons or AddCompanies then
 * create new records or patch existing ones found by trimmed identification number or CIF within
 * the unit. Addresses are matched on settlement and street, and all writes go through one shared
 * context that is saved step by step. Records that fail are dropped from the list that is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DrasaRix.Interfaces;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;
using MelviLin.Models;

namespace MelviLin.Services
{
    /// <summary>
    /// Holds only the injected context and services, so every import call works through the same
    /// context instance and sees the changes that earlier steps of the same import have saved.
    /// </summary>
    public class ImportPersonsService : IImportPersonsService
    {
        /// <summary>
        /// Shared by every lookup and write in an import. Each patch, address and link is saved at
        /// once through its Instance, so work saved before a later failure stays in the database.
        /// </summary>
        private readonly IAuthApplicationDbContext _appContext;
        private readonly IExternalServices _externalService;
        private readonly IPersonService _personService;
        private readonly ICompanyService _companyService;
        private readonly IAddressService _addressService;

        public ImportPersonsService(IAuthApplicationDbContext appContext,
                                    IExternalServices externalService,
                                    IAddressService addressService,
                                    IPersonService personService,
                                    ICompanyService companyService)
        {
            _appContext = appContext;
            _externalService = externalService;
            _addressService = addressService;
            _personService = personService;
            _companyService = companyService;
        }

        /// <summary>
        /// Entry point for API imports, where pj selects companies instead of persons. Only the
        /// matching list of the result is assigned, and it ends up holding just the records that
        /// were saved or matched to existing ones.
        /// </summary>
        public async Task<ApiImportResultDTO> ImportPersonsFromApi(int unitId, UserDTO user, APIimportDto apiImportDto, bool pj)
        {
            string token = "";
            var apiCredential = apiImportDto.ApiCredential;
            var linkObjects = apiImportDto.LinkObjects;

            // A token is requested only when a login URL is configured. Otherwise the empty token
            // is passed on and GetDataFromApi is called without authentication data from here.
            if (!string.IsNullOrEmpty(apiCredential.Urllogin))
            {
                token = await _externalService.GetToken(unitId, apiCredential);
                if (string.IsNullOrEmpty(token))
                {
                    throw new InvalidOperationException(
                        $"Failed to obtain authentication token from {apiCredential.Urllogin} for unit {unitId}. " +
                        "Check that the login URL is correct and the service is reachable.");
                }
            }

            var responseJson = await _externalService.GetDataFromApi(apiCredential, token);
            // Parsed before the link check, so a response that is not a JSON array throws even
            // when the direct deserialization path below would be used.
            var items = ParseApiResponseArray(responseJson);

            var result = new ApiImportResultDTO();

            // Without links, the response is deserialized straight into DTOs by matching JSON
            // property names. Those objects carry only what the JSON holds, so the defaults are
            // filled in afterwards; the mapped path below sets them when each DTO is built.
            if (linkObjects == null || !linkObjects.Any())
            {
                if (pj)
                {
                    // The ?? fallback keeps the list non-null when deserialization yields null, so
                    // ApplyCompanyDefaults and AddCompanies can iterate it.
                    result.Companies = JsonConvert.DeserializeObject<List<CompanyDTO>>(responseJson) ?? new List<CompanyDTO>();
                    ApplyCompanyDefaults(result.Companies, unitId);
                    await AddCompanies(result.Companies, user, unitId);
                }
                else
                {
                    result.Persons = JsonConvert.DeserializeObject<List<PersonDTO>>(responseJson) ?? new List<PersonDTO>();
                    ApplyPersonDefaults(result.Persons, unitId);
                    await AddPersons(result.Persons, user, unitId);
                }

                return result;
            }

            if (pj)
            {
                // Each array element is mapped separately, resolving every link's Value as a JSON
                // path inside that element.
                result.Companies = items.Select(item => MapJsonToCompany(item, linkObjects, unitId)).ToList();
                await AddCompanies(result.Companies, user, unitId);
            }
            else
            {
                result.Persons = items.Select(item => MapJsonToPerson(item, linkObjects, unitId)).ToList();
                await AddPersons(result.Persons, user, unitId);
            }

            return result;
        }

        /// <summary>
        /// Iterates over a copy so that failed entries can be removed from the caller's list during
        /// the loop. Each person is awaited in turn, one after another, against the shared context.
        /// </summary>
        private async Task AddPersons(List<PersonDTO> persons, UserDTO user, int unitId)
        {
            foreach (var p in persons.ToList())
            {
                if (!await AddPerson(user, unitId, p))
                {
                    persons.Remove(p);
                }
            }
        }

        /// <summary>
        /// Returns false only when a new person could not be created. A matched existing person
        /// always yields true, even when nothing about it changed.
        /// </summary>
        private async Task<bool> AddPerson(UserDTO user, int unitId, PersonDTO person)
        {
            var pin = person.PersonalIdentificationNumber?.Trim();
            // A missing or blank identification number skips the lookup entirely, so such a row is
            // always sent to the person service as a new person. The match is by exact trimmed
            // value within the unit, with the person's addresses loaded for the comparison below.
            var existingPerson = string.IsNullOrEmpty(pin) ? null : _appContext.AuthPersons
                .Include(p => p.AuthPersonAddresses).ThenInclude(pa => pa.Address)
                .FirstOrDefault(x => x.UnitId == unitId && x.PersonalIdentificationNumber == pin);

            if (existingPerson == null)
            {
                // Both a reported error and any thrown exception count as failure here, which
                // removes the person from the returned list.
                try { return !(await _personService.AddPerson(person, user, unitId)).Err; }
                catch (Exception) { return false; }
            }

            bool updated = false;

            // Existing values are never overwritten; a field is filled only when it is blank on
            // the stored person and present in the import.
            if (string.IsNullOrWhiteSpace(existingPerson.EmailAddress) && !string.IsNullOrWhiteSpace(person.EmailAddress))
            {
                existingPerson.EmailAddress = person.EmailAddress;
                updated = true;
            }
            if (string.IsNullOrWhiteSpace(existingPerson.PhoneNumber) && !string.IsNullOrWhiteSpace(person.PhoneNumber))
            {
                // Keeps digits, '+' and spaces, then cuts to 20 characters. For example "(021)
                // 555-0100" becomes "021 5550100".
                var clean = new string(person.PhoneNumber.Where(c => char.IsDigit(c) || c == '+' || c == ' ').ToArray());
                existingPerson.PhoneNumber = clean.Length > 20 ? clean.Substring(0, 20) : clean;
                updated = true;
            }
            if (updated)
            {
                // Marked as modified and saved at once, before the address work below, so this
                // patch persists even if adding an address fails later.
                _appContext.Instance.Entry(existingPerson).State = EntityState.Modified;
                _appContext.Instance.SaveChanges();
            }

            // Null entries are dropped so that a link row without a loaded address cannot break
            // the matching below.
            var existingAddresses = existingPerson.AuthPersonAddresses
                .Select(pa => pa.Address)
                .Where(a => a != null)
                .ToList();

            foreach (var incomingAddress in person.Addresses ?? new List<AddressDTO>())
            {
                // Matching ignores case and surrounding spaces and needs both settlement and
                // street to agree. For example a stored " Springfield"/"Main St" matches an
                // incoming "springfield"/"MAIN ST", and two null streets also count as equal.
                var matched = existingAddresses.FirstOrDefault(a =>
                    string.Equals(a.Settlement?.Trim(), incomingAddress.Settlement?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(a.Street?.Trim(), incomingAddress.Street?.Trim(), StringComparison.OrdinalIgnoreCase));

                if (matched != null)
                {
                    PatchSupplementaryAddressFields(matched, incomingAddress);
                }
                else
                {
                    // The new address takes the stored person's unit, not the unit from the import
                    // row.
                    incomingAddress.UnitId = existingPerson.UnitId;

                    // The link row is written only when the address service reports success, using
                    // the Id it returns.
                    var resultAdd = _addressService.AddAddress(incomingAddress).Result;
                    if (!resultAdd.Err)
                    {
                        _appContext.AuthPersonAddresses.Add(new AuthPersonAddress
                        {
                            AddressId = resultAdd.Id,
                            PersonId = existingPerson.Id,
                            UnitId = existingPerson.UnitId
                        });
                        _appContext.Instance.SaveChanges();
                    }
                }
            }
            // Reached for any matched person, whether or not fields or addresses were changed.
            return true;
        }

        /// <summary>
        /// Handles each company in turn inside its own try block, so one failing company does not
        /// stop the rest. On success a company is either created with its contact person linked
        /// afterwards, or matched and patched.
        /// </summary>
        private async Task AddCompanies(List<CompanyDTO> companies, UserDTO user, int unitId)
        {
            foreach (var c in companies.ToList())
            {
                try
                {
                    // Runs for every company before the lookup, so new and existing paths both see
                    // the cleaned number. A null phone becomes an empty string, and the same rule
                    // as for persons keeps only digits, '+' and spaces.
                    c.PhoneNumber = c.PhoneNumber != null
                        ? new string(c.PhoneNumber.Where(ch => char.IsDigit(ch) || ch == '+' || ch == ' ').ToArray())
                        : "";

                    if (c.PhoneNumber.Length > 20)
                        c.PhoneNumber = c.PhoneNumber.Substring(0, 20);

                    var companyCif = c.Cif?.Trim();
                    // Matches on trimmed CIF within the unit and only among companies whose
                    // IsActive is true or null. A CIF that exists only on an inactive company
                    // therefore leads to a new company, and a blank CIF always does.
                    var existingCompany = string.IsNullOrEmpty(companyCif) ? null : _appContext.AuthCompanies
                        .Include(x => x.AuthCompanyLocations).ThenInclude(loc => loc.Address)
                        .Include(x => x.AuthCompanyContactPeople).ThenInclude(cp => cp.Person.AuthPersonAddresses).ThenInclude(pa => pa.Address)
                        .FirstOrDefault(x => x.UnitId == unitId
                                             && x.Cif == companyCif
                                             && (x.IsActive == true || x.IsActive == null));

                    if (existingCompany == null)
                    {
                        // The contact person is detached so AddCompany receives none. After a
                        // successful add it is stored and linked through UpsertContactPerson with
                        // the new company id, and the returned DTO keeps ContactPerson null.
                        var contactPersonBackup = c.ContactPerson;
                        c.ContactPerson = null;

                        var result = await _companyService.AddCompany(c, user, unitId);
                        // Success needs both no error and a positive Id, since the Id becomes the
                        // company side of the contact link.
                        if (!result.Err && result.Id > 0)
                        {
                            await UpsertContactPerson(contactPersonBackup, result.Id, unitId, user);
                        }
                        else
                        {
                            companies.Remove(c);
                        }
                    }
                    else
                    {
                        // Existing companies get the same fill-blanks-only treatment as persons,
                        // covering email, phone and website.
                        bool companyUpdated = false;

                        // Patch only missing contact details on existing companies
                        if (string.IsNullOrWhiteSpace(existingCompany.EmailAddress) && !string.IsNullOrWhiteSpace(c.EmailAddress))
                        {
                            existingCompany.EmailAddress = c.EmailAddress;
                            companyUpdated = true;
                        }
                        if (string.IsNullOrWhiteSpace(existingCompany.PhoneNumber) && !string.IsNullOrWhiteSpace(c.PhoneNumber))
                        {
                            existingCompany.PhoneNumber = c.PhoneNumber;
                            companyUpdated = true;
                        }
                        if (string.IsNullOrWhiteSpace(existingCompany.Website) && !string.IsNullOrWhiteSpace(c.Website))
                        {
                            existingCompany.Website = c.Website;
                            companyUpdated = true;
                        }
                        if (companyUpdated)
                        {
                            _appContext.Instance.Entry(existingCompany).State = EntityState.Modified;
                            _appContext.Instance.SaveChanges();
                        }

                        // Company addresses live in AuthCompanyLocations, so matches and new links
                        // use locations instead of person address rows.
                        var existingAddresses = existingCompany.AuthCompanyLocations
                            .Select(loc => loc.Address)
                            .Where(a => a != null)
                            .ToList();

                        foreach (var incomingAddress in c.Addresses ?? new List<AddressDTO>())
                        {
                            var matched = existingAddresses.FirstOrDefault(a =>
                                string.Equals(a.Settlement?.Trim(), incomingAddress.Settlement?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(a.Street?.Trim(), incomingAddress.Street?.Trim(), StringComparison.OrdinalIgnoreCase));

                            if (matched != null)
                            {
                                PatchSupplementaryAddressFields(matched, incomingAddress);
                            }
                            else
                            {
                                incomingAddress.UnitId = existingCompany.UnitId;

                                var resultAdd = _addressService.AddAddress(incomingAddress).Result;
                                if (!resultAdd.Err)
                                {
                                    var newLocation = new AuthCompanyLocation
                                    {
                                        AddressId = resultAdd.Id,
                                        CompanyId = existingCompany.Id,
                                        UnitId = existingCompany.UnitId
                                    };
                                    _appContext.AuthCompanyLocations.Add(newLocation);
                                    _appContext.Instance.SaveChanges();
                                }
                            }
                        }

                        // Uses the stored company's unit when it has one and falls back to the
                        // import unit when it is null.
                        await UpsertContactPerson(c.ContactPerson, existingCompany.Id, existingCompany.UnitId ?? unitId, user);
                    }
                }
                catch (Exception)
                {
                    // The context is shared by the import: the failed rows must not be saved again with the next company.
                    _appContext.Instance.ChangeTracker.Clear();
                    // Dropping the company keeps it out of the result. Anything already saved for
                    // it before the exception, such as a contact-field patch, is not undone here.
                    companies.Remove(c);
                }
            }
        }

        /// <summary>
        /// Creates or patches a contact person and links it to the company. Without a non-blank
        /// identification number it does nothing at all, so no link is written for that contact.
        /// </summary>
        private async Task UpsertContactPerson(PersonDTO contactPerson, int companyId, int unitId, UserDTO user)
        {
            if (contactPerson == null || string.IsNullOrWhiteSpace(contactPerson.PersonalIdentificationNumber))
            {
                return;
            }

            var contactPin = contactPerson.PersonalIdentificationNumber.Trim();
            var existingContactPerson = _appContext.AuthPersons
                .Include(p => p.AuthPersonAddresses).ThenInclude(pa => pa.Address)
                .FirstOrDefault(x => x.UnitId == unitId && x.PersonalIdentificationNumber == contactPin);

            int resolvedPersonId = 0;

            if (existingContactPerson == null)
            {
                // The person is created in the unit passed in, which for existing companies may
                // come from the stored company rather than the import.
                contactPerson.UnitId = unitId;
                var addResult = await _personService.AddPerson(contactPerson, user, unitId);
                // A failed add ends the method silently: no link is made, and the company still
                // counts as imported.
                if (addResult.Err || addResult.Id <= 0)
                {
                    return;
                }
                resolvedPersonId = addResult.Id;
            }
            else
            {
                // Same fill-blanks-only patch and address matching as in AddPerson, applied to the
                // stored contact person.
                resolvedPersonId = existingContactPerson.Id;

                bool personUpdated = false;
                if (string.IsNullOrWhiteSpace(existingContactPerson.EmailAddress) && !string.IsNullOrWhiteSpace(contactPerson.EmailAddress))
                {
                    existingContactPerson.EmailAddress = contactPerson.EmailAddress;
                    personUpdated = true;
                }
                if (string.IsNullOrWhiteSpace(existingContactPerson.PhoneNumber) && !string.IsNullOrWhiteSpace(contactPerson.PhoneNumber))
                {
                    var clean = new string(contactPerson.PhoneNumber.Where(c => char.IsDigit(c) || c == '+' || c == ' ').ToArray());
                    existingContactPerson.PhoneNumber = clean.Length > 20 ? clean.Substring(0, 20) : clean;
                    personUpdated = true;
                }
                if (personUpdated)
                {
                    _appContext.Instance.Entry(existingContactPerson).State = EntityState.Modified;
                    _appContext.Instance.SaveChanges();
                }

                var existingAddresses = existingContactPerson.AuthPersonAddresses
                    .Select(pa => pa.Address)
                    .Where(a => a != null)
                    .ToList();

                foreach (var incomingAddress in contactPerson.Addresses ?? new List<AddressDTO>())
                {
                    var matched = existingAddresses.FirstOrDefault(a =>
                        string.Equals(a.Settlement?.Trim(), incomingAddress.Settlement?.Trim(), StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(a.Street?.Trim(), incomingAddress.Street?.Trim(), StringComparison.OrdinalIgnoreCase));

                    if (matched != null)
                    {
                        PatchSupplementaryAddressFields(matched, incomingAddress);
                    }
                    else
                    {
                        incomingAddress.UnitId = existingContactPerson.UnitId;

                        var resultAdd = _addressService.AddAddress(incomingAddress).Result;
                        if (!resultAdd.Err)
                        {
                            var contactPersonAddress = new AuthPersonAddress
                            {
                                AddressId = resultAdd.Id,
                                PersonId = existingContactPerson.Id,
                                UnitId = existingContactPerson.UnitId
                            };
                            _appContext.AuthPersonAddresses.Add(contactPersonAddress);
                            _appContext.Instance.SaveChanges();
                        }
                    }
                }
            }

            // Checks company and person ids only, so an existing link is reused whatever its
            // IsInactive value, and a repeated import does not add a second link.
            var linkExists = _appContext.AuthCompanyContactPeople
                .Any(cp => cp.CompanyId == companyId && cp.PersonId == resolvedPersonId);

            if (!linkExists)
            {
                var link = new AuthCompanyContactPerson
                {
                    CompanyId = companyId,
                    PersonId = resolvedPersonId,
                    UnitId = unitId,
                    IsInactive = false
                };
                _appContext.AuthCompanyContactPeople.Add(link);
                _appContext.Instance.SaveChanges();
            }
        }

        /// <summary>
        /// Fills only the finer address parts that are blank on the stored address: Number, Block,
        /// Stair, Floor and Apartment. Settlement and street are already equal by the matching
        /// rule, and other fields are never touched. The row is saved once, and only if something
        /// changed.
        /// </summary>
        private void PatchSupplementaryAddressFields(AuthAddress existing, AddressDTO incoming)
        {
            bool dirty = false;

            if (string.IsNullOrWhiteSpace(existing.Number) && !string.IsNullOrWhiteSpace(incoming.Number)) { existing.Number = incoming.Number; dirty = true; }
            if (string.IsNullOrWhiteSpace(existing.Block) && !string.IsNullOrWhiteSpace(incoming.Block)) { existing.Block = incoming.Block; dirty = true; }
            if (string.IsNullOrWhiteSpace(existing.Stair) && !string.IsNullOrWhiteSpace(incoming.Stair)) { existing.Stair = incoming.Stair; dirty = true; }
            if (string.IsNullOrWhiteSpace(existing.Floor) && !string.IsNullOrWhiteSpace(incoming.Floor)) { existing.Floor = incoming.Floor; dirty = true; }
            if (string.IsNullOrWhiteSpace(existing.Apartment) && !string.IsNullOrWhiteSpace(incoming.Apartment)) { existing.Apartment = incoming.Apartment; dirty = true; }

            if (dirty)
            {
                _appContext.Instance.Entry(existing).State = EntityState.Modified;
                _appContext.Instance.SaveChanges();
            }
        }

        /// <summary>
        /// CSV entry point. The whole file is read into row dictionaries before any mapping or
        /// saving starts, and only the list matching pj is filled with records, the other being
        /// empty.
        /// </summary>
        public async Task<ApiImportResultDTO> ImportPersonsFromCsv(int unitId, UserDTO user, IFormFile file, bool pj, List<KeyValueString> linkObjects)
        {
            var rows = await ReadCsvRows(file);

            if (pj)
            {
                var companies = MapRowsToCompanies(unitId, rows, linkObjects);
                await AddCompanies(companies, user, unitId);

                return new ApiImportResultDTO
                {
                    Persons = new List<PersonDTO>(),
                    Companies = companies
                };
            }
            else
            {
                var persons = MapRowsToPersons(unitId, rows, linkObjects);
                await AddPersons(persons, user, unitId);

                return new ApiImportResultDTO
                {
                    Persons = persons,
                    Companies = new List<CompanyDTO>()
                };
            }
        }

        /// <summary>
        /// Excel entry point, working like the CSV one but reading the first worksheet of the
        /// uploaded workbook.
        /// </summary>
        public async Task<ApiImportResultDTO> ImportPersonsFromExcel(int unitId, UserDTO user, IFormFile file, bool pj, List<KeyValueString> linkObjects)
        {
            var rows = await ReadExcelRows(file);

            if (pj)
            {
                var companies = MapExcelRowsToCompanies(unitId, rows, linkObjects);
                await AddCompanies(companies, user, unitId);

                return new ApiImportResultDTO
                {
                    Persons = new List<PersonDTO>(),
                    Companies = companies
                };
            }
            else
            {
                var persons = MapExcelRowsToPersons(unitId, rows, linkObjects);
                await AddPersons(persons, user, unitId);

                return new ApiImportResultDTO
                {
                    Persons = persons,
                    Companies = new List<CompanyDTO>()
                };
            }
        }

        /// <summary>
        /// A blank response yields no items. Any other text must parse as JSON and be an array,
        /// otherwise an exception is thrown, and each top-level element becomes one item.
        /// </summary>
        private List<JToken> ParseApiResponseArray(string responseJson)
        {
            if (string.IsNullOrWhiteSpace(responseJson))
                return new List<JToken>();

            var token = JToken.Parse(responseJson);
            if (token.Type != JTokenType.Array)
                throw new Exception("Răspunsul API nu este un array JSON.");

            return token.Children().ToList();
        }

        /// <summary>
        /// Each link's Key names the target property and its Value is a JSON path resolved with
        /// SelectToken. For example Key "Address_Street" with Value "addr.street" sets Street on
        /// the address. Unprefixed keys go to PersonDTO if it has such a property, else to
        /// AddressDTO if it has one, else are passed to the person where no match means no change.
        /// </summary>
        private PersonDTO MapJsonToPerson(JToken item, List<KeyValueString> linkObjects, int unitId)
        {
            var person = new PersonDTO
            {
                UnitId = unitId,
                IsActive = true,
                Addresses = new List<AddressDTO>()
            };

            var incomingAddress = new AddressDTO
            {
                UnitId = unitId
            };

            bool hasAddressData = false;

            foreach (var link in linkObjects)
            {
                if (string.IsNullOrWhiteSpace(link.Key) || string.IsNullOrWhiteSpace(link.Value))
                    continue;

                // A path that finds nothing gives null and is skipped. An object or array token
                // gives its JSON text, which only a string property would accept.
                var tokenValue = item.SelectToken(link.Value)?.ToString();
                if (string.IsNullOrWhiteSpace(tokenValue))
                    continue;

                if (link.Key.StartsWith("Address_", StringComparison.OrdinalIgnoreCase))
                {
                    var propertyName = link.Key.Substring("Address_".Length);
                    SetPropertyValue(incomingAddress, propertyName, tokenValue);
                    // Set as soon as a prefixed value is present, even if the named property does
                    // not exist, so the address may be added with only its UnitId set.
                    hasAddressData = true;
                }
                else
                {
                    if (HasProperty<PersonDTO>(link.Key))
                    {
                        SetPropertyValue(person, link.Key, tokenValue);
                    }
                    else if (HasProperty<AddressDTO>(link.Key))
                    {
                        SetPropertyValue(incomingAddress, link.Key, tokenValue);
                        hasAddressData = true;
                    }
                    else
                    {
                        SetPropertyValue(person, link.Key, tokenValue);
                    }
                }
            }

            if (hasAddressData)
            {
                person.Addresses.Add(incomingAddress);
            }

            return person;
        }

        /// <summary>
        /// The contact person is created up front so ContactPerson_ values have a target. At the
        /// end it is set to null when none of its identifying fields received a value, which makes
        /// AddCompanies skip it.
        /// </summary>
        private CompanyDTO MapJsonToCompany(JToken item, List<KeyValueString> linkObjects, int unitId)
        {
            var company = new CompanyDTO
            {
                UnitId = unitId,
                IsActive = true,
                Addresses = new List<AddressDTO>(),
                ContactPerson = new PersonDTO
                {
                    UnitId = unitId,
                    IsActive = true,
                    Addresses = new List<AddressDTO>()
                }
            };

            var companyAddress = new AddressDTO
            {
                UnitId = unitId
            };

            bool hasCompanyAddressData = false;

            var contactPersonAddress = new AddressDTO
            {
                UnitId = unitId
            };

            bool hasContactPersonAddressData = false;

            foreach (var link in linkObjects)
            {
                if (string.IsNullOrWhiteSpace(link.Key) || string.IsNullOrWhiteSpace(link.Value))
                    continue;

                var tokenValue = item.SelectToken(link.Value)?.ToString();
                if (string.IsNullOrWhiteSpace(tokenValue))
                    continue;

                if (link.Key.StartsWith("Address_", StringComparison.OrdinalIgnoreCase))
                {
                    var propertyName = link.Key.Substring("Address_".Length);
                    SetPropertyValue(companyAddress, propertyName, tokenValue);
                    hasCompanyAddressData = true;
                }
                else if (link.Key.StartsWith("ContactPerson_", StringComparison.OrdinalIgnoreCase))
                {
                    var propertyName = link.Key.Substring("ContactPerson_".Length);
                    SetPropertyValue(company.ContactPerson, propertyName, tokenValue);
                }
                else if (link.Key.StartsWith("ContactPersonAddress_", StringComparison.OrdinalIgnoreCase))
                {
                    var propertyName = link.Key.Substring("ContactPersonAddress_".Length);
                    SetPropertyValue(contactPersonAddress, propertyName, tokenValue);
                    hasContactPersonAddressData = true;
                }
                else
                {
                    if (HasProperty<CompanyDTO>(link.Key))
                    {
                        SetPropertyValue(company, link.Key, tokenValue);
                    }
                    else if (HasProperty<AddressDTO>(link.Key))
                    {
                        SetPropertyValue(companyAddress, link.Key, tokenValue);
                        hasCompanyAddressData = true;
                    }
                    else
                    {
                        SetPropertyValue(company, link.Key, tokenValue);
                    }
                }
            }

            if (hasCompanyAddressData)
            {
                company.Addresses.Add(companyAddress);
            }

            if (hasContactPersonAddressData)
            {
                company.ContactPerson.Addresses.Add(contactPersonAddress);
            }

            if (!HasPersonData(company.ContactPerson))
            {
                company.ContactPerson = null;
            }

            return company;
        }

        /// <summary>
        /// Case-insensitive lookup of a public instance property, used only to choose where an
        /// unprefixed key goes.
        /// </summary>
        private bool HasProperty<T>(string propertyName)
        {
            return typeof(T).GetProperty(
                propertyName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) != null;
        }

        /// <summary>
        /// Converts the text to the property's type and sets it. Only string, int, decimal and bool
        /// are handled; for bool, "1" and "0" also work. Numbers parse with the current culture. A
        /// missing or read-only property, an unsupported type or text that does not parse leaves
        /// the property unchanged without an error. For example "1.5" leaves an int property as it
        /// was.
        /// </summary>
        private void SetPropertyValue(object target, string propertyName, string value)
        {
            var prop = target.GetType().GetProperty(
                propertyName,
                BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

            if (prop == null || !prop.CanWrite)
                return;

            // Unwraps nullable types, so an int? property is converted the same way as int.
            var targetType = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;

            object convertedValue = null;

            if (targetType == typeof(string))
            {
                convertedValue = value;
            }
            else if (targetType == typeof(int))
            {
                if (int.TryParse(value, out var intVal))
                    convertedValue = intVal;
            }
            else if (targetType == typeof(decimal))
            {
                if (decimal.TryParse(value, out var decVal))
                    convertedValue = decVal;
            }
            else if (targetType == typeof(bool))
            {
                if (bool.TryParse(value, out var boolVal))
                    convertedValue = boolVal;
                else if (value == "1")
                    convertedValue = true;
                else if (value == "0")
                    convertedValue = false;
            }

            if (convertedValue != null)
            {
                prop.SetValue(target, convertedValue);
            }
        }

        /// <summary>
        /// Fills only values the deserialized JSON left null, so a unit or active flag given in the
        /// response is kept.
        /// </summary>
        private void ApplyPersonDefaults(List<PersonDTO> persons, int unitId)
        {
            foreach (var p in persons)
            {
                if (p.UnitId == null)
                    p.UnitId = unitId;

                if (p.IsActive == null)
                    p.IsActive = true;

                if (p.Addresses == null)
                    p.Addresses = new List<AddressDTO>();

                foreach (var a in p.Addresses)
                {
                    if (a.UnitId == null)
                        a.UnitId = unitId;
                }
            }
        }

        /// <summary>
        /// Same defaults as for persons, extended to the company's contact person and its addresses
        /// when one is present.
        /// </summary>
        private void ApplyCompanyDefaults(List<CompanyDTO> companies, int unitId)
        {
            foreach (var c in companies)
            {
                if (c.UnitId == null)
                    c.UnitId = unitId;

                if (c.IsActive == null)
                    c.IsActive = true;

                if (c.Addresses == null)
                    c.Addresses = new List<AddressDTO>();

                foreach (var a in c.Addresses)
                {
                    if (a.UnitId == null)
                        a.UnitId = unitId;
                }

                if (c.ContactPerson != null)
                {
                    if (c.ContactPerson.UnitId == null)
                        c.ContactPerson.UnitId = unitId;

                    if (c.ContactPerson.IsActive == null)
                        c.ContactPerson.IsActive = true;

                    if (c.ContactPerson.Addresses == null)
                        c.ContactPerson.Addresses = new List<AddressDTO>();

                    foreach (var a in c.ContactPerson.Addresses)
                    {
                        if (a.UnitId == null)
                            a.UnitId = unitId;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the upload into memory and opens it as a workbook. Row 1 supplies the headers and
        /// every later row up to the last used one becomes a dictionary keyed by header.
        /// </summary>
        private async Task<List<Dictionary<string, string>>> ReadExcelRows(IFormFile file)
        {
            using var stream = new MemoryStream();
            await file.CopyToAsync(stream);
            stream.Position = 0;

            using var workbook = new XLWorkbook(stream);
            // Only the first worksheet is read; any other sheets are ignored.
            var worksheet = workbook.Worksheets.First();

            var lastRow = worksheet.LastRowUsed();
            var lastColumn = worksheet.LastColumnUsed();

            // A sheet with no used cells gives an empty list rather than throwing.
            if (lastRow == null || lastColumn == null)
                return new List<Dictionary<string, string>>();

            var lastRowNumber = lastRow.RowNumber();
            var lastColumnNumber = lastColumn.ColumnNumber();

            // Maps column number to trimmed header text. Columns with a blank header are left out,
            // so their cells are never read.
            var headerMap = new Dictionary<int, string>();

            for (int colNum = 1; colNum <= lastColumnNumber; colNum++)
            {
                var header = worksheet.Cell(1, colNum).GetString()?.Trim();
                if (!string.IsNullOrWhiteSpace(header))
                    headerMap[colNum] = header;
            }

            var rows = new List<Dictionary<string, string>>();

            for (int rowNumber = 2; rowNumber <= lastRowNumber; rowNumber++)
            {
                // Keys compare case-insensitively, so two headers differing only by case share one
                // key and the later column wins.
                var rowDict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                bool hasAnyValue = false;

                foreach (var pair in headerMap)
                {
                    var value = worksheet.Cell(rowNumber, pair.Key).GetString()?.Trim();
                    // Blank cells are stored as null, and mapping then treats a null the same as a
                    // missing column.
                    rowDict[pair.Value] = string.IsNullOrWhiteSpace(value) ? null : value;

                    if (!string.IsNullOrWhiteSpace(value))
                        hasAnyValue = true;
                }

                // Rows whose cells are all blank are skipped, so empty rows inside the used range
                // produce no records.
                if (hasAnyValue)
                    rows.Add(rowDict);
            }

            return rows;
        }

        /// <summary>
        /// Unlike the JSON mapping, an unprefixed key always targets PersonDTO here. A key that is
        /// only an address property therefore sets nothing unless it carries the Address_ prefix.
        /// </summary>
        private List<PersonDTO> MapExcelRowsToPersons(int unitId, List<Dictionary<string, string>> rows, List<KeyValueString> linkObjects)
        {
            var result = new List<PersonDTO>();

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];

                var person = new PersonDTO
                {
                    UnitId = unitId,
                    IsActive = true,
                    Addresses = new List<AddressDTO>()
                };

                var incomingAddress = new AddressDTO
                {
                    UnitId = unitId
                };

                // Recomputed per row because, without configured links, the mapping comes from
                // that row's own column names.
                var effectiveLinks = BuildExcelLinks(row, linkObjects);

                foreach (var link in effectiveLinks)
                {
                    if (string.IsNullOrWhiteSpace(link.Key) || string.IsNullOrWhiteSpace(link.Value))
                        continue;

                    string value;
                    // link.Value is a column header, and the case-insensitive row dictionary lets
                    // its case differ from the sheet's.
                    if (!row.TryGetValue(link.Value, out value) || string.IsNullOrWhiteSpace(value))
                        continue;

                    if (IsAddressField(link.Key))
                    {
                        var propertyName = GetAddressPropertyName(link.Key);
                        SetPropertyValue(incomingAddress, propertyName, value);
                    }
                    else
                    {
                        SetPropertyValue(person, link.Key, value);
                    }
                }

                // Checks actual field values, so a prefixed key naming an unknown property adds no
                // address here, unlike the JSON path.
                if (HasAddressData(incomingAddress))
                {
                    person.Addresses.Add(incomingAddress);
                }

                result.Add(person);
            }

            return result;
        }

        /// <summary>
        /// Uses the configured links when there are any. Otherwise each column maps to a property
        /// of the same name, so a column titled "Address_Street" fills the address street.
        /// </summary>
        private List<KeyValueString> BuildExcelLinks(Dictionary<string, string> row, List<KeyValueString> linkObjects)
        {
            if (linkObjects != null && linkObjects.Any())
            {
                return linkObjects;
            }

            return row.Keys
                .Select(columnName => new KeyValueString
                {
                    Key = columnName,
                    Value = columnName
                })
                .ToList();
        }

        private bool IsAddressField(string key)
        {
            return key.StartsWith("Address_", StringComparison.OrdinalIgnoreCase);
        }

        private string GetAddressPropertyName(string key)
        {
            // Replace removes every occurrence regardless of case, not only the prefix. For
            // example "Address_Street" gives "Street".
            return key.Replace("Address_", "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// UnitId is not checked because the mapping presets it on every address, so it alone does
        /// not count as address data.
        /// </summary>
        private bool HasAddressData(AddressDTO address)
        {
            return
                !string.IsNullOrWhiteSpace(address.Country) ||
                !string.IsNullOrWhiteSpace(address.County) ||
                !string.IsNullOrWhiteSpace(address.Settlement) ||
                !string.IsNullOrWhiteSpace(address.Village) ||
                !string.IsNullOrWhiteSpace(address.Street) ||
                !string.IsNullOrWhiteSpace(address.Number) ||
                !string.IsNullOrWhiteSpace(address.Block) ||
                !string.IsNullOrWhiteSpace(address.Stair) ||
                !string.IsNullOrWhiteSpace(address.Floor) ||
                !string.IsNullOrWhiteSpace(address.Apartment) ||
                !string.IsNullOrWhiteSpace(address.PostalCode);
        }

        /// <summary>
        /// Same routing as the JSON company mapping except that unprefixed keys always go to
        /// CompanyDTO, and the address is added only when HasAddressData finds a real field value.
        /// </summary>
        private List<CompanyDTO> MapExcelRowsToCompanies(int unitId, List<Dictionary<string, string>> rows, List<KeyValueString> linkObjects)
        {
            var result = new List<CompanyDTO>();

            for (int i = 0; i < rows.Count; i++)
            {
                var row = rows[i];

                var company = new CompanyDTO
                {
                    UnitId = unitId,
                    IsActive = true,
                    Addresses = new List<AddressDTO>(),
                    ContactPerson = new PersonDTO
                    {
                        UnitId = unitId,
                        IsActive = true,
                        Addresses = new List<AddressDTO>()
                    }
                };

                var companyAddress = new AddressDTO
                {
                    UnitId = unitId
                };

                var contactPersonAddress = new AddressDTO
                {
                    UnitId = unitId
                };

                var effectiveLinks = BuildExcelLinks(row, linkObjects);

                foreach (var link in effectiveLinks)
                {
                    if (string.IsNullOrWhiteSpace(link.Key) || string.IsNullOrWhiteSpace(link.Value))
                        continue;

                    string value;
                    if (!row.TryGetValue(link.Value, out value) || string.IsNullOrWhiteSpace(value))
                        continue;

                    if (IsAddressField(link.Key))
                    {
                        var propertyName = GetAddressPropertyName(link.Key);
                        SetPropertyValue(companyAddress, propertyName, value);
                    }
                    else if (IsContactPersonField(link.Key))
                    {
                        var propertyName = GetContactPersonPropertyName(link.Key);
                        SetPropertyValue(company.ContactPerson, propertyName, value);
                    }
                    else if (IsContactPersonAddressField(link.Key))
                    {
                        var propertyName = GetContactPersonAddressPropertyName(link.Key);
                        SetPropertyValue(contactPersonAddress, propertyName, value);
                    }
                    else
                    {
                        SetPropertyValue(company, link.Key, value);
                    }
                }

                if (HasAddressData(companyAddress))
                {
                    company.Addresses.Add(companyAddress);
                }

                if (HasAddressData(contactPersonAddress))
                {
                    company.ContactPerson.Addresses.Add(contactPersonAddress);
                }

                // Clearing an empty contact person here keeps AddCompanies from calling
                // UpsertContactPerson with an empty object.
                if (!HasPersonData(company.ContactPerson))
                {
                    company.ContactPerson = null;
                }

                result.Add(company);
            }

            return result;
        }

        private bool IsContactPersonField(string key)
        {
            return key.StartsWith("ContactPerson_", StringComparison.OrdinalIgnoreCase);
        }

        private string GetContactPersonPropertyName(string key)
        {
            return key.Replace("ContactPerson_", "", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsContactPersonAddressField(string key)
        {
            return key.StartsWith("ContactPersonAddress_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A person counts as present when any of first name, last name, identification number,
        /// email or phone is non-blank.
        /// </summary>
        private bool HasPersonData(PersonDTO person)
        {
            if (person == null)
                return false;

            return
                !string.IsNullOrWhiteSpace(person.FirstName) ||
                !string.IsNullOrWhiteSpace(person.LastName) ||
                !string.IsNullOrWhiteSpace(person.PersonalIdentificationNumber) ||
                !string.IsNullOrWhiteSpace(person.EmailAddress) ||
                !string.IsNullOrWhiteSpace(person.PhoneNumber);
        }

        private string GetContactPersonAddressPropertyName(string key)
        {
            return key.Replace("ContactPersonAddress_", "", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Buffers the whole upload in memory so it can be read twice: once to pick the delimiter
        /// and once by CsvHelper.
        /// </summary>
        private async Task<List<Dictionary<string, string>>> ReadCsvRows(IFormFile file)
        {
            using var memoryStream = new MemoryStream();
            await file.CopyToAsync(memoryStream);
            memoryStream.Position = 0;

            var delimiter = DetectCsvDelimiterFromStream(memoryStream);
            // The delimiter check reads through a buffered reader, so the stream must be rewound
            // to the start before CsvHelper reads it.
            memoryStream.Position = 0;

            using var reader = new StreamReader(memoryStream);
            // The null handlers make missing fields, header mismatches and bad quoting pass
            // without exceptions, and fields are trimmed on read.
            using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture)
            {
                HasHeaderRecord = true,
                MissingFieldFound = null,
                HeaderValidated = null,
                BadDataFound = null,
                TrimOptions = TrimOptions.Trim,
                Delimiter = delimiter
            });

            var rows = new List<Dictionary<string, string>>();

            // The first record is read as the header row. Without any headers there is nothing to
            // map, so an empty list is returned.
            await csv.ReadAsync();
            csv.ReadHeader();

            var headers = csv.HeaderRecord;
            if (headers == null || headers.Length == 0)
                return rows;

            while (await csv.ReadAsync())
            {
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                bool hasAnyValue = false;

                foreach (var header in headers)
                {
                    // Each field is fetched by its header name, then stored trimmed, with blank
                    // text kept as null.
                    var value = csv.GetField(header)?.Trim();
                    dict[header] = string.IsNullOrWhiteSpace(value) ? null : value;

                    if (!string.IsNullOrWhiteSpace(value))
                        hasAnyValue = true;
                }

                // Data rows with no non-blank field are skipped.
                if (hasAnyValue)
                    rows.Add(dict);
            }

            return rows;
        }

        private string DetectCsvDelimiter(IFormFile file)
        {
            using var memoryStream = new MemoryStream();
            file.CopyTo(memoryStream);
            memoryStream.Position = 0;

            return DetectCsvDelimiterFromStream(memoryStream);
        }

        /// <summary>
        /// Guesses the delimiter from the first line only. An empty or blank first line gives a
        /// comma, and a tie also gives a comma.
        /// </summary>
        private string DetectCsvDelimiterFromStream(Stream stream)
        {
            // leaveOpen keeps the caller's memory stream usable after this reader is disposed.
            using var reader = new StreamReader(stream, leaveOpen: true);
            var firstLine = reader.ReadLine();

            if (string.IsNullOrWhiteSpace(firstLine))
                return ",";

            var commaCount = firstLine.Count(x => x == ',');
            var semicolonCount = firstLine.Count(x => x == ';');

            // For example "Name;City,Zip;Phone" has 2 semicolons and 1 comma, so ";" is returned.
            return semicolonCount > commaCount ? ";" : ",";
        }

        /// <summary>
        /// CSV counterpart of MapExcelRowsToCompanies with the same prefix routing and the same
        /// rules for adding addresses and dropping an empty contact person.
        /// </summary>
        private List<CompanyDTO> MapRowsToCompanies(int unitId, List<Dictionary<string, string>> rows, List<KeyValueString> linkObjects)
        {
            var result = new List<CompanyDTO>();

            foreach (var row in rows)
            {
                var company = new CompanyDTO
                {
                    UnitId = unitId,
                    IsActive = true,
                    Addresses = new List<AddressDTO>(),
                    ContactPerson = new PersonDTO
                    {
                        UnitId = unitId,
                        IsActive = true,
                        Addresses = new List<AddressDTO>()
                    }
                };

                var companyAddress = new AddressDTO
                {
                    UnitId = unitId
                };

                var contactPersonAddress = new AddressDTO
                {
                    UnitId = unitId
                };

                var effectiveLinks = BuildRowLinks(row, linkObjects);

                foreach (var link in effectiveLinks)
                {
                    if (string.IsNullOrWhiteSpace(link.Key) || string.IsNullOrWhiteSpace(link.Value))
                        continue;

                    string value;
                    if (!row.TryGetValue(link.Value, out value) || string.IsNullOrWhiteSpace(value))
                        continue;

                    if (IsAddressField(link.Key))
                    {
                        var propertyName = GetAddressPropertyName(link.Key);
                        SetPropertyValue(companyAddress, propertyName, value);
                    }
                    else if (IsContactPersonAddressField(link.Key))
                    {
                        var propertyName = GetContactPersonAddressPropertyName(link.Key);
                        SetPropertyValue(contactPersonAddress, propertyName, value);
                    }
                    else if (IsContactPersonField(link.Key))
                    {
                        var propertyName = GetContactPersonPropertyName(link.Key);
                        SetPropertyValue(company.ContactPerson, propertyName, value);
                    }
                    else
                    {
                        SetPropertyValue(company, link.Key, value);
                    }
                }

                if (HasAddressData(companyAddress))
                    company.Addresses.Add(companyAddress);

                if (HasAddressData(contactPersonAddress))
                    company.ContactPerson.Addresses.Add(contactPersonAddress);

                // Keep CSV import resilient for empty/malformed contact columns.
                if (!HasPersonData(company.ContactPerson))
                {
                    company.ContactPerson = null;
                }

                result.Add(company);
            }

            return result;
        }

        /// <summary>
        /// Same rule as BuildExcelLinks: configured links are used when present, otherwise each
        /// column maps to itself.
        /// </summary>
        private List<KeyValueString> BuildRowLinks(Dictionary<string, string> row, List<KeyValueString> linkObjects)
        {
            if (linkObjects != null && linkObjects.Any())
                return linkObjects;

            return row.Keys.Select(x => new KeyValueString
            {
                Key = x,
                Value = x
            }).ToList();
        }

        /// <summary>
        /// CSV counterpart of MapExcelRowsToPersons. Unprefixed keys go to PersonDTO, and the
        /// address is kept only when one of its fields has a value.
        /// </summary>
        private List<PersonDTO> MapRowsToPersons(int unitId, List<Dictionary<string, string>> rows, List<KeyValueString> linkObjects)
        {
            var result = new List<PersonDTO>();

            foreach (var row in rows)
            {
                var person = new PersonDTO
                {
                    UnitId = unitId,
                    IsActive = true,
                    Addresses = new List<AddressDTO>()
                };

                var incomingAddress = new AddressDTO
                {
                    UnitId = unitId
                };

                var effectiveLinks = BuildRowLinks(row, linkObjects);

                foreach (var link in effectiveLinks)
                {
                    if (string.IsNullOrWhiteSpace(link.Key) || string.IsNullOrWhiteSpace(link.Value))
                        continue;

                    string value;
                    if (!row.TryGetValue(link.Value, out value) || string.IsNullOrWhiteSpace(value))
                        continue;

                    if (IsAddressField(link.Key))
                    {
                        var propertyName = GetAddressPropertyName(link.Key);
                        SetPropertyValue(incomingAddress, propertyName, value);
                    }
                    else
                    {
                        SetPropertyValue(person, link.Key, value);
                    }
                }

                if (HasAddressData(incomingAddress))
                {
                    person.Addresses.Add(incomingAddress);
                }

                result.Add(person);
            }

            return result;
        }
    }
}

/*
 * Resolves external-incident callers to clients within a unit, and relays asset lookups and
 * incident submissions to an asset management API. FindClientByContactInfo and GetSimpleUnit query
 * the injected database context. GetAssetData and SubmitExternalIncident first resolve the API
 * base URL from configuration and then call it over HTTP. The methods share only the injected
 * context and configuration, so they can be called in any order. Lookups return null when nothing
 * matches, and the HTTP methods report failure as null or false instead of throwing.
 */
using FluentEmail.Core;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using System.Linq.Expressions;
using System.Security.Claims;
using DrasaRixDB.Models;
using System.Net.Http;
using MelviLin.DTOs.DynamicReports.ReportType;
using MelviLin.Interfaces;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs.ExternalIncident;
using MelviLin.Configurations;
using Microsoft.Extensions.Configuration;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
namespace MelviLin.Services;
public class ExternalIncidentService : IExternalIncidentService
{
    /// <summary>
    /// Database context for the unit-scoped person, company contact, client and unit lookups.
    /// </summary>
    private readonly IAuthApplicationDbContext _db;
    /// <summary>
    /// Read on every HTTP call to resolve the asset management base URL.
    /// </summary>
    private readonly IConfiguration _configuration;

    public ExternalIncidentService(IAuthApplicationDbContext db, IConfiguration configuration)
    {
        _db = db;
        _configuration = configuration;
    }

    /// <summary>
    /// Matches a person in the unit by phone or email, comparing both sides after trimming
    /// whitespace, then decides whether they speak for a company or for themselves. A company
    /// contact resolves to that company's client with IsInternalClient false; anyone else resolves
    /// to their own non-company client with IsInternalClient true. Returns null when no person or
    /// client matches.
    /// </summary>
    public async Task<AssetClientDataDTO> FindClientByContactInfo(int unitId, string value)
    {
        // Buscar persona por teléfono o email normalizando strings */
        var person = await _db.AuthPersons.FirstOrDefaultAsync(p =>
        p.UnitId == unitId &&
        ((p.PhoneNumber != null && p.PhoneNumber.Trim() == value.Trim()) ||
         (p.EmailAddress != null && p.EmailAddress.Trim() == value.Trim())));

        if (person != null)
        {
            // Buscar si es contacto de empresa */
            var contactPerson = await _db.AuthCompanyContactPeople
                .Include(c => c.Company)
                .FirstOrDefaultAsync(cp => cp.PersonId == person.Id && cp.UnitId == unitId);

            // A company contact whose company has no client row returns null and does not fall
            // back to a personal client. A contact record whose Company did not load goes to the
            // personal-client branch instead.
            if (contactPerson != null && contactPerson.Company != null)
            {
                // Retornar datos de la empresa */
                var compayClient = await _db.AuthClients.FirstOrDefaultAsync(cc => cc.CompanyId == contactPerson.CompanyId && cc.IsCompany == true && cc.UnitId == unitId);

                if (compayClient != null)
                {
                    return new AssetClientDataDTO
                    {
                        IsInternalClient = false,
                        Client = new AssetClientDTO
                        {
                            id = compayClient.Id.Value,
                            name = compayClient.Name
                        },
                        ClientResponsible = new AssetClientResponsibleDTO
                        {
                            id = person.Id,
                            name = person.FirstName + " " + person.LastName,
                        }
                    };
                }

            }
            else
            {
                var personClient = await _db.AuthClients.FirstOrDefaultAsync(cp => cp.PersonId == person.Id && cp.IsCompany == false && cp.UnitId == unitId);

                if (personClient != null)
                {
                    // Retornar datos de la persona */
                    return new AssetClientDataDTO
                    {
                        IsInternalClient = true,
                        Client = new AssetClientDTO
                        {
                            id = personClient.Id.Value,
                            name = personClient.Name
                        },
                        ClientResponsible = new AssetClientResponsibleDTO
                        {
                            id = person.Id,
                            name = person.FirstName + " " + person.LastName,
                        }
                    };
                }
            }

        }
        return null;
    }

    /// <summary>
    /// Fetches asset data with a GET to {base}/assetExternalIncident/getAssetData/{token}. The
    /// token is URL-escaped, so a "/" or "?" in it stays inside one path segment. Returns null on a
    /// non-success status, a transport error or unreadable JSON.
    /// </summary>
    public async Task<AuthAssetDataDTO> GetAssetData(string publicAssetToken)
    {
        try
        {
            var section = _configuration.GetSection("AppSettings");
            var appSettings = section.Get<AppSettings>();
            // A non-blank ASSETMANAGEMENT_URL setting wins; otherwise the URL comes from the
            // AppSettings section.
            var assetManagementUrl = (!string.IsNullOrWhiteSpace(_configuration["ASSETMANAGEMENT_URL"]) ? _configuration["ASSETMANAGEMENT_URL"]
                     : appSettings.PELVAVIOAssetManagementApiUrl);

            using var client = new HttpClient();
            var response = await client.GetAsync(assetManagementUrl + $"/assetExternalIncident/getAssetData/{Uri.EscapeDataString(publicAssetToken)}");
            response.EnsureSuccessStatusCode();

            var json = await response.Content.ReadAsStringAsync();
            // Uses default System.Text.Json options, so JSON property names are matched
            // case-sensitively against the DTO unless the DTO maps them otherwise.
            var asset = JsonSerializer.Deserialize<AuthAssetDataDTO>(json);

            if (asset != null) return asset;
            return null;
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the unit's Id paired with its company's name. A unit whose company is not found
    /// returns null, the same as a missing unit.
    /// </summary>
    public async Task<UtilityDTO_Int> GetSimpleUnit(int unitId)
    {
        var unit = await _db.AuthUnits
            .Include(c => c.Company)
            .FirstOrDefaultAsync(u => u.Id == unitId);

        if (unit != null && unit.Company != null)
        {
            // Retornar datos de la unidad */
            return new UtilityDTO_Int { Id = unit.Id, Name = unit.Company.Name };
        }
        return null;
    }

    /// <summary>
    /// Posts the incident and any attached files as multipart form data to the submitForm endpoint,
    /// with the URL-escaped source token in the query string. Returns true only after a success
    /// status; any exception along the way, including a failed status, yields false.
    /// </summary>
    public async Task<bool> SubmitExternalIncident(string sourceToken, List<IFormFile> files, ExternalIncidentForAssetDTO inc)
    {
        try
        {
            var section = _configuration.GetSection("AppSettings");
            var appSettings = section.Get<AppSettings>();
            var assetManagementUrl = (!string.IsNullOrWhiteSpace(_configuration["ASSETMANAGEMENT_URL"]) ? _configuration["ASSETMANAGEMENT_URL"]
                     : appSettings.PELVAVIOAssetManagementApiUrl);

            var incident = inc;

            var formData = new MultipartFormDataContent();

            // Serialize incident manually
            var incidentJson = JsonSerializer.Serialize(incident);
            // The incident goes as a single UTF-8 JSON text part named "value".
            formData.Add(new StringContent(incidentJson, Encoding.UTF8, "application/json"), "value");

            if (files != null && files.Count > 0)
            {
                foreach (var file in files)
                {
                    // Create a new MemoryStream per file
                    var stream = new MemoryStream();
                    await file.CopyToAsync(stream);
                    // Each upload is buffered into its own memory stream and rewound to position
                    // 0. Without the rewind, StreamContent would start from the end left by the
                    // copy and send nothing.
                    stream.Position = 0;

                    var content = new StreamContent(stream);
                    // Uses application/octet-stream when the upload carries no content type.
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(file.ContentType ?? "application/octet-stream");

                    // Every file shares the part name "files" and keeps its original file name.
                    formData.Add(content, "files", file.FileName);
                }
            }

            using (var httpClient = new HttpClient())
            {
                var response = await httpClient.PostAsync($"{assetManagementUrl}/assetExternalIncident/submitForm?sourceToken={Uri.EscapeDataString(sourceToken)}", formData);
                response.EnsureSuccessStatusCode();

                var responseContent = await response.Content.ReadAsStringAsync();
            }

            return true;
        }
        catch (Exception ex)
        {
            return false;
        }
    }
}

/*
 * Carriers for an import: one gathers persons and companies, the other pairs an API credential
 * with a list of link objects.
 */
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Interfaces;
using MelviLin.Models;
using MelviLin.Models.Logging;
namespace MelviLin.Services
{
    public class ApiImportResultDTO
    {
        /// <summary>
        /// Both lists start empty, so callers can add items without checking for null.
        /// </summary>
        public List<PersonDTO> Persons { get; set; } = new();
        public List<CompanyDTO> Companies { get; set; } = new();
    }

    public class APIimportDto
    {
        public AuthApiCredential ApiCredential { get; set; } = null!;
        public List<KeyValueString> LinkObjects { get; set; } = null!;
    }
}

/*
 * Declares person imports from Excel, CSV or an external API, each run for a unit and user. Each
 * returns an ApiImportResultDTO.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;

using DrasaRixDB.Models.User;
using MelviLin.Models;
using MelviLin.Services;

namespace MelviLin.Interfaces
{
    public interface IImportPersonsService
    {
        /// <summary>
        /// Only the two file imports take linkObjects key/value pairs; the API import takes an
        /// APIimportDto instead.
        /// </summary>
        Task<ApiImportResultDTO> ImportPersonsFromExcel(int unitId, UserDTO user, IFormFile file, bool pj, List<KeyValueString> linkObjects);

        Task<ApiImportResultDTO> ImportPersonsFromCsv(int unitId, UserDTO user, IFormFile file, bool pj, List<KeyValueString> linkObjects);

        Task<ApiImportResultDTO> ImportPersonsFromApi(
            int unitId, 
            UserDTO user, 
            APIimportDto apiImportDto,
            bool pj);
    }
}

/*
 * Declares the public incident flow. It reads asset data from a public token and submits an
 * incident with uploaded files against a source token. It also looks up a simple unit record and a
 * client by contact information within a unit.
 */
namespace MelviLin.Interfaces
{
    using Microsoft.AspNetCore.Http;
    using DrasaRixDB.Models.User;
    using DrasaRixDB.Models.User.DTOs.ExternalIncident;

    using MelviLin.DTOs.DynamicReports.ReportType;
    using MelviLin.Models;

    public interface IExternalIncidentService
    {
        Task<AuthAssetDataDTO> GetAssetData(string publicAssetToken);

        Task<bool> SubmitExternalIncident(
            string sourceToken,
            List<IFormFile> files,
            ExternalIncidentForAssetDTO inc);

        Task<UtilityDTO_Int> GetSimpleUnit(int unitId);

        Task<AssetClientDataDTO> FindClientByContactInfo(int unitId, string value);
    }
}

/*
 * Issues login tokens, returns a two-factor QR setup URL for users pending 2FA, and checks that a
 * user's department, position and module references are allowed for a unit. AuthenticateAsync
 * builds a JWT, adds a refresh token only when an install id is given, and attaches a Base64Url
 * copy of the response. Setup2FaV2 reads its request from an encrypted, Base64Url-encoded JSON
 * payload and returns the outcome as a ResponseDetailDTO. ReferencesBelongToUnitAsync runs one
 * count query per non-empty id set against the shared _db context.
 */
using Google.Apis.Auth;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User.DTOs;
using MelviLin.Models;
using MelviLin.Models.User;
using MelviLin.Services.Common;

namespace MelviLin.Services
{
    public partial class UserService
    {
        public async Task<(AuthenticateResponse?, ResponseDetailDTO)> AuthenticateAsync(AuthUser user, string ipAddress,
            int validJwtMinutes = 1440, string? installId = null)
        {
            // Zero becomes the one-day default, and larger values are capped below, so 2000
            // becomes 1440 and 60 stays 60.
            if (validJwtMinutes == 0)
            {
                validJwtMinutes = 24 * 60; // default 1 day
            }

            validJwtMinutes = int.Min(validJwtMinutes, 24 * 60);
            // authentication successful so generate jwt and refresh tokens
            var jwtToken = await _jwtService.GenerateJwtToken(user, ipAddress, validJwtMinutes);

            string? refreshToken = null;
            // Without an install id, refreshToken stays null and is passed to the response as
            // null.
            if (!string.IsNullOrEmpty(installId))
            {
                refreshToken = await _jwtService.GenerateRefreshToken(user, installId, 30);
            }


            var response = new AuthenticateResponse(user, jwtToken, refreshToken);

            // The response is serialized before encodedUrlParam is assigned, so the encoded
            // payload never contains its own encoding.
            var jsonData = JsonConvert.SerializeObject(response);
            response.encodedUrlParam = Base64UrlEncoder.Encode(jsonData);



            return (response, new ResponseDetailDTO("ok", false));
        }

        public async Task<ResponseDetailDTO> Setup2FaV2(K_DTO param)
        {
            try
            {
                // The payload is Base64Url-decoded, then decrypted, then parsed as JSON; a failure
                // at any step lands in the catch and returns "Error".
                var decodedParam = DataEncryption.DecryptString(Base64UrlEncoder.Decode(param.K), "");
                var preAuthRequest = Newtonsoft.Json.JsonConvert.DeserializeObject<PreAuthenticateRequest>(decodedParam);

                if (preAuthRequest?.UserId == null)
                {
                    return new ResponseDetailDTO("Error", true);
                }

                // Only users whose status is still Pending2FA qualify, so a user who has finished
                // setup gets "UserNotFound".
                var user = await _db.AuthUsers
                    .Include(u => u.Unit)
                    .ThenInclude(u => u.Company)
                    .FirstOrDefaultAsync(u => u.Id == preAuthRequest.UserId && u.Status == "Pending2FA");

                if (user == null)
                {
                    return new ResponseDetailDTO("UserNotFound", true);
                }

                if (string.IsNullOrEmpty(user.SecretKey2Fa))
                {
                    return new ResponseDetailDTO("No2FASecret", true);
                }

                // Use company name as issuer for TOTP QR code
                var issuer = $"{user.Unit?.Company?.Name} DrasaRix";
                // When the unit or company is missing, the interpolation yields " DrasaRix" with a
                // leading space.
                var qrCode = Enable2Fa(user.SecretKey2Fa, user, issuer);

                // On success the message field carries the QR image URL and the error flag is
                // false.
                return new ResponseDetailDTO(qrCode.QrCodeSetupImageUrl, false);
            }
            catch (Exception)
            {
                return new ResponseDetailDTO("Error", true);
            }
        }


        public async Task<bool> ReferencesBelongToUnitAsync(int? unitId, DrasaRixDB.Models.User.FullUserDTO dto)
        {
            // Default ids are merged with the list ids, and non-positive ids and duplicates are
            // dropped. For example, departments [3, 3] with default 5 give [3, 5].
            var departmentIds = (dto.Departments ?? new List<DepartmentDTO>())
                .Select(d => d.Id)
                .Append(dto.DefaultDepartmentId ?? 0)
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            var positionIds = (dto.Positions ?? new List<PositionDTO>())
                .Select(p => p.Id)
                .Append(dto.DefaultPositionId ?? 0)
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            // Null module entries are skipped so that reading Id cannot throw.
            var moduleIds = (dto.Modules ?? new List<DrasaRixDB.Models.User.ModuleDTO?>())
                .Where(m => m != null)
                .Select(m => m!.Id)
                .Where(id => id > 0)
                .Distinct()
                .ToList();

            if (departmentIds.Count > 0)
            {
                var validDepartments = await _db.AuthDepartments
                    .CountAsync(d => departmentIds.Contains(d.Id) &&
                                     (d.UnitId == null || d.UnitId == unitId));
                // A count below the id count means some id is missing or belongs to another unit.
                // For example, [3, 5] with only 3 valid gives 1 != 2, so the result is false.
                if (validDepartments != departmentIds.Count)
                {
                    return false;
                }
            }

            if (positionIds.Count > 0)
            {
                var validPositions = await _db.AuthPositions
                    .CountAsync(p => positionIds.Contains(p.Id) && (p.UnitId == null || p.UnitId == unitId));
                if (validPositions != positionIds.Count)
                {
                    return false;
                }
            }

            if (moduleIds.Count > 0)
            {
                var validModules = await _db.AuthModules
                    .CountAsync(m => moduleIds.Contains(m.Id) && (m.UnitId == null || m.UnitId == unitId));
                if (validModules != moduleIds.Count)
                {
                    return false;
                }
            }

            // This is also reached when all three id sets are empty.
            return true;
        }
    }
}

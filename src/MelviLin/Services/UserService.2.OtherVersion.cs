/*
 * Issues a refresh token for a signed-in user and returns the login response. The token gets a new
 * GUID as UnitTokenKey and is added to the user's AuthRefreshTokens. The user is then marked
 * modified and the token added before saving. User, unit and token fields are copied into the
 * response, and the second element of the tuple is always null.
 */
using MelviLin.Services;
using MongoDB.Bson;

namespace MelviLin.Services
{
    // Another version's token issuer (other entity model and IJwtService); the login paths call
    // AuthenticateAsync instead. Kept out of the build (see README).
    public partial class UserService
    {
        /// <summary>
        /// user.FkUnit and each entry's FkTypeprofile in AuthUsersTypeprofiles are read without
        /// null checks, so the caller must have them loaded.
        /// </summary>
        private async Task<(Models.User.AuthenticateResponse model, ResponseDetailDTO? resend)> GenerateTokenForUser(AuthUser user, string ipAddress, string installId, int validJwtMinutes)
        {
            return await Task.Run(async () =>
            {

                var refreshToken = _jwtService.GenerateRefreshToken(user, ipAddress, installId);
                refreshToken.UnitTokenKey = Guid.NewGuid().ToString();

                user.AuthRefreshTokens.Add(refreshToken);
                // Setting both entry states explicitly makes the single SaveChanges update the
                // user row and insert the refresh token row.
                this._db.Instance.Entry(user).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                this._db.Instance.Entry(refreshToken).State = Microsoft.EntityFrameworkCore.EntityState.Added;
                this._db.Instance.SaveChanges();

                // Role names and their allowed action ids are comma-joined in the same order over
                // AuthUsersTypeprofiles. 2FA counts as active unless NotRequiredtoUse2Fa is true,
                // so a null flag means active.
                return (new Models.User.AuthenticateResponse
                {
                    RefreshToken = refreshToken.Token,
                    Username = user.Username,
                    Email = user.Email ?? "",
                    Created = DateTime.Now,
                    InstallId = refreshToken.InstallId,
                    UnitName = user.FkUnit.Name,
                    LastLogin = refreshToken.Created,
                    UnitId = user.UnitId,
                    CIF = user.Cif ?? "",
                    CompanyLogo = user.FkUnit.CompanyLogo,
                    ValidJwtMinutes = validJwtMinutes,
                    TypeprofilesRoles = string.Join(",", user.AuthUsersTypeprofiles.Select(utp => utp.FkTypeprofile.Name)),
                    TypeprofilesTypeIds = string.Join(",", user.AuthUsersTypeprofiles.Select(utp => utp.FkTypeprofile.AllowedactionId)),
                    FirstName=user.FirstName,
                    LastName=user.LastName,
                    LastLoginDatetime=user.LastLoginDatetime,
                    PositionWork = user.PositionWork,
                    PhoneNumber = user.PhoneNumber,
                    UserId = user.Id,
                    Is2FaActive =!(user.NotRequiredtoUse2Fa==true)
                }, null);
            });
        }
    }
}

/*
 * Declares user account operations: authentication, token refresh, sign-up, user lookup, add,
 * edit, enable, disable and unlock, password and 2FA resets, language settings, change-password
 * codes and PIN login. Several flows appear twice, once returning a tuple of content and
 * ResponseDetailDTO and once wrapped in Result or Result<T>.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DrasaRix.PELVAVIODataSource;
using DrasaRixDB.Models.User;
using MelviLin.Models;
using MelviLin.Models.User;
using MelviLin.Results;

namespace MelviLin.Interfaces.User
{
    public interface IUserService
    {
        /// <summary>
        /// Returns PreAuthenticateResponse content paired with a ResponseDetailDTO;
        /// PreAuthenticateResult declares the same request wrapped in Result.
        /// </summary>
        Task<(PreAuthenticateResponse content, ResponseDetailDTO)> PreAuthenticate(PreAuthenticateRequest model, UserDTO currentUser);
        /// <summary>
        /// Unlike pre-authentication, authentication takes no current user.
        /// </summary>
        Task<(AuthenticateResponse content, ResponseDetailDTO)> Authenticate(AuthenticateRequest model);
        /// <summary>
        /// A refresh needs the refresh token, the caller's IP address, an install id and the
        /// minutes of validity for the new JWT, and it reports failure through Result.
        /// </summary>
        Task<Result<AuthenticateResponse>> RefreshToken(string refreshToken, string ipAddress, string installId, int validJwtMinutes);
        Task<(AuthenticateResponse content, ResponseDetailDTO)> SignUp(SignUpRequest model);
        /// <summary>
        /// GetById and GetUserById have identical signatures, and both return FullUserDTO.
        /// </summary>
        Task<FullUserDTO> GetById(int id, UserDTO curentUser);
        Task<IEnumerable<FullUserDTO>> GetAllUsers(UserDTO curentUser, int unitId);
        /// <summary>
        /// Both methods list a unit's users as KeyValue pairs and take no current user.
        /// </summary>
        Task<IEnumerable<KeyValue>> GetUsersSimpledList(int unitId);
        Task<IEnumerable<KeyValue>> GetUsersFullNameList(int unitId);
        Task<FullUserDTO> GetUserById(int id, UserDTO curentUser);
        /// <summary>
        /// sendWelcomeEmail defaults to true, so a caller must pass false to add a user without
        /// that email.
        /// </summary>
        Task<ResponseDetailDTO> AddUser(FullUserDTO userDto, UserDTO currentUser, int unitId, bool sendWelcomeEmail = true);
        Task<ResponseDetailDTO> EditUser(int id, FullUserDTO userDto, UserDTO currentUser);
        Task<ResponseDetailDTO> DisableUser(int id, UserDTO currentUser);
        Task<ResponseDetailDTO> EnableUser(int id, UserDTO currentUser);
        Task<ResponseDetailDTO> UnlockUser(int id, UserDTO currentUser);
        /// <summary>
        /// Both reset-email senders return only a bool rather than a ResponseDetailDTO.
        /// </summary>
        Task<bool> SendEmailForReset2FAAsync(DrasaRixDB.Models.User.DTOs.ResetPasswordRequestDTO param, UserDTO curentUser);
        Task<bool> SendEmailForResetPassword(DrasaRixDB.Models.User.DTOs.ResetPasswordRequestDTO param, UserDTO curentUser);
        Task<ResponseDetailDTO> ResetPassword(DrasaRixDB.Models.User.DTOs.K_DTO param,  UserDTO curentUser);
        Task<(KVlong content, ResponseDetailDTO)> Get2faQR(DrasaRixDB.Models.User.DTOs.K_DTO param, UserDTO curentUser);
        Task<ResponseDetailDTO> Get2faQRImageUrl(DrasaRixDB.Models.User.DTOs.K_DTO param, UserDTO curentUser);
        
        /// <summary>
        /// Get user by email
        /// </summary>
        Task<FullUserDTO> GetByEmailAsync(string email, UserDTO currentUser);

        /// <summary>
        /// Search users by query
        /// </summary>
        Task<IEnumerable<FullUserDTO>> GetAllUsersByQueryAsync(string query, int unitId, UserDTO currentUser);

        /// <summary>
        /// Get user by email
        /// </summary>
        Task<FullUserDTO> GetUserByEmailAsync(string email, UserDTO currentUser);

        /// <summary>
        /// Get user by phone number
        /// </summary>
        Task<FullUserDTO> GetUserByPhoneNumberAsync(string phoneNumber, UserDTO currentUser);

        /// <summary>
        /// Get the language of a user
        /// </summary>
        Task<LanguageDTO> GetUserLanguageAsync(int userId, UserDTO currentUser);

        /// <summary>
        /// Change the language of a user
        /// </summary>
        Task<ResponseDetailDTO> ChangeUserLanguageAsync(int userId, string languageCode, UserDTO currentUser);

        /// <summary>
        /// Get the language ID of a user
        /// </summary>
        Task<int> GetUserLanguageIdAsync(int userId);

        // Change password code methods
        Task<string> GenerateChangePasswordCode(string email);
        /// <summary>
        /// As declared, GenerateChangePasswordCode takes an email and returns a string, this method
        /// checks a ChangePasswordCode and returns a string, and UpdateUserPassword sets a new
        /// value by user id and returns a bool.
        /// </summary>
        Task<string> ValidateChangePasswordCode(ChangePasswordCode code);
        Task<bool> UpdateUserPassword(int userId, string newValue);

        /// <summary>
        /// The authenticated user changes their own password.
        /// </summary>
        Task<Result> ChangeOwnPasswordAsync(int userId, MelviLin.DTOs.Profile.ChangeOwnPasswordRequest request, string currentToken);

        // PIN issuance + redemption.
        Task<ResponseDetailDTO> StartPinLoginAsync(string email, string cif);
        /// <summary>
        /// Returns the same tuple shape as Authenticate, keyed on an email and CIF pair plus the
        /// PIN.
        /// </summary>
        Task<(AuthenticateResponse content, ResponseDetailDTO)> LoginPinAsync(string email, string cif, string pin);

        /// <summary>
        /// Checks whether a user exists in a given company.
        /// emailOrUsername can be an email OR a username.
        /// </summary>
        Task<Result> UserWithEmailOrUsernameExists(string emailOrUsername, string cif);
        /// <summary>
        /// These Result-based members mirror the tuple-returning authentication, PIN and add
        /// methods above.
        /// </summary>
        Task<Result<PreAuthenticateResponse>> PreAuthenticateResult(PreAuthenticateRequest model, UserDTO currentUser);
        Task<Result<AuthenticateResponse>> AuthenticateResult(AuthenticateRequest model);
        /// <summary>
        /// The Result variants name the identifier emailOrUsername, where LoginPinAsync and
        /// StartPinLoginAsync call it email.
        /// </summary>
        Task<Result<AuthenticateResponse>> LoginPinAsyncResult(string emailOrUsername, string cif, string pin);
        Task<Result> StartPinLoginAsyncResult(string emailOrUsername, string cif);
        /// <summary>
        /// Unlike AddUser, this variant adds allowNullEmail, which defaults to false, and wraps the
        /// ResponseDetailDTO inside Result.
        /// </summary>
        Task<Result<ResponseDetailDTO>> AddUserResult(FullUserDTO userDto, UserDTO currentUser, int unitId, bool allowNullEmail = false, bool sendWelcomeEmail = true);
    }
}

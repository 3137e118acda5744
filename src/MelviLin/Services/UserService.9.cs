/*
 * Looks up users and changes their settings through the shared database context _db and the
 * language service. The email and phone lookups eager-load each user's person, addresses, modules,
 * departments, positions, language and defaults in one query, then flatten the join rows into a
 * FullUserDTO. Callers who are not super admins only see users in their own unit. The existence
 * check matches a login name within one company's CIF and reports whether the account is active.
 * The language change loads a tracked user, validates the code and saves the new LanguageId.
 */
using ClosedXML.Excel;
using CsvHelper;
using CsvHelper.Configuration;
using MongoDB.Driver;
using Hangfire;
using Hangfire.Storage;
using Hangfire.Storage.Monitoring;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Http;
using System;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using MelviLin.Errors;
using MelviLin.Interfaces;
using MelviLin.Interfaces.User;
using MelviLin.Models;
using MelviLin.Results;
namespace MelviLin.Services
{
    /// <summary>
    /// Service class that handles all business logic related to user management, authentication, 
    /// role assignment, profile retrieval, and access control within the PELVAVIO Authenticator module.
    /// </summary>
    /// <remarks>
    /// This service interacts with databases to manage user accounts, permissions, roles, 
    /// and related metadata. It also handles language preferences and other personalization 
    /// features to provide a customized experience for each user.
    /// </remarks>
    public partial class UserService : IUserService
    {
        #region HTTP Methods

        public async Task<FullUserDTO> GetUserByEmailAsync(string email, UserDTO currentUser)
        {
            // Users without a Person row are excluded. The unit filter is part of the same query,
            // so a non-super-admin with UnitId 5 gets null for a user in unit 7, the same as for
            // an unknown email. With no ordering, the database decides which row comes back if
            // several users share the email.
            var user = await _db.AuthUsers
                .Where(x => x.Person != null && x.EmailAddress == email)
                .Include(x => x.DefaultDepartment)
                .Include(x => x.DefaultPosition)
                .Include(x => x.Language)
                .Include(x => x.Person)
                .ThenInclude(c => c.AuthPersonAddresses)
                .ThenInclude(cl => cl.Address)
                .Include(x => x.AuthUserModules)
                .ThenInclude(a => a.Module)
                .Include(x => x.AuthUserDepartments)
                .ThenInclude(a => a.Department)
                .Include(x => x.AuthUserPositions)
                .ThenInclude(a => a.Position)
                .Where(c => currentUser.IsSuperAdmin || c.UnitId == currentUser.UnitId)
                .FirstOrDefaultAsync();

            // A null result means either no such email or a user outside the caller's unit;
            // callers cannot tell these apart.
            if (user == null)
            {
                return null;
            }

            // Each relationship is loaded as join entities, so these projections keep only the
            // linked Address, Module, Department and Position objects that the DTO constructor
            // expects.
            var addresses = user.Person?.AuthPersonAddresses.Select(cl => cl.Address).ToList();
            var modules = user.AuthUserModules.Select(a => a.Module).ToList();
            var userDepartments = user.AuthUserDepartments.Select(a => a.Department).ToList();
            var userPositions = user.AuthUserPositions.Select(a => a.Position).ToList();

            // The same included navigations are passed separately so the DTO can fill in language
            // and default department and position details without another query.
            var userRecord = new FullUserDTO(user, user.Person, addresses, modules, userDepartments, userPositions, user.Language, user.DefaultDepartment, user.DefaultPosition);

            return userRecord;
        }

        public async Task<Result> UserWithEmailOrUsernameExists(string emailOrUsername, string cif)
        {
            try
            {
                // The match succeeds on either email or user name, but only for users whose unit
                // belongs to a company with the given CIF. SingleOrDefaultAsync throws if more
                // than one user matches.
                var authUser = await _db.AuthUsers
                    .Include(x => x.Unit)
                    .ThenInclude(x => x.Company)
                    .SingleOrDefaultAsync(x => (x.EmailAddress == emailOrUsername ||
                                               x.UserName == emailOrUsername) && x.Unit != null && x.Unit.Company != null && x.Unit.Company.Cif == cif);

                if (authUser == null)
                {
                    return Result.Failure(UserErrors.NotFound());
                }

                // Any IsActive value other than true counts as locked out, so a found but inactive
                // account returns AccountLocked instead of Success.
                bool isLockedOut = authUser.IsActive != true;

                if (isLockedOut)
                {
                    return Result.Failure(AuthenticationErrors.AccountLocked());
                }

                return Result.Success();
            }
            catch (Exception ex)
            {
                // Any exception, including the one for multiple matches, is rethrown as a plain
                // Exception carrying only the original message.
                throw new Exception(ex.Message);
            }
        }

        public async Task<FullUserDTO> GetUserByPhoneNumberAsync(string phoneNumber, UserDTO currentUser)
        {
            // This follows the email lookup exactly but matches on the person's phone number, so
            // the same unit scoping and null-on-miss behaviour apply.
            var user = await _db.AuthUsers
                .Where(p => p.Person != null && p.Person.PhoneNumber == phoneNumber)
                .Include(x => x.DefaultDepartment)
                .Include(x => x.DefaultPosition)
                .Include(x => x.Language)
                .Include(p => p.Person)
                .ThenInclude(c => c.AuthPersonAddresses)
                .ThenInclude(cl => cl.Address)
                .Include(p => p.AuthUserModules)
                .ThenInclude(a => a.Module)
                .Include(p => p.AuthUserDepartments)
                .ThenInclude(a => a.Department)
                .Include(p => p.AuthUserPositions)
                .ThenInclude(a => a.Position)
                .Where(c => currentUser.IsSuperAdmin || c.UnitId == currentUser.UnitId)
                .FirstOrDefaultAsync();

            if (user == null)
            {
                return null;
            }

            var addresses = user.Person?.AuthPersonAddresses.Select(cl => cl.Address).ToList();
            var modules = user.AuthUserModules.Select(a => a.Module).ToList();
            var userDepartments = user.AuthUserDepartments.Select(a => a.Department).ToList();
            var userPositions = user.AuthUserPositions.Select(a => a.Position).ToList();

            var userRecord = new FullUserDTO(user, user.Person, addresses, modules, userDepartments, userPositions, user.Language, user.DefaultDepartment, user.DefaultPosition);

            return userRecord;
        }

        public async Task<ResponseDetailDTO> ChangeUserLanguageAsync(int userId, string languageCode, UserDTO currentUser)
        {
            // The entity is tracked, so the LanguageId assignment below is picked up when changes
            // are saved.
            var user = await _db.AuthUsers
                .FirstOrDefaultAsync(u => u.Id == userId);

            if (user == null)
            {
                return new ResponseDetailDTO(
                    msg: "userNotFound",
                    isError: true
                );
            }

            // The code is resolved before anything is modified, so an unknown code leaves the user
            // unchanged.
            var language = await _languageService.GetLanguageByCodeAsync(languageCode);

            if (language == null)
            {
                return new ResponseDetailDTO(
                    msg: "Language not found",
                    isError: true
                );
            }

            user.LanguageId = language.Id;

            // The context is reached through IDbContext.Instance to save, which persists the
            // tracked LanguageId change.
            await ((IDbContext)_db).Instance.SaveChangesAsync();

            return new ResponseDetailDTO(
                msg: "Language changed successfully",
                isError: false
            );
        }

        #endregion

    }
}

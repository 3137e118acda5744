/*
 * Registers users and reads them back through the shared _db context, with SignUp, GetById and
 * GetByEmailAsync working independently of each other. SignUp checks the password policy, rejects
 * a username already taken within the company given by CIF, and builds the person and user on that
 * company's first unit. It then hands the user to _hashingPassword and issues a token from
 * _jwtService. Failures come back as a null content with a ResponseDetailDTO whose flag is true
 * and whose key names the reason. The readers eager-load related rows so the DTOs can be filled
 * without further queries.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using System.Linq.Expressions;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using DrasaRixDB.Services;
using MelviLin.Interfaces;
using MelviLin.Interfaces.User;
using MelviLin.Models;
using MelviLin.Models.User;
using MelviLin.Services.Common;

namespace MelviLin.Services
{
    public partial class UserService : IUserService
    {

        /// <summary>
        /// User ka Registration
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        public async Task<(AuthenticateResponse content, ResponseDetailDTO)> SignUp(SignUpRequest model)
        {
           // The password policy runs before any database access, so a weak password is rejected
           // without querying users or units.
           var passwordErrors = PasswordPolicy.Validate(model.Password);
            if (passwordErrors.Count > 0)
            {
                // Each message is used as both key and value, so the messages must be distinct for
                // ToDictionary to succeed.
                var errMessage = passwordErrors.ToDictionary(r => r, r => r);
                return (null, new ResponseDetailDTO("PasswordPolicyNotMet", true, errMessage, 0, null));
            }
           // The username only has to be unique within the company that owns the CIF.
           // SingleOrDefaultAsync throws if two such users already exist.
           if (await _db.AuthUsers
               .SingleOrDefaultAsync(x => x.UserName == model.Username && x.Unit.Company.Cif == model.CIF) != null)
              {
                  return (null, new ResponseDetailDTO("userFoundSignUp", true, null, 0, null));
              }

              // The first unit found for the CIF becomes the home unit of the person and the user.
              AuthUnit unit = _db.AuthUnits.FirstOrDefault(x => x.Company.Cif == model.CIF);

              if (unit == null)
              {
                  return (null, new ResponseDetailDTO("unitNotFoundSignUp", true, null, 0, null));
               }
            
              var adressObj = new AuthAddress()
              {
                  UnitId = unit.Id,
                  Apartment = "",
                  Block = "",
                  Settlement = "",
                  SettlementCode = 0,
                  CountryCode = 132,
                  Country = "România",
                  Floor = "",
                  Number = "",
                  Street = "-",
                  StreetCode = unit.Id
              };


              var person = new  AuthPerson()
              {     
                  UnitId = unit.Id,
                  FirstName = model.FirstName,
                  LastName = model.LastName,
                  EmailAddress = model.Email,

              };
  
            // Password still holds the value from the request at this point. The user returned by
            // CreateUser replaces newUser, and that returned user is what the token and the
            // response are built from.
            AuthUser newUser = new AuthUser()
            {
                UnitId = unit.Id,
                Person = person,
                UserName = model.Username,
                EmailAddress = model.Email,
                Password = model.Password,

            };

            

            newUser = await _hashingPassword.CreateUser(newUser);

            // The third argument is 24 * 60 = 1440, and the client IP from the request is passed
            // along with the user.
            var token = await _jwtService.GenerateJwtToken(newUser,  model.IpAddress, 24 * 60);
            return (
              new AuthenticateResponse(newUser, token,null),
            new ResponseDetailDTO("userAddedSignUp", false, null, 0, null));
        }

        /// <summary>
        /// User dupa Id
        /// </summary>
        /// <param name="id"></param>
        /// <param name="curentUser"></param>
        /// <returns></returns>
        public async Task<FullUserDTO> GetById(int id, UserDTO curentUser)
        {
            var query = _db.AuthUsers
                .Include(x => x.Language)
                .Include(x => x.Person).ThenInclude(x => x.AuthPersonAddresses)
                .Include(x => x.AuthUserModules).ThenInclude(x => x.Module)
                .Include(x => x.AuthUserDepartments).ThenInclude(x => x.Department)
                .Where(x => (x.Id == id));

            // Every matching row is loaded into memory before the first one is taken, so the query
            // runs synchronously despite the async signature.
            var user = (query
                    .ToList())
                    ?.FirstOrDefault();

            // Only the entity is passed, and every other DTO part is null, even though the
            // language, person, modules and departments were loaded.
            return user == null ? null : new FullUserDTO(user, null, null, null, null, null, null, null, null);
        }

        public async Task<FullUserDTO> GetByEmailAsync(string email, UserDTO currentUser)
        {

            // When several users share the email, only the first row returned is used.
            var result = await _db.AuthUsers.Where(p => p.EmailAddress == email)
                .Include(x => x.DefaultPosition)
                .Include(x => x.DefaultDepartment)
                .Include(x => x.Language)
                .Include(p => p.Person).ThenInclude(c => c.AuthPersonAddresses).ThenInclude(cl => cl.Address)
                .Include(p => p.AuthUserModules).ThenInclude(a => a.Module)
                .Include(p => p.AuthUserDepartments).ThenInclude(a => a.Department)
                .Include(p => p.AuthUserPositions).ThenInclude(a => a.Position)
                .FirstOrDefaultAsync();
            if (result == null)
            {
                return null;

            }
          
            // The addresses are null when the user has no Person, while modules, departments and
            // positions always become lists, even if empty.
            var addressess = result.Person?.AuthPersonAddresses.Select(cl => cl.Address).ToList();
            var modules = result.AuthUserModules
                .Select(a => a.Module)
                .ToList();

            var departments = result.AuthUserDepartments
               .Select(a => a.Department)
               .ToList();
            
            var positions = result.AuthUserPositions
              .Select(a => a.Position)
              .ToList();
            
        
            return new FullUserDTO(result,result.Person, addressess, modules,departments,positions, result.Language, result.DefaultDepartment,result.DefaultPosition);
        }

        /// <summary>
        /// The return type is set by the last ThenInclude on Department, so a caller can chain
        /// further includes from departments before querying.
        /// </summary>
        private IIncludableQueryable<AuthUser, AuthDepartment> GetUserQry()
        {
            return _db.AuthUsers
                .Include(x => x.Person).ThenInclude(x => x.AuthPersonAddresses)
                .Include(x => x.Unit).ThenInclude(x => x.Company)
                .Include(x => x.AuthUserModules).ThenInclude(x => x.Module)
                .Include(x => x.AuthUserDepartments).ThenInclude(x => x.Department);
        }

        
    }
}

/*
 * Handles PIN login by email and unit key. StartPinVerificationAsync generates a PIN from the
 * email and the company Cif, records a security event and mails the PIN. VerifyPinAsync checks a
 * submitted PIN against the same email and Cif and records a success or failure event. The PIN
 * service is expected to tie both calls together, so verification depends on the same email and
 * Cif inputs used when the PIN was generated.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using MelviLin.DTOs.Common.Email;
using MelviLin.DTOs.Email.Models;
using MelviLin.Interfaces;
using MelviLin.Interfaces.Email;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;

using MelviLin.Errors;
using MelviLin.Results;

namespace MelviLin.Services
{
    public class AuthenticationService : IAuthenticationService
    {
        private IAuthApplicationDbContext _db;
        private IPinService _pin;
        private IEmailService _email;
        private ISecurityEventService _securityEvents;

        public AuthenticationService(
                IAuthApplicationDbContext dbContext,
                IPinService pinService,
                IEmailService emailService,
                ISecurityEventService securityEvents)
        {
            _db = dbContext;
            _pin = pinService;
            _email = emailService;
            _securityEvents = securityEvents;
        }

        public async Task<Result> StartPinVerificationAsync(string email, string unitKey)
        {
            // SingleOrDefaultAsync throws if several users share this email within one unit, and
            // returns null when none match.
            AuthUser user = await _db.AuthUsers
                .Include(x => x.Unit)
                .ThenInclude(x => x.Company)
                .SingleOrDefaultAsync(x =>
                    x.EmailAddress != null &&
                    x.EmailAddress == email &&
                    x.Unit != null &&
                    x.Unit.Uniqueidentifier == unitKey);

            if (user == null || user.EmailAddress == null)
            {
                return MelviLin.Errors.UserErrors.NotFound(email);
            }

            // The company Cif is an input to the PIN, so VerifyPinAsync must look up the same Cif.
            string pin = _pin.GeneratePin(email, user.Unit.Company.Cif);
            // The event is recorded before sending, so it is logged even when the email later
            // fails.
            await _securityEvents.RecordAsync("PinVerificationRequested", success: true, userId: user.Id, unitId: user.UnitId);
            PinLoginMailDTO model = new PinLoginMailDTO
            {
                Pin = pin,
                UserEmail = user.EmailAddress
            };
            EmailEnvelope envel = new EmailEnvelope
            {
                EmailTemplateName = "PinVerification",
                ToMail = user.EmailAddress,
                ToMailLanguageId = (int)(user.LanguageId ?? 1),
                FromMail = user.Unit.Company?.EmailAddress,
            };

            Result result = await _email.SendEmailAsync(envel, model);
            if (result.IsFailure)
            {
                // An email failure is passed back to the caller unchanged.
                return result;
            }

            return Result.Success();
        }

        public async Task<Result<bool>> VerifyPinAsync(string email, string unitKey, string pinCode)
        {
            // The company is not included here. It is loaded separately below.
            AuthUser user = await _db.AuthUsers
                .Include(x => x.Unit)
                .SingleOrDefaultAsync(x =>
                    x.EmailAddress != null &&
                    x.EmailAddress == email &&
                    x.Unit != null &&
                    x.Unit.Uniqueidentifier == unitKey);

            if (user == null)
            {
                // The attempted email is logged only in the unknown-user case, since no user id
                // exists to log.
                await _securityEvents.RecordAsync("PinVerificationFailed", success: false, userId: null, unitId: null, attemptedUsername: email, details: new { Reason = "UnknownUser" });
                return Result.Failure<bool>(MelviLin.Errors.UserErrors.NotFound(email));
            }

            // SingleAsync throws if the company is missing or its Cif is null, rather than
            // returning a failure Result.
            AuthCompany company = await _db.AuthCompanies.SingleAsync(x => x.Cif != null && x.Id == user.Unit.CompanyId);

            // The email and Cif must match the values used in GeneratePin for the PIN to validate.
            if (!_pin.IsPinValid(email, company.Cif, pinCode))
            {
                await _securityEvents.RecordAsync("PinVerificationFailed", success: false, userId: user.Id, unitId: user.UnitId, attemptedUsername: null, details: new { Reason = "WrongPin" });
                return Result.Failure<bool>(MelviLin.Errors.AuthenticationErrors.WrongPin());
            }

            await _securityEvents.RecordAsync("PinVerificationSucceeded", success: true, userId: user.Id, unitId: user.UnitId);
            return Result.Success(true);
        }
    }
}

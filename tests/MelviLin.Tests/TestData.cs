/*
 * Seeds one active user through the running program's services. The program's own data init
 * supplies the base rows first. A company, a unit and a user then share one random suffix, so
 * repeated seeds do not clash on names, CIF or e-mail.
 */
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Services;
using MelviLin.Configurations;
using MelviLin.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace MelviLin.Tests;

public static class TestData
{
    public const string Password = "Start#Pass1";

    /// <summary>
    /// Seeds the base data (languages, e-mail templates) through the program's AuthDataInit, then a company with a
    /// unique CIF, its unit and an active user of that unit with <see cref="Password"/>.
    /// </summary>
    public static async Task<AuthUser> SeedUserAsync(IServiceProvider services, Action<AuthUser> configure = null)
    {
        services.GetRequiredService<IAuthDataInit>().Init(services.GetRequiredService<IOptions<AppSettings>>().Value.JWT.Secret);
        var db = services.GetRequiredService<IAuthApplicationDbContext>();
        // "N" format drops the hyphens, so the first 12 characters are all hex digits.
        string suffix = Guid.NewGuid().ToString("N")[..12];
        // Single throws unless the init has stored exactly one language coded en.
        int languageId = db.AuthLanguages.Single(l => l.Code == "en").Id;

        var unit = new AuthUnit
        {
            Name = "Unit " + suffix,
            LanguageId = languageId,
            Uniqueidentifier = Guid.NewGuid().ToString(),
            Company = new AuthCompany { Name = "Company " + suffix, Cif = "RO" + suffix, EmailAddress = $"office.{suffix}@company.test" }
        };
        var user = new AuthUser
        {
            Unit = unit,
            UserName = "user" + suffix,
            EmailAddress = $"user.{suffix}@company.test",
            Password = Password,
            IsActive = true,
            Status = "Active",
            LanguageId = languageId
        };
        // Runs before AddPassword, so a Password the caller sets here is the one passed on to it.
        configure?.Invoke(user);
        HashingPassword.AddPassword(user);
        db.AuthUsers.Add(user);
        await db.SaveChangesAsync();
        return user;
    }
}

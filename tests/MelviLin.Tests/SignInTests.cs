/*
 * Drives sign-in, tokens, PINs and password and 2FA resets through the program's user, JWT and
 * authentication services, and runs its request middleware and authorization attributes on
 * hand-built HttpContexts. Each test seeds its own user through TestData. Helpers such as Stored,
 * Jwts and Attempt read results back in a new scope, so they see what the database holds and not
 * entities tracked by the test's scope. Mails go to the local SendGrid server on port 8090; MailTo
 * picks the newest mail sent to an address, and tests pull PINs, codes and links out of its HTML
 * with regular expressions.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using DrasaRixDB.Models;
using DrasaRixDB.Models.ContextGeneral;
using DrasaRixDB.Models.User;
using DrasaRixDB.Models.User.DTOs;
using DrasaRixDB.Services;
using MelviLin.Configurations;
using MelviLin.Configurations.CustomAttributes;
using MelviLin.DTOs.Profile;
using MelviLin.Interfaces;
using MelviLin.Interfaces.User;
using MelviLin.Models;
using MelviLin.Models.User;
using MelviLin.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using OpenIddict.Abstractions;
using OtpNet;

namespace MelviLin.Tests;

[Collection(nameof(ProgramCollection))]
public class SignInTests(ProgramFactory factory)
{
    // Mails go to the SendGrid stand-in server, which lists the messages it received.
    private static async Task<(string Subject, string Body)> MailTo(string address)
    {
        using var http = new HttpClient();
        // Last() returns the newest matching entry, so a test that mails the same address more
        // than once reads the latest mail. The body joins every content part, the text one and the
        // HTML one.
        var mail = JsonNode.Parse(await http.GetStringAsync("http://127.0.0.1:8090/_standin/sendgrid/messages")).AsArray()
            .Last(m => (string)m["message"]["personalizations"][0]["to"][0]["email"] == address)["message"];
        return ((string)mail["subject"], string.Concat(mail["content"].AsArray().Select(c => (string)c["value"])));
    }

    [Fact]
    public async Task First_sign_in_enrols_2FA_and_ends_with_a_token_the_middleware_and_attribute_accept()
    {
        AuthUser user;
        PreAuthenticateResponse pre;
        using (var scope = factory.Services.CreateScope())
        {
            // A user in status Pending2FA has not enrolled yet, so pre-authentication answers with
            // a QR image and stores a new secret.
            user = await TestData.SeedUserAsync(scope.ServiceProvider, u => u.Status = "Pending2FA");
            pre = (await Users(scope).PreAuthenticateResult(Login(user), null)).Value;
        }
        Assert.StartsWith("data:image/png;base64,", pre.QrImage);
        string secret = Stored(user.Id).SecretKey2Fa;
        Assert.False(string.IsNullOrEmpty(secret));

        using var signIn = factory.Services.CreateScope();
        // The code comes from OtpNet for the current time step, computed over the UTF-8 bytes of
        // the stored secret string.
        var result = await Users(signIn).AuthenticateResult(new AuthenticateRequest
        {
            K = pre.ApiKey, _2FACode = new Totp(Encoding.UTF8.GetBytes(secret)).ComputeTotp(), IpAddress = "10.1.2.3", InstallId = "phone-" + user.Id
        });

        Assert.True(result.IsSuccess, result.Error.Code);
        // A successful sign-in with a valid code moves the user from Pending2FA to Active.
        Assert.Equal("Active", Stored(user.Id).Status);
        using (var check = factory.Services.CreateScope())
        {
            var db = check.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
            // The issued JWT is stored together with the request's IP address, and the refresh
            // token is stored as active.
            Assert.Equal("10.1.2.3", db.AuthStoredJwts.Single(j => j.Token == result.Value.JwtToken && j.UserId == user.Id).IpAddress);
            Assert.True(db.AuthRefreshTokens.Single(t => t.Token == result.Value.RefreshToken).IsActive);
        }

        // The middleware attaches the token's user to Items["User"] as a UserDTO.
        var context = await ThroughMiddleware(signIn.ServiceProvider, result.Value.JwtToken);
        Assert.Equal(user.Id, ((UserDTO)context.Items["User"]).Id);
        var filter = FilterContext(context);
        // A null Result from the attribute means the request is let through.
        await new AuthorizePELVAVIOAttribute().OnAuthorizationAsync(filter);
        Assert.Null(filter.Result);
    }

    [Fact]
    public async Task The_fifth_wrong_password_locks_the_user_and_the_next_lock_lasts_twice_as_long()
    {
        AuthUser user;
        using (var scope = factory.Services.CreateScope())
        {
            user = await TestData.SeedUserAsync(scope.ServiceProvider);
            var wrong = Login(user, "Wrong#Pass1");
            // Wrong passwords one to four each answer WrongPassword; the fifth one locks the
            // account.
            for (int i = 1; i <= 4; i++)
                Assert.Equal("Authentication.WrongPassword", (await Users(scope).PreAuthenticateResult(wrong, null)).Error.Code);
            Assert.Equal("Authentication.AccountLocked", (await Users(scope).PreAuthenticateResult(wrong, null)).Error.Code);
            // While the lock lasts, even the right password is refused.
            Assert.Equal("Authentication.AccountLocked", (await Users(scope).PreAuthenticateResult(Login(user), null)).Error.Code);
        }
        var attempt = Attempt(user.Id);
        // The first lock ends within one minute, checked from 30 seconds on to allow for elapsed
        // time. The next lock is already set to two minutes.
        Assert.InRange(attempt.LockedUntil.Value, DateTime.UtcNow.AddSeconds(30), DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(2, attempt.NextLockoutDurationMinutes);

        // Once the first lock has run out, five more wrong passwords lock for two minutes.
        using (var scope = factory.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
            // Moves the lock into the past instead of waiting out the minute.
            db.AuthLoginAttempts.Single(a => a.UserId == user.Id).LockedUntil = DateTime.UtcNow.AddSeconds(-1);
            await db.SaveChangesAsync();
            for (int i = 1; i <= 5; i++)
                await Users(scope).PreAuthenticateResult(Login(user, "Wrong#Pass1"), null);
        }
        // The doubled lock ends between 90 seconds and 2 minutes from now.
        Assert.InRange(Attempt(user.Id).LockedUntil.Value, DateTime.UtcNow.AddSeconds(90), DateTime.UtcNow.AddMinutes(2));
    }

    [Fact]
    public async Task A_wrong_or_empty_2FA_code_a_bad_key_and_a_re_enrolment_of_an_active_user_are_refused()
    {
        using var scope = factory.Services.CreateScope();
        // A saved secret means 2FA is active, so pre-authentication returns no QR image.
        var user = await TestData.SeedUserAsync(scope.ServiceProvider, u => u.SecretKey2Fa = "active-secret-" + Guid.NewGuid());
        var users = Users(scope);
        var pre = (await users.PreAuthenticateResult(Login(user), null)).Value;
        Assert.Null(pre.QrImage);

        string good = new Totp(Encoding.UTF8.GetBytes(user.SecretKey2Fa)).ComputeTotp();
        // Adding 500000 modulo one million always yields a different six-digit code; for example,
        // 123456 becomes 623456 and 734512 becomes 234512.
        string wrong = ((int.Parse(good) + 500000) % 1000000).ToString("D6");
        Assert.Equal("Authentication.TwoFactorNotOk", (await users.AuthenticateResult(new AuthenticateRequest { K = pre.ApiKey, _2FACode = wrong })).Error.Code);
        Assert.Equal("Authentication.TwoFactorNotOk", (await users.AuthenticateResult(new AuthenticateRequest { K = pre.ApiKey, _2FACode = "" })).Error.Code);
        // The wrong code and the empty code each count as a failed attempt.
        Assert.Equal(2, Attempt(user.Id).Attempts);
        // An empty key is refused as InvalidKey even with a good code.
        Assert.Equal("Authentication.InvalidKey", (await users.AuthenticateResult(new AuthenticateRequest { K = "", _2FACode = good })).Error.Code);

        // The sign-in key (password only) cannot make a new 2FA secret for a user whose 2FA is active.
        var qr = await users.Get2faQR(new K_DTO { K = Base64UrlEncoder.Decode(pre.ApiKey) }, null);
        Assert.Null(qr.content);
        Assert.Equal(user.SecretKey2Fa, Stored(user.Id).SecretKey2Fa);
        // No JWT was issued at any step of this test.
        Assert.Empty(Jwts(user.Id));
    }

    [Fact]
    public async Task A_user_exempt_from_2FA_signs_in_without_a_code_and_the_refresh_token_rotates()
    {
        AuthenticateResponse first;
        string installId = "tablet-" + Guid.NewGuid();
        using (var scope = factory.Services.CreateScope())
        {
            var user = await TestData.SeedUserAsync(scope.ServiceProvider, u => u.NotRequiredtoUse2Fa = true);
            var pre = (await Users(scope).PreAuthenticateResult(Login(user), null)).Value;
            // No 2FA code is sent; the exempt user signs in with the key alone.
            first = (await Users(scope).AuthenticateResult(new AuthenticateRequest { K = pre.ApiKey, InstallId = installId })).Value;
        }
        Assert.NotNull(first.JwtToken);

        using (var scope = factory.Services.CreateScope())
        {
            // A refresh with the same install id rotates the token. The old token is revoked and
            // names its replacement, and a new JWT is stored.
            var second = await Users(scope).RefreshToken(first.RefreshToken, "10.0.0.9", installId, 60);
            Assert.True(second.IsSuccess);
            var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
            var old = db.AuthRefreshTokens.AsNoTracking().Single(t => t.Token == first.RefreshToken);
            Assert.NotNull(old.Revoked);
            Assert.Equal(second.Value.RefreshToken, old.ReplacedByToken);
            Assert.True(db.AuthStoredJwts.Any(j => j.Token == second.Value.JwtToken));
        }
        using (var scope = factory.Services.CreateScope())
        {
            // Using the rotated-out refresh token again is refused.
            var again = await Users(scope).RefreshToken(first.RefreshToken, "10.0.0.9", installId, 60);
            Assert.Equal("Authentication.InactiveRefreshToken", again.Error.Code);
        }
    }

    [Fact]
    public async Task JwtService_issues_checks_logs_out_and_purges_tokens()
    {
        using var scope = factory.Services.CreateScope();
        var user = await TestData.SeedUserAsync(scope.ServiceProvider);
        var jwt = scope.ServiceProvider.GetRequiredService<IJwtService>();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();

        string token = await jwt.GenerateJwtToken(user, "10.0.0.1", 30);
        Assert.True(await jwt.IsJwtValidAsync(token));
        Assert.Equal(token, (await jwt.GetJwtFromUserIdAsync(user.Id)).Token);
        // After logout the same token no longer counts as valid.
        await jwt.LogoutUserAsync(token);
        Assert.False(await jwt.IsJwtValidAsync(token));

        // This row expired an hour ago. After the purge the user has no stored tokens at all, so
        // the logged-out token is gone too.
        db.AuthStoredJwts.Add(new AuthStoredJwt { UserId = user.Id, Token = "expired-" + Guid.NewGuid(), CreationDate = DateTime.UtcNow.AddHours(-2), ExpireDate = DateTime.UtcNow.AddHours(-1) });
        await db.SaveChangesAsync();
        await jwt.RemoveAllExpiredTokensAsync();
        Assert.Empty(Jwts(user.Id));
    }

    [Fact]
    public async Task Middleware_lets_a_super_admin_switch_unit_and_attaches_no_user_for_a_forged_token()
    {
        using var scope = factory.Services.CreateScope();
        var user = await TestData.SeedUserAsync(scope.ServiceProvider, u => u.IsSuperAdmin = true);
        string token = await scope.ServiceProvider.GetRequiredService<IJwtService>().GenerateJwtToken(user, "", 30);

        // For a super admin, the unitId header replaces the UnitId on the attached user.
        var switched = await ThroughMiddleware(scope.ServiceProvider, token, unitHeader: "987654");
        Assert.Equal(987654, ((UserDTO)switched.Items["User"]).UnitId);

        // Swaps one character ten places from the end of the token, inside the signature segment,
        // between 'A' and another letter. The signature then no longer matches; the last character
        // is avoided because base64url may ignore its low bits.
        string forged = token[..^10] + (token[^10] == 'A' ? 'B' : 'A') + token[^9..];
        var refused = await ThroughMiddleware(scope.ServiceProvider, forged);
        // The middleware still passes the request on, but with no user attached.
        Assert.Null(refused.Items["User"]);
    }

    [Fact]
    public async Task Authorization_server_reference_tokens_pass_the_middleware_only_while_valid()
    {
        string valid = "ref-" + Guid.NewGuid().ToString("N"), revoked = "ref-" + Guid.NewGuid().ToString("N");
        string refresh = "ref-" + Guid.NewGuid().ToString("N"), expired = "ref-" + Guid.NewGuid().ToString("N");
        using var scope = factory.Services.CreateScope();
        var user = await TestData.SeedUserAsync(scope.ServiceProvider);
        var tokens = scope.ServiceProvider.GetRequiredService<IOpenIddictTokenManager>();
        // Four reference tokens for the seeded user: a valid access token, a revoked one, a valid
        // refresh token, and an access token that expired five minutes ago.
        foreach (var (id, status, type, minutes) in new[]
                 {
                     (valid, OpenIddictConstants.Statuses.Valid, OpenIddictConstants.TokenTypeHints.AccessToken, 5),
                     (revoked, OpenIddictConstants.Statuses.Revoked, OpenIddictConstants.TokenTypeHints.AccessToken, 5),
                     (refresh, OpenIddictConstants.Statuses.Valid, OpenIddictConstants.TokenTypeIdentifiers.RefreshToken, 5),
                     (expired, OpenIddictConstants.Statuses.Valid, OpenIddictConstants.TokenTypeHints.AccessToken, -5)
                 })
            await tokens.CreateAsync(new OpenIddictTokenDescriptor
            {
                ReferenceId = id, Subject = user.Id.ToString(), Status = status, Type = type, ExpirationDate = DateTimeOffset.UtcNow.AddMinutes(minutes)
            });

        // The program's order (authentication middleware, then this one) on contexts of our own, with a last step that does
        // nothing where the program, which has no routes, would answer 404.
        var pipeline = new ApplicationBuilder(scope.ServiceProvider).UseAuthentication()
            .UseMiddleware<global::MelviLin.Configurations.Middleware.MelviLin>().Use(_ => _ => Task.CompletedTask).Build();
        // The reference id is sent as the bearer token.
        var passed = Request(scope.ServiceProvider, valid);
        await pipeline(passed);
        Assert.Equal(200, passed.Response.StatusCode);
        Assert.Equal(user.Id, ((UserDTO)passed.Items["User"]).Id);
        // A refresh token is no access token.
        foreach (var token in new[] { revoked, "ref-unknown", refresh, expired })
        {
            var refused = Request(scope.ServiceProvider, token);
            await pipeline(refused);
            // The revoked token, the unknown id, the refresh token and the expired token are each
            // answered 401, with no user attached.
            Assert.Equal(401, refused.Response.StatusCode);
            Assert.Null(refused.Items["User"]);
        }

        // An endpoint that allows anonymous access, such as sign-in, still answers a client holding an expired token.
        var signIn = Request(scope.ServiceProvider, expired);
        // Gives the request an endpoint whose metadata carries AllowAnonymous.
        signIn.SetEndpoint(new Endpoint(null, new EndpointMetadataCollection(new AllowAnonymousAttribute()), "sign-in"));
        await pipeline(signIn);
        Assert.Equal(200, signIn.Response.StatusCode);
        Assert.Null(signIn.Items["User"]);
    }

    [Fact]
    public async Task Attributes_refuse_no_user_an_expired_stored_token_and_an_unknown_unit_key()
    {
        using var scope = factory.Services.CreateScope();
        var user = await TestData.SeedUserAsync(scope.ServiceProvider);
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        string expired = "expired-" + Guid.NewGuid();
        db.AuthStoredJwts.Add(new AuthStoredJwt { UserId = user.Id, Token = expired, CreationDate = DateTime.UtcNow.AddHours(-2), ExpireDate = DateTime.UtcNow.AddMinutes(-1) });
        await db.SaveChangesAsync();

        // With no Items["User"] set, the attribute answers 401.
        var noUser = FilterContext(Request(scope.ServiceProvider, expired));
        await new AuthorizePELVAVIOAttribute().OnAuthorizationAsync(noUser);
        Assert.Equal(401, ((JsonResult)noUser.Result).StatusCode);

        var http = Request(scope.ServiceProvider, expired);
        // A user is attached, but the bearer token is a stored JWT that has already expired. The
        // attribute refuses it and the stored row is removed.
        http.Items["User"] = new UserDTO { Id = user.Id, UnitId = user.UnitId };
        var stale = FilterContext(http);
        await new AuthorizePELVAVIOAttribute().OnAuthorizationAsync(stale);
        Assert.Equal(401, ((JsonResult)stale.Result).StatusCode);
        Assert.Empty(Jwts(user.Id));

        // The key attribute takes the unit's Uniqueidentifier from the key query parameter.
        var known = FilterContext(Request(scope.ServiceProvider, null, "?key=" + user.Unit.Uniqueidentifier));
        await new AuthorizePELVAVIOKeyAttribute().OnAuthorizationAsync(known);
        Assert.Null(known.Result);
        var unknown = FilterContext(Request(scope.ServiceProvider, null, "?key=" + Guid.NewGuid()));
        await new AuthorizePELVAVIOKeyAttribute().OnAuthorizationAsync(unknown);
        Assert.Equal(401, ((JsonResult)unknown.Result).StatusCode);
    }

    [Fact]
    public async Task Mailed_PIN_signs_in_and_a_wrong_PIN_is_refused()
    {
        using var scope = factory.Services.CreateScope();
        var user = await TestData.SeedUserAsync(scope.ServiceProvider);
        var users = Users(scope);
        // A PIN is requested and checked for an e-mail address together with the company CIF.
        string cif = user.Unit.Company.Cif;

        Assert.True((await users.StartPinLoginAsyncResult(user.EmailAddress, cif)).IsSuccess);
        var mail = await MailTo(user.EmailAddress);
        Assert.Equal("Sign-in code", mail.Subject);
        // The PIN is the six digits that stand alone between > and < in the HTML body.
        string pin = Regex.Match(mail.Body, @">(\d{6})<").Groups[1].Value;

        // Any six digits other than the PIN: 000000, or 111111 when the PIN happens to be 000000.
        string wrong = pin == "000000" ? "111111" : "000000";
        Assert.Equal("Authentication.WrongPin", (await users.LoginPinAsyncResult(user.EmailAddress, cif, wrong)).Error.Code);
        var ok = await users.LoginPinAsyncResult(user.EmailAddress, cif, pin);
        Assert.True(ok.IsSuccess);
        Assert.Contains(ok.Value.JwtToken, Jwts(user.Id));
    }

    [Fact]
    public void A_wrong_PIN_does_not_keep_the_PIN_alive_past_its_20_minutes()
    {
        // The cache's clock is driven by hand, so expiry can be tested without waiting.
        var clock = new TestClock();
        var pins = new PinService(new MemoryCache(new MemoryCacheOptions { Clock = clock }));
        string pin = pins.GeneratePin("someone@company.test", "RO1");
        // The wrong guess comes first and must not extend the PIN's lifetime.
        Assert.False(pins.IsPinValid("someone@company.test", "RO1", pin == "000000" ? "111111" : "000000"));
        // Twenty-one minutes later the right PIN no longer passes.
        clock.UtcNow = clock.UtcNow.AddMinutes(21);
        Assert.False(pins.IsPinValid("someone@company.test", "RO1", pin));
    }

    [Fact]
    public async Task Unit_key_PIN_check_mails_a_PIN_and_verifies_it()
    {
        using var scope = factory.Services.CreateScope();
        var user = await TestData.SeedUserAsync(scope.ServiceProvider);
        var auth = scope.ServiceProvider.GetRequiredService<IAuthenticationService>();

        Assert.True((await auth.StartPinVerificationAsync(user.EmailAddress, user.Unit.Uniqueidentifier)).IsSuccess);
        string pin = Regex.Match((await MailTo(user.EmailAddress)).Body, @">(\d{6})<").Groups[1].Value;
        // Per unit key, a wrong PIN is refused and the mailed PIN verifies as true.
        Assert.Equal("Authentication.WrongPin", (await auth.VerifyPinAsync(user.EmailAddress, user.Unit.Uniqueidentifier, pin == "000000" ? "111111" : "000000")).Error.Code);
        Assert.True((await auth.VerifyPinAsync(user.EmailAddress, user.Unit.Uniqueidentifier, pin)).Value);
    }

    [Fact]
    public async Task Reset_password_by_mailed_link_sets_the_new_password()
    {
        using var scope = factory.Services.CreateScope();
        var user = await TestData.SeedUserAsync(scope.ServiceProvider);
        var users = Users(scope);

        // The link leads to the configured web application, whatever page the request names.
        Assert.True(await users.SendEmailForResetPassword(new ResetPasswordRequestDTO { Id = user.Id, Email = user.EmailAddress, CurrentUrl = "https://app.test" }, null));
        // HtmlDecode undoes entities such as &amp; inside the href.
        string link = WebUtility.HtmlDecode(Regex.Match((await MailTo(user.EmailAddress)).Body, "href=\"([^\"]+)\"").Groups[1].Value);
        Assert.StartsWith(WebApp(scope) + "/#/new-password?k=", link);
        // Everything after ?k= is the key that ResetPassword takes back.
        var k = new K_DTO { K = link.Split("?k=")[1] };

        // Data holds the two password fields as an anonymous object; mismatching ones are refused
        // first.
        k.Data = new { newPassword = "Reset#Pass22", confirmPassword = "Other#Pass22" };
        Assert.Equal("PasswordNotMatch", (await users.ResetPassword(k, null)).Message);
        k.Data = new { newPassword = "Reset#Pass22", confirmPassword = "Reset#Pass22" };
        Assert.Equal("OK", (await users.ResetPassword(k, null)).Message);
        Assert.True(VerifiesPassword(user.Id, "Reset#Pass22"));
    }

    [Fact]
    public async Task Reset_password_by_mailed_code_validates_the_code_and_updates_the_password()
    {
        using var scope = factory.Services.CreateScope();
        var user = await TestData.SeedUserAsync(scope.ServiceProvider);
        var users = Users(scope);

        // The returned key pairs with the code sent by mail; both are needed to validate.
        string key = await users.GenerateChangePasswordCode(user.EmailAddress);
        string code = Regex.Match((await MailTo(user.EmailAddress)).Body, @">(\d{6})<").Groups[1].Value;
        // Another six-digit value that differs from the mailed code.
        string wrong = code == "100000" ? "100001" : "100000";
        Assert.Equal("Invalid code", await users.ValidateChangePasswordCode(new ChangePasswordCode { Key = key, Code = wrong }));
        // A right code returns a JWT, which is stored for the user.
        string token = await users.ValidateChangePasswordCode(new ChangePasswordCode { Key = key, Code = code });
        Assert.Contains(token, Jwts(user.Id));

        Assert.True(await users.UpdateUserPassword(user.Id, "Code#Pass33"));
        Assert.True(VerifiesPassword(user.Id, "Code#Pass33"));
    }

    [Fact]
    public async Task Reset_2FA_by_mail_clears_the_secret_and_the_next_sign_in_enrols_again()
    {
        using var scope = factory.Services.CreateScope();
        var user = await TestData.SeedUserAsync(scope.ServiceProvider, u => u.SecretKey2Fa = "old-secret");
        var users = Users(scope);

        // The mail links to the login form, and the secret is cleared as soon as the reset mail is
        // sent.
        Assert.True(await users.SendEmailForReset2FAAsync(new ResetPasswordRequestDTO { Id = user.Id, CurrentUrl = "https://app.test" }, null));
        Assert.Contains(WebApp(scope) + "/#/login-form", (await MailTo(user.EmailAddress)).Body);
        Assert.Null(Stored(user.Id).SecretKey2Fa);

        // The next pre-authentication enrols again: a QR image, a new secret and status
        // Pending2FA.
        var pre = (await users.PreAuthenticateResult(Login(user), null)).Value;
        Assert.StartsWith("data:image/png;base64,", pre.QrImage);
        Assert.NotEmpty(Stored(user.Id).SecretKey2Fa);
        Assert.Equal("Pending2FA", Stored(user.Id).Status);
    }

    [Fact]
    public async Task Changing_the_own_password_ends_the_other_sessions()
    {
        using var scope = factory.Services.CreateScope();
        var user = await TestData.SeedUserAsync(scope.ServiceProvider);
        var jwt = scope.ServiceProvider.GetRequiredService<IJwtService>();
        // Two JWTs and a refresh token stand for the current session and the other sessions.
        string current = await jwt.GenerateJwtToken(user, "", 60);
        await jwt.GenerateJwtToken(user, "", 61);
        string refresh = await jwt.GenerateRefreshToken(user, "phone", 30);

        var wrong = await Users(scope).ChangeOwnPasswordAsync(user.Id, new ChangeOwnPasswordRequest { CurrentPassword = "Wrong#Pass1", NewPassword = "Own#Pass44", ConfirmPassword = "Own#Pass44" }, current);
        Assert.Equal("Authentication.WrongPassword", wrong.Error.Code);
        var ok = await Users(scope).ChangeOwnPasswordAsync(user.Id, new ChangeOwnPasswordRequest { CurrentPassword = TestData.Password, NewPassword = "Own#Pass44", ConfirmPassword = "Own#Pass44" }, current);

        Assert.True(ok.IsSuccess);
        // Only the token passed as current survives, and the refresh token is revoked.
        Assert.Equal(new[] { current }, Jwts(user.Id));
        Assert.NotNull(Stored(user.Id).AuthRefreshTokens.Single(t => t.Token == refresh).Revoked);
        Assert.True(VerifiesPassword(user.Id, "Own#Pass44"));
    }

    [Fact]
    public async Task Sign_up_by_CIF_saves_the_user_and_issues_its_token_and_a_weak_password_is_refused()
    {
        using var scope = factory.Services.CreateScope();
        var existing = await TestData.SeedUserAsync(scope.ServiceProvider);
        string name = "signup" + Guid.NewGuid().ToString("N")[..10];
        var request = new SignUpRequest { Username = name, Password = "weak", CIF = existing.Unit.Company.Cif, FirstName = "Ana", LastName = "Pop", Email = name + "@company.test", IpAddress = "10.0.0.7" };

        // The detail carries the refusal message; a weak password is refused before anything is
        // saved.
        Assert.Equal("PasswordPolicyNotMet", (await Users(scope).SignUp(request)).Item2.Message);
        request.Password = "Sign#Up123";
        var (content, detail) = await Users(scope).SignUp(request);

        Assert.Equal("userAddedSignUp", detail.Message);
        var saved = Stored(content.Id);
        Assert.Equal(name, saved.UserName);
        // The new user lands in the unit of the company whose CIF was given.
        Assert.Equal(existing.UnitId, saved.UnitId);
        Assert.Equal("Ana", saved.Person.FirstName);
        Assert.Equal(content.JwtToken, Jwts(content.Id).Single());
        Assert.True(VerifiesPassword(content.Id, "Sign#Up123"));
    }

    private static IUserService Users(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<IUserService>();

    /// <summary>
    /// Trims a trailing slash from WebAppBaseUrl, so appending "/#/..." yields a single slash.
    /// </summary>
    private static string WebApp(IServiceScope scope) =>
        scope.ServiceProvider.GetRequiredService<IOptions<AppSettings>>().Value.Provisioning.WebAppBaseUrl.TrimEnd('/');

    /// <summary>
    /// Signs in with the e-mail address as the user name, the seeded password by default, and the
    /// company's CIF.
    /// </summary>
    private static PreAuthenticateRequest Login(AuthUser user, string password = TestData.Password) =>
        new() { Username = user.EmailAddress, Password = password, CIF = user.Unit.Company.Cif };

    /// <summary>
    /// Untracked read in a new scope, including Person and the refresh tokens, so it reflects what
    /// other scopes saved.
    /// </summary>
    private AuthUser Stored(int userId)
    {
        using var scope = factory.Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>().AuthUsers.AsNoTracking()
            .Include(u => u.Person).Include(u => u.AuthRefreshTokens).Single(u => u.Id == userId);
    }

    /// <summary>
    /// Lists the stored JWT strings of the user, read in a new scope.
    /// </summary>
    private List<string> Jwts(int userId)
    {
        using var scope = factory.Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>().AuthStoredJwts.Where(j => j.UserId == userId).Select(j => j.Token).ToList();
    }

    /// <summary>
    /// Reads the user's single login-attempt row, without tracking.
    /// </summary>
    private AuthLoginAttempt Attempt(int userId)
    {
        using var scope = factory.Services.CreateScope();
        return scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>().AuthLoginAttempts.AsNoTracking().Single(a => a.UserId == userId);
    }

    /// <summary>
    /// Checks a password against the user's stored hash with the program's own hasher.
    /// </summary>
    private bool VerifiesPassword(int userId, string password)
    {
        using var scope = factory.Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<IAuthApplicationDbContext>();
        return scope.ServiceProvider.GetRequiredService<IHashingPassword>().VerifyPassword(db.AuthUsers.Single(u => u.Id == userId), password);
    }

    /// <summary>
    /// Builds a context that uses the given services. A null token leaves no Authorization header,
    /// and a null query leaves the query string empty.
    /// </summary>
    private static DefaultHttpContext Request(IServiceProvider services, string token, string query = null)
    {
        var context = new DefaultHttpContext { RequestServices = services };
        if (token != null)
            context.Request.Headers.Authorization = "Bearer " + token;
        if (query != null)
            context.Request.QueryString = new QueryString(query);
        return context;
    }

    /// <summary>
    /// Runs the middleware with a next delegate that records the context it was handed. If next
    /// never runs, the original context is returned instead, so Items can be checked either way.
    /// </summary>
    private static async Task<HttpContext> ThroughMiddleware(IServiceProvider services, string token, string unitHeader = null)
    {
        var context = Request(services, token);
        if (unitHeader != null)
            context.Request.Headers["unitId"] = unitHeader;
        HttpContext passed = null;
        var middleware = new global::MelviLin.Configurations.Middleware.MelviLin(c => { passed = c; return Task.CompletedTask; },
            services.GetRequiredService<IOptions<AppSettings>>());
        await middleware.Invoke(context, services.GetRequiredService<IUserService>(),
            services.GetRequiredService<IOpenIddictTokenManager>(), services.GetRequiredService<IOpenIddictAuthorizationManager>());
        return passed ?? context;
    }

    /// <summary>
    /// Empty route data and empty endpoint metadata, so the attributes find no AllowAnonymous
    /// marker.
    /// </summary>
    private static AuthorizationFilterContext FilterContext(HttpContext context) =>
        new(new ActionContext(context, new RouteData(), new ActionDescriptor { EndpointMetadata = new List<object>() }), new List<IFilterMetadata>());

    /// <summary>
    /// A clock for the MemoryCache whose time tests can set; it starts at the current time.
    /// </summary>
    private sealed class TestClock : Microsoft.Extensions.Internal.ISystemClock
    {
        public DateTimeOffset UtcNow { get; set; } = DateTimeOffset.UtcNow;
    }
}

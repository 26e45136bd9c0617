/*
 * Maps extra account endpoints under /Account: logout, plus passkey registration, removal and
 * sign-in built on Fido2NetLib. Each passkey ceremony takes two calls. An options endpoint builds
 * WebAuthn options, keeps their JSON in WebAuthnChallengeStore and returns a token with the
 * options. The matching complete endpoint consumes that token, rebuilds the options, verifies the
 * browser's credential against them and then writes to UserCredentials. Registration and removal
 * require an authenticated user, while the sign-in pair is anonymous and uses the "auth"
 * rate-limiting policy. Every handler opens its own short-lived ApplicationDbContext from the
 * factory.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Fido2NetLib;
using Fido2NetLib.Objects;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Cyrerix.Components.Account;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Account;

internal static class IdentityComponentsEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Returns the /Account group builder, so conventions the caller adds to it apply to every
    /// endpoint mapped here.
    /// </summary>
    public static IEndpointConventionBuilder MapAdditionalIdentityEndpoints(this IEndpointRouteBuilder endpoints)
    {
        ArgumentNullException.ThrowIfNull(endpoints);

        var accountGroup = endpoints.MapGroup("/Account");

        accountGroup.MapPost("/Logout", async (
            [FromForm] string? returnUrl,
            SignInManager<ApplicationUser> signInManager) =>
        {
            await signInManager.SignOutAsync();
            // LocalRedirect only accepts app-local paths, so after sign-out the user always lands
            // on the login page.
            return TypedResults.LocalRedirect("~/Account/Login");
        });

        // --- Passkey endpoints ---
        accountGroup.MapPost("/Passkey/RegisterOptions", async (
            HttpContext ctx,
            Fido2 fido2,
            IDbContextFactory<ApplicationDbContext> dbFactory,
            UserManager<ApplicationUser> userManager,
            WebAuthnChallengeStore challengeStore) =>
        {
            var user = await userManager.GetUserAsync(ctx.User);
            if (user is null) return Results.Unauthorized();

            await using var db = await dbFactory.CreateDbContextAsync();
            // The user id's UTF-8 bytes become the WebAuthn user handle, and AssertComplete
            // decodes them back the same way; for example, id "abc" gives bytes 61 62 63, which
            // decode to "abc" again.
            var userIdBytes = Encoding.UTF8.GetBytes(user.Id);
            var existingCredentials = await db.UserCredentials
                .Where(c => c.UserId == user.Id)
                .Select(c => c.CredentialId)
                .ToListAsync();

            var fidoUser = new Fido2User
            {
                Id = userIdBytes,
                Name = user.Email!,
                DisplayName = user.Name ?? user.Email!
            };

            // Each credential already saved for this user goes into the exclude list, so an
            // authenticator that already holds one of them is asked not to create a second.
            var excludeCredentials = existingCredentials
                .Select(id => new PublicKeyCredentialDescriptor(id))
                .ToList();

            // Preferring a resident (discoverable) key matters because AssertOptions sends an
            // empty allow list and depends on the authenticator finding the credential itself.
            var authenticatorSelection = new AuthenticatorSelection
            {
                UserVerification = UserVerificationRequirement.Required,
                ResidentKey = ResidentKeyRequirement.Preferred,
            };

            var options = fido2.RequestNewCredential(new RequestNewCredentialParams
            {
                User = fidoUser,
                ExcludeCredentials = excludeCredentials,
                AuthenticatorSelection = authenticatorSelection,
                AttestationPreference = AttestationConveyancePreference.None,
            });

            // The full options JSON, challenge included, stays on the server; the client only
            // echoes the token back, so verification uses what the server issued.
            var token = challengeStore.Store(options.ToJson());

            return Results.Ok(new { token, options });
        }).RequireAuthorization();

        accountGroup.MapPost("/Passkey/RegisterComplete", async (
            HttpContext ctx,
            Fido2 fido2,
            IDbContextFactory<ApplicationDbContext> dbFactory,
            UserManager<ApplicationUser> userManager,
            WebAuthnChallengeStore challengeStore) =>
        {
            var user = await userManager.GetUserAsync(ctx.User);
            if (user is null) return Results.Unauthorized();

            JsonDocument doc;
            // The body is expected to be a JSON object with "token", "credential" and an optional
            // "friendlyName"; JSON that does not parse gives 400.
            try { doc = await JsonDocument.ParseAsync(ctx.Request.Body); }
            catch { return Results.BadRequest("Invalid JSON"); }

            if (!doc.RootElement.TryGetProperty("token", out var tokenProp) ||
                !doc.RootElement.TryGetProperty("credential", out var credProp))
                return Results.BadRequest("Missing token or credential");

            var tokenValue = tokenProp.GetString();
            // Passing user.Id ties the stored options to the signed-in user; a missing token
            // string and a null result from the store both end in 400.
            var storedJson = tokenValue is null ? null : challengeStore.Consume(tokenValue, user.Id);
            if (storedJson is null) return Results.BadRequest("Challenge expired or invalid");

            var options = CredentialCreateOptions.FromJson(storedJson);

            AuthenticatorAttestationRawResponse? attestation;
            try
            {
                attestation = JsonSerializer.Deserialize<AuthenticatorAttestationRawResponse>(
                    credProp.GetRawText(),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch { return Results.BadRequest("Invalid credential"); }

            if (attestation is null) return Results.BadRequest("Invalid credential");

            // The context is opened before verification because the uniqueness callback queries
            // it, and the same context then saves the new row.
            await using var db = await dbFactory.CreateDbContextAsync();
            RegisteredPublicKeyCredential result;
            result = await fido2.MakeNewCredentialAsync(new MakeNewCredentialParams
            {
                AttestationResponse = attestation,
                OriginalOptions = options,
                IsCredentialIdUniqueToUserCallback = async (p, ct) =>
                {
                    // True only when no row, for any user, already has this credential id; false
                    // makes the library reject the registration.
                    var taken = await db.UserCredentials
                        .AnyAsync(c => c.CredentialId == p.CredentialId, ct);
                    return !taken;
                }
            }, ctx.RequestAborted);

            string? friendlyName = doc.RootElement.TryGetProperty("friendlyName", out var nameProp)
                ? nameProp.GetString()
                : null;

            // Two reported transports are saved as a JSON array of their two enum names; a null or
            // empty list is saved as "[]".
            var transports = result.Transports?.Length > 0
                ? JsonSerializer.Serialize(result.Transports.Select(t => t.ToString()))
                : "[]";

            db.UserCredentials.Add(new UserCredential
            {
                UserId = user.Id,
                CredentialId = result.Id,
                PublicKey = result.PublicKey,
                SignCount = result.SignCount,
                AaGuid = Guid.Empty.ToString(),
                UserHandle = Encoding.UTF8.GetBytes(user.Id),
                Transports = transports,
                FriendlyName = string.IsNullOrWhiteSpace(friendlyName) ? null : friendlyName,
            });

            await db.SaveChangesAsync();
            return Results.Ok(new { success = true });
        }).RequireAuthorization();

        accountGroup.MapDelete("/Passkey/{id:int}", async (
            int id,
            HttpContext ctx,
            IDbContextFactory<ApplicationDbContext> dbFactory,
            UserManager<ApplicationUser> userManager) =>
        {
            var user = await userManager.GetUserAsync(ctx.User);
            if (user is null) return Results.Unauthorized();

            await using var db = await dbFactory.CreateDbContextAsync();
            var credential = await db.UserCredentials.FindAsync(id);

            // A credential owned by another user gets the same 404 as a missing id, so the
            // response doesn't show that the id exists.
            if (credential is null || credential.UserId != user.Id)
                return Results.NotFound();

            db.UserCredentials.Remove(credential);
            await db.SaveChangesAsync();
            return Results.NoContent();
        }).RequireAuthorization();
        // --- End passkey registration endpoints ---

        // --- Passkey sign-in endpoints ---
        accountGroup.MapPost("/Passkey/AssertOptions", async (
            Fido2 fido2,
            WebAuthnChallengeStore challengeStore) =>
        {
            // With an empty allow list the browser offers discoverable credentials, and the user
            // is only known later from the returned credential id.
            var options = fido2.GetAssertionOptions(new GetAssertionOptionsParams
            {
                AllowedCredentials = [],
                UserVerification = UserVerificationRequirement.Required,
            });

            var token = challengeStore.Store(options.ToJson());
            return Results.Ok(new { token, options });
        }).RequireRateLimiting("auth");

        accountGroup.MapPost("/Passkey/AssertComplete", async (
            HttpContext ctx,
            Fido2 fido2,
            IDbContextFactory<ApplicationDbContext> dbFactory,
            SignInManager<ApplicationUser> signInManager,
            SensorDataService sensorDataService,
            WebAuthnChallengeStore challengeStore,
            ILogger<WebAuthnChallengeStore> logger) =>
        {
            JsonDocument doc;
            try { doc = await JsonDocument.ParseAsync(ctx.Request.Body); }
            catch { return Results.BadRequest("Invalid JSON"); }

            if (!doc.RootElement.TryGetProperty("token", out var tokenProp) ||
                !doc.RootElement.TryGetProperty("credential", out var credProp))
                return Results.BadRequest("Missing token or credential");

            var tokenValue = tokenProp.GetString();
            // No user id is passed because nobody is signed in yet; the token alone selects the
            // stored options.
            var storedJson = tokenValue is null ? null : challengeStore.Consume(tokenValue);
            if (storedJson is null) return Results.BadRequest("Challenge expired or invalid");

            var assertOptions = AssertionOptions.FromJson(storedJson);

            AuthenticatorAssertionRawResponse? assertion;
            try
            {
                assertion = JsonSerializer.Deserialize<AuthenticatorAssertionRawResponse>(
                    credProp.GetRawText(),
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch { return Results.BadRequest("Invalid credential"); }

            if (assertion is null) return Results.BadRequest("Invalid credential");

            await using var db = await dbFactory.CreateDbContextAsync();
            // The credential's raw id identifies the owning user; an unknown id gives 401.
            var credRecord = await db.UserCredentials
                .FirstOrDefaultAsync(c => c.CredentialId == assertion.RawId);

            if (credRecord is null) return Results.Unauthorized();

            var user = await signInManager.UserManager.FindByIdAsync(credRecord.UserId);
            if (user is null) return Results.Unauthorized();

            // Lock-out and CanSignInAsync are checked before the signature is verified, so a
            // refused account gets 401 and a warning log.
            if (await signInManager.UserManager.IsLockedOutAsync(user)
                || !await signInManager.CanSignInAsync(user))
            {
                logger.LogWarning("Passkey sign-in refused for locked-out user {UserId}",
                    user.Id);
                return Results.Unauthorized();
            }

            VerifyAssertionResult result;
            result = await fido2.MakeAssertionAsync(new MakeAssertionParams
            {
                AssertionResponse = assertion,
                OriginalOptions = assertOptions,
                StoredPublicKey = credRecord.PublicKey,
                StoredSignatureCounter = credRecord.SignCount,
                IsUserHandleOwnerOfCredentialIdCallback = async (p, ct) =>
                {
                    // Confirms that the user handle returned by the authenticator decodes to the
                    // UserId of the row that holds this credential.
                    var cred = await db.UserCredentials
                        .FirstOrDefaultAsync(c => c.CredentialId == p.CredentialId, ct);
                    return cred?.UserId == Encoding.UTF8.GetString(p.UserHandle);
                }
            }, ctx.RequestAborted);

            // The counter from the verification result is saved, and the next sign-in passes it as
            // StoredSignatureCounter; LastUsed is stamped in UTC.
            credRecord.SignCount = result.SignCount;
            credRecord.LastUsed = DateTime.UtcNow;
            await db.SaveChangesAsync();

            // Issues a session-only cookie, which is not persistent.
            await signInManager.SignInAsync(user, isPersistent: false);

            // The sign-in is recorded only after the cookie is issued; a missing remote address is
            // stored as "unknown".
            var ipAddress = ctx.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            var userAgent = ctx.Request.Headers.UserAgent.ToString();
            await sensorDataService.RecordSignInAsync(user.Id, ipAddress, userAgent);

            // The client gets the redirect target as JSON instead of an HTTP redirect.
            return Results.Ok(new { redirect = "/" });
        }).RequireRateLimiting("auth");
        // --- End passkey sign-in endpoints ---

        return accountGroup;
    }
}

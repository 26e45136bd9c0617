/*
 * Authenticator setup page for the signed-in user, rendered statically over two requests.
 * OnInitializedAsync runs on both the GET and the POST. It makes sure the user has an
 * authenticator key, formats it for reading and builds an otpauth QR code as a PNG data URI, so
 * the same key is shown and checked each time. The posted form binds Input.Code, and OnVerify
 * checks it against the authenticator token provider. On success it enables 2FA, stores eight new
 * recovery codes under the user's id in RecoveryCodeTempStore and redirects to ShowRecoveryCodes;
 * a failed check sets errorMessage and the page renders again with the key and the message.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Text;
using System.Text.Encodings.Web;
using Cyrerix.Components.Layout;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using QRCoder;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Account.Pages;

/// <summary>
/// Sets up an authenticator app: shows the shared key and its QR code, checks a code from the app
/// and then switches two-factor on and hands the first recovery codes to ShowRecoveryCodes.
/// </summary>
[Authorize]
[Layout(typeof(AuthLayout))]
[Route("/Account/EnableAuthenticator")]
public class EnableAuthenticator : ComponentBase
{
    /// <summary>
    /// Placeholder 0 is the URL-encoded issuer, used both as the label prefix and as the issuer
    /// parameter; 1 is the URL-encoded email and 2 the raw key. An app therefore shows the account
    /// as issuer:email and generates six-digit codes.
    /// </summary>
    private const string AuthenticatorUriFormat = "otpauth://totp/{0}:{1}?secret={2}&issuer={0}&digits=6";

    /// <summary>
    /// Null hides the error box; only a failed verification in the same request sets it.
    /// </summary>
    private string? errorMessage;
    private string sharedKey = "";
    private string qrCodeDataUri = "";

    [CascadingParameter]
    private HttpContext HttpContext { get; set; } = default!;

    [Inject]
    private IdentityRedirectManager RedirectManager { get; set; } = default!;

    [Inject]
    private IdentityUserAccessor UserAccessor { get; set; } = default!;

    [Inject]
    private RecoveryCodeTempStore RecoveryCodeTempStore { get; set; } = default!;

    [Inject]
    private ILogger<EnableAuthenticator> Logger { get; set; } = default!;

    [Inject]
    private UserManager<ApplicationUser> UserManager { get; set; } = default!;

    /// <summary>
    /// Filled from the posted fields named after Input, so on a POST Input.Code holds what the user
    /// typed, and on a GET it stays empty.
    /// </summary>
    [SupplyParameterFromForm]
    private InputModel Input { get; set; } = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Enable Authenticator — Cyrerix")));
        builder.CloseComponent();

        builder.AddMarkupContent(3, "<h1 class=\"auth-heading\">Set up your authenticator app</h1>");
        builder.AddMarkupContent(4,
            "<p class=\"auth-lead\">Scan the QR code with your authenticator app (Google Authenticator, Authy, etc.), " +
            "or enter the key below by hand. Spaces and case do not matter.</p>");

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "style", "text-align:center; margin-bottom:1rem;");
        builder.OpenElement(7, "img");
        // A data URI, so the picture travels inside the page and needs no separate request.
        builder.AddAttribute(8, "src", qrCodeDataUri);
        builder.AddAttribute(9, "alt", "QR code of the authenticator key");
        builder.AddAttribute(10, "width", "200");
        builder.AddAttribute(11, "height", "200");
        builder.AddAttribute(12, "style", "background:#fff; padding:8px; border-radius:var(--radius);");
        builder.CloseElement();
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "aria-label", "Authenticator key");
        builder.AddAttribute(15, "style", "font-family:var(--font-mono); font-size:var(--fs-base); letter-spacing:0.08em; margin-top:0.75rem; color:var(--text-primary); word-break:break-all;");
        builder.AddContent(16, sharedKey);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<EditForm>(17);
        builder.AddAttribute(18, "Model", Input);
        builder.AddAttribute(19, "method", "post");
        builder.AddAttribute(20, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnVerify));
        builder.AddAttribute(21, "FormName", "enable-authenticator");
        builder.AddAttribute(22, "ChildContent", (RenderFragment<EditContext>)(context => form =>
        {
            form.OpenComponent<DataAnnotationsValidator>(23);
            form.CloseComponent();

            form.OpenElement(24, "div");
            form.AddAttribute(25, "class", "auth-field");
            form.AddMarkupContent(26, "<label class=\"field-label\" for=\"enable-2fa-code\">Verification code</label>");
            form.OpenComponent<InputText>(27);
            form.AddAttribute(28, "id", "enable-2fa-code");
            form.AddAttribute(29, "class", "field-input");
            form.AddAttribute(30, "autocomplete", "one-time-code");
            form.AddAttribute(31, "inputmode", "numeric");
            form.AddAttribute(32, "placeholder", "000000");
            // Seven characters leave room for a six-digit code with one space or dash, which
            // OnVerify strips.
            form.AddAttribute(33, "maxlength", "7");
            form.AddAttribute(34, "required", true);
            form.AddAttribute(35, "aria-required", "true");
            form.AddAttribute(36, "aria-describedby", "enable-2fa-code-error");
            form.AddAttribute(37, "Value", Input.Code);
            // ValueChanged and ValueExpression let InputText write back to Input.Code and let the
            // validator find the field's Required rule.
            form.AddAttribute(38, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Input.Code = value));
            form.AddAttribute(39, "ValueExpression", (Expression<Func<string>>)(() => Input.Code));
            form.CloseComponent();
            form.OpenComponent<ValidationMessage<string>>(40);
            form.AddAttribute(41, "For", (Expression<Func<string>>)(() => Input.Code));
            form.AddAttribute(42, "class", "field-error");
            form.AddAttribute(43, "id", "enable-2fa-code-error");
            form.AddAttribute(44, "role", "alert");
            form.CloseComponent();
            form.CloseElement();

            // errorMessage lives only for this request, so the box appears only on the response to
            // a failed post.
            if (errorMessage != null)
            {
                form.OpenElement(45, "div");
                form.AddAttribute(46, "class", "field-error auth-form-error");
                form.AddAttribute(47, "role", "alert");
                form.AddContent(48, errorMessage);
                form.CloseElement();
            }

            form.AddMarkupContent(49, "<button type=\"submit\" class=\"btn-accent auth-submit\"><i class=\"bi bi-shield-check\" aria-hidden=\"true\"></i> Verify and enable</button>");
        }));
        builder.CloseComponent();

        builder.AddMarkupContent(50, "<p class=\"auth-foot\"><a href=\"/account\" class=\"auth-link\">Cancel</a></p>");
    }

    protected override async Task OnInitializedAsync()
    {
        var user = await UserAccessor.GetRequiredUserAsync(HttpContext);

        // The key stays the same until the authenticator is reset, so the QR code shown on the GET
        // still matches when the form is posted.
        var unformattedKey = await UserManager.GetAuthenticatorKeyAsync(user);
        // A user who has never set up an app has no key yet; one is created and read back, so the
        // value shown is the stored one.
        if (string.IsNullOrEmpty(unformattedKey))
        {
            await UserManager.ResetAuthenticatorKeyAsync(user);
            unformattedKey = await UserManager.GetAuthenticatorKeyAsync(user);
        }

        // The spaced, lower-case form is only for reading; the QR code below carries the
        // unformatted key.
        sharedKey = FormatKey(unformattedKey!);

        // The email becomes the account label in the app; it is URL-encoded like the issuer, so
        // reserved characters cannot break the URI.
        var email = await UserManager.GetEmailAsync(user);
        var authenticatorUri = string.Format(
            AuthenticatorUriFormat,
            UrlEncoder.Default.Encode("Cyrerix"),
            UrlEncoder.Default.Encode(email!),
            unformattedKey);

        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(authenticatorUri, QRCodeGenerator.ECCLevel.Q);
        // ECC level Q can recover about a quarter of damaged modules. GetGraphic(5) draws each
        // module as five pixels, and the PNG bytes are base64-encoded into the data URI.
        qrCodeDataUri = "data:image/png;base64," + Convert.ToBase64String(new PngByteQRCode(data).GetGraphic(5));
    }

    public async Task OnVerify()
    {
        // Loaded again because each request builds a new page instance; a user who cannot be
        // loaded is redirected to InvalidUser.
        var user = await UserAccessor.GetRequiredUserAsync(HttpContext);

        // Strip whitespace/dashes the user might have typed for readability.
        var code = Input.Code.Replace(" ", "").Replace("-", "");

        // Checked with the authenticator token provider named in the Identity options, against the
        // key stored for this user.
        var valid = await UserManager.VerifyTwoFactorTokenAsync(
            user, UserManager.Options.Tokens.AuthenticatorTokenProvider, code);
        if (!valid)
        {
            errorMessage = "Invalid verification code. Please try again.";
            // Returning without a redirect re-renders this request's page; OnInitializedAsync has
            // already run, so the same key and QR code appear with the error.
            return;
        }

        // 2FA is switched on only after a valid code, which proves the app holds the key that will
        // be asked for.
        await UserManager.SetTwoFactorEnabledAsync(user, true);
        Logger.LogInformation("User {UserId} enabled 2FA with an authenticator app.", user.Id);

        // A new set replaces any earlier codes; ShowRecoveryCodes shows it once.
        var recoveryCodes = await UserManager.GenerateNewTwoFactorRecoveryCodesAsync(user, 8);
        // A null result becomes an empty list, so the store always receives a collection; the
        // codes pass through the store because the redirect carries none.
        RecoveryCodeTempStore.Store(user.Id, recoveryCodes ?? []);
        RedirectManager.RedirectTo("Account/ShowRecoveryCodes");
    }

    /// <summary>The key in groups of four lower-case characters, as authenticator apps show it.</summary>
    private static string FormatKey(string unformattedKey)
    {
        var result = new StringBuilder();
        var currentPosition = 0;
        // Groups are cut only while more than four characters remain, so no trailing space
        // appears. A ten-character key ABCDEFGHIJ leaves the loop at position 8 as "ABCD EFGH ",
        // then "IJ" is appended, giving "abcd efgh ij". An eight-character key stops the loop at 4
        // and ends as "abcd efgh".
        while (currentPosition + 4 < unformattedKey.Length)
        {
            result.Append(unformattedKey.AsSpan(currentPosition, 4)).Append(' ');
            currentPosition += 4;
        }
        if (currentPosition < unformattedKey.Length)
        {
            result.Append(unformattedKey.AsSpan(currentPosition));
        }

        return result.ToString().ToLowerInvariant();
    }

    /// <summary>
    /// Model of the posted form; Required makes an empty submission fail validation, so OnVerify
    /// never runs for it.
    /// </summary>
    private sealed class InputModel
    {
        [Required]
        public string Code { get; set; } = "";
    }
}

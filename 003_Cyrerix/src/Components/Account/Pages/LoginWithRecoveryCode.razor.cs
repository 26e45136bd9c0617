/*
 * Lets a user in the middle of a two-factor sign-in finish it with a saved recovery code instead
 * of an authenticator code. A GET without a pending two-factor user is redirected to the login
 * page. A posted form passes DataAnnotations validation before OnVerify runs. OnVerify re-reads
 * the pending user, removes spaces from the code, redeems it through SignInManager, logs and
 * records the sign-in, and redirects to ReturnUrl. On failure it sets errorMessage, which
 * BuildRenderTree shows under the field. The footer link leads back to the authenticator page and
 * keeps the same ReturnUrl.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Cyrerix.Components.Layout;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Account.Pages;

[Layout(typeof(AuthLayout))]
[Route("/Account/LoginWithRecoveryCode")]
public class LoginWithRecoveryCode : ComponentBase
{
    /// <summary>
    /// Stays null until OnVerify fails; a non-null value adds the alert block to the form.
    /// </summary>
    private string? errorMessage;

    [CascadingParameter]
    private HttpContext HttpContext { get; set; } = default!;

    /// <summary>
    /// Bound only from posts with form name "login-recovery", which is distinct from the
    /// authenticator page's "login-2fa".
    /// </summary>
    [SupplyParameterFromForm]
    private InputModel Input { get; set; } = new();

    /// <summary>
    /// Passed unchanged to RedirectTo after success and escaped into the footer link, where null
    /// becomes an empty value.
    /// </summary>
    [SupplyParameterFromQuery]
    private string? ReturnUrl { get; set; }

    [Inject]
    private SensorDataService SensorDataService { get; set; } = default!;

    [Inject]
    private IdentityRedirectManager RedirectManager { get; set; } = default!;

    [Inject]
    private ILogger<LoginWithRecoveryCode> Logger { get; set; } = default!;

    [Inject]
    private SignInManager<ApplicationUser> SignInManager { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are literals so renders can be diffed. The optional alert uses 35 to 38, so
    /// its presence does not renumber the submit markup at 39.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Recovery Code — Cyrerix");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<h1 class=\"auth-heading\">Use a recovery code</h1>\r\n\r\n");

        builder.OpenComponent<EditForm>(5);
        builder.AddComponentParameter(6, "Model", Input);
        builder.AddComponentParameter(7, "method", "post");
        // OnValidSubmit fires only once [Required] on RecoveryCode is satisfied, so a blank field
        // never reaches SignInManager.
        builder.AddComponentParameter(8, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnVerify));
        builder.AddComponentParameter(9, "FormName", "login-recovery");
        builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => form =>
        {
            form.OpenComponent<DataAnnotationsValidator>(11);
            form.CloseComponent();
            form.AddMarkupContent(12, "\r\n    ");
            form.AddMarkupContent(13, "<p id=\"recovery-code-help\" class=\"auth-lead\">\r\n        Enter one of your saved recovery codes. Each code can only be used once.\r\n    </p>\r\n    ");

            form.OpenElement(14, "div");
            form.AddAttribute(15, "class", "auth-field");
            form.AddMarkupContent(16, "<label class=\"field-label\" for=\"recovery-code\">Recovery code</label>\r\n        ");

            form.OpenComponent<InputText>(17);
            form.AddComponentParameter(18, "id", "recovery-code");
            form.AddComponentParameter(19, "class", "field-input");
            // There is no maxlength here, unlike the authenticator page, so codes of any length
            // reach OnVerify; autocomplete is off so browsers do not offer saved values.
            form.AddComponentParameter(20, "autocomplete", "off");
            form.AddComponentParameter(21, "placeholder", "abcde-fghij");
            form.AddComponentParameter(22, "required", true);
            form.AddComponentParameter(23, "aria-required", "true");
            form.AddComponentParameter(24, "aria-describedby", "recovery-code-help recovery-code-error");
            form.AddComponentParameter(25, "style", "font-family:var(--font-mono); letter-spacing:0.05em;");
            form.AddComponentParameter(26, "Value", Input.RecoveryCode);
            form.AddComponentParameter(27, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Input.RecoveryCode = value));
            form.AddComponentParameter(28, "ValueExpression", (Expression<Func<string>>)(() => Input.RecoveryCode));
            form.CloseComponent();
            form.AddMarkupContent(29, "\r\n        ");

            form.OpenComponent<ValidationMessage<string>>(30);
            form.AddComponentParameter(31, "For", (Expression<Func<string>>)(() => Input.RecoveryCode));
            form.AddComponentParameter(32, "class", "field-error");
            form.AddComponentParameter(33, "id", "recovery-code-error");
            form.AddComponentParameter(34, "role", "alert");
            form.CloseComponent();
            form.CloseElement();

            if (errorMessage != null)
            {
                form.OpenElement(35, "div");
                form.AddAttribute(36, "class", "field-error auth-form-error");
                form.AddAttribute(37, "role", "alert");
                form.AddContent(38, errorMessage);
                form.CloseElement();
            }

            form.AddMarkupContent(39, "<button type=\"submit\" class=\"btn-accent auth-submit\"><i class=\"bi bi-key\" aria-hidden=\"true\"></i> Sign in\r\n    </button>");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(40, "\r\n");

        builder.OpenElement(41, "p");
        builder.AddAttribute(42, "class", "auth-foot");
        builder.OpenElement(43, "a");
        // "/home" is escaped to "%2Fhome", so switching pages keeps the same return target.
        builder.AddAttribute(44, "href", "Account/LoginWith2fa?ReturnUrl=" + Uri.EscapeDataString(ReturnUrl ?? ""));
        builder.AddAttribute(45, "class", "auth-link");
        builder.AddContent(46, "Use an authenticator code instead");
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // The login redirect applies only to GETs; on a POST, OnVerify checks for the pending user
        // itself and shows a message instead.
        if (HttpMethods.IsGet(HttpContext.Request.Method))
        {
            // Ensure the user has gone through the username & password screen first
            var user = await SignInManager.GetTwoFactorAuthenticationUserAsync();

            if (user is null)
            {
                RedirectManager.RedirectTo("Account/Login");
            }
        }
    }

    public async Task OnVerify()
    {
        // Checked again because the pending state set by the password step may be gone by the time
        // the form is posted.
        var user = await SignInManager.GetTwoFactorAuthenticationUserAsync();
        if (user is null)
        {
            errorMessage = "Your session has expired. Please sign in again.";
            return;
        }

        // Strip any spaces the user might have typed.
        var code = Input.RecoveryCode?.Replace(" ", "") ?? "";

        // Identity matches the code against the user's stored recovery codes and redeems it on
        // success; this call takes no persistence or remember-browser flags.
        var result = await SignInManager.TwoFactorRecoveryCodeSignInAsync(code);
        if (result.Succeeded)
        {
            Logger.LogInformation("Recovery code login succeeded for user {UserId}.", user.Id);

            // A null remote address is stored as "unknown"; a missing User-Agent header gives an
            // empty string. Both are recorded before the redirect.
            var ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            var userAgent = HttpContext.Request.Headers.UserAgent.ToString();
            await SensorDataService.RecordSignInAsync(user.Id, ipAddress, userAgent);

            RedirectManager.RedirectTo(ReturnUrl);
        }
        else
        {
            // Only the user id is logged, never the typed code.
            Logger.LogWarning("Invalid recovery code for user {UserId}.", user.Id);
            errorMessage = "Invalid recovery code. Please check your code and try again.";
        }
    }

    /// <summary>
    /// Form-bound model; [Required] rejects a missing or empty code during validation.
    /// </summary>
    private sealed class InputModel
    {
        [Required]
        public string RecoveryCode { get; set; } = "";
    }
}

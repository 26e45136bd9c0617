/*
 * Runs the second step of a password sign-in, where the user types a code from an authenticator
 * app. On a GET, OnInitializedAsync sends anyone with no pending two-factor user back to the login
 * page. On a POST, the form binds into Input and validation gates OnVerify. OnVerify cleans up the
 * code, asks SignInManager to finish the sign-in, records the sign-in and redirects to ReturnUrl.
 * A failure sets errorMessage, which the re-rendered form shows above the submit button.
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
[Route("/Account/LoginWith2fa")]
public class LoginWith2fa : ComponentBase
{
    /// <summary>
    /// Null means no alert is drawn; OnVerify sets it when the pending user is gone or the code is
    /// rejected.
    /// </summary>
    private string? errorMessage;

    /// <summary>
    /// The request method, client address and User-Agent header are all read from this cascaded
    /// context.
    /// </summary>
    [CascadingParameter]
    private HttpContext HttpContext { get; set; } = default!;

    /// <summary>
    /// Filled from a post whose form name matches "login-2fa"; on a GET it stays the new empty
    /// model.
    /// </summary>
    [SupplyParameterFromForm]
    private InputModel Input { get; set; } = new();

    /// <summary>
    /// May be null; OnVerify hands it to RedirectTo unchanged, and the footer link turns null into
    /// an empty query value.
    /// </summary>
    [SupplyParameterFromQuery]
    private string? ReturnUrl { get; set; }

    [Inject]
    private SensorDataService SensorDataService { get; set; } = default!;

    [Inject]
    private IdentityRedirectManager RedirectManager { get; set; } = default!;

    [Inject]
    private ILogger<LoginWith2fa> Logger { get; set; } = default!;

    [Inject]
    private SignInManager<ApplicationUser> SignInManager { get; set; } = default!;

    /// <summary>
    /// Sequence numbers are fixed literals so the renderer can match elements between renders. The
    /// conditional error block keeps its own numbers, 36 to 39, so the button after it keeps number
    /// 40 whether or not the alert appears.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title =>
        {
            title.AddMarkupContent(2, "Two-Factor Authentication — Cyrerix");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");
        builder.AddMarkupContent(4, "<h1 class=\"auth-heading\">Two-factor authentication</h1>\r\n\r\n");

        builder.OpenComponent<EditForm>(5);
        builder.AddComponentParameter(6, "Model", Input);
        builder.AddComponentParameter(7, "method", "post");
        // OnVerify runs only after the DataAnnotationsValidator passes, so [Required] stops an
        // empty code before it reaches SignInManager.
        builder.AddComponentParameter(8, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, OnVerify));
        builder.AddComponentParameter(9, "FormName", "login-2fa");
        builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => form =>
        {
            form.OpenComponent<DataAnnotationsValidator>(11);
            form.CloseComponent();
            form.AddMarkupContent(12, "\r\n    ");
            form.AddMarkupContent(13, "<p id=\"twofa-code-help\" class=\"auth-lead\">\r\n        Open your authenticator app and enter the 6-digit code for Cyrerix.\r\n    </p>\r\n    ");

            form.OpenElement(14, "div");
            form.AddAttribute(15, "class", "auth-field");
            form.AddMarkupContent(16, "<label class=\"field-label\" for=\"twofa-code\">Authentication code</label>\r\n        ");

            form.OpenComponent<InputText>(17);
            form.AddComponentParameter(18, "id", "twofa-code");
            form.AddComponentParameter(19, "class", "field-input");
            form.AddComponentParameter(20, "autocomplete", "one-time-code");
            form.AddComponentParameter(21, "inputmode", "numeric");
            form.AddComponentParameter(22, "placeholder", "000000");
            // Seven characters leaves room for one separator, as in "123 456" or "123-456", which
            // OnVerify strips back to six digits.
            form.AddComponentParameter(23, "maxlength", "7");
            form.AddComponentParameter(24, "required", true);
            form.AddComponentParameter(25, "aria-required", "true");
            form.AddComponentParameter(26, "aria-describedby", "twofa-code-help twofa-code-error");
            form.AddComponentParameter(27, "Value", Input.TwoFactorCode);
            form.AddComponentParameter(28, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Input.TwoFactorCode = value));
            form.AddComponentParameter(29, "ValueExpression", (Expression<Func<string>>)(() => Input.TwoFactorCode));
            form.CloseComponent();
            form.AddMarkupContent(30, "\r\n        ");

            form.OpenComponent<ValidationMessage<string>>(31);
            form.AddComponentParameter(32, "For", (Expression<Func<string>>)(() => Input.TwoFactorCode));
            form.AddComponentParameter(33, "class", "field-error");
            form.AddComponentParameter(34, "id", "twofa-code-error");
            form.AddComponentParameter(35, "role", "alert");
            form.CloseComponent();
            form.CloseElement();

            if (errorMessage != null)
            {
                form.OpenElement(36, "div");
                form.AddAttribute(37, "class", "field-error auth-form-error");
                form.AddAttribute(38, "role", "alert");
                form.AddContent(39, errorMessage);
                form.CloseElement();
            }

            form.AddMarkupContent(40, "<button type=\"submit\" class=\"btn-accent auth-submit\"><i class=\"bi bi-shield-check\" aria-hidden=\"true\"></i> Verify\r\n    </button>");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(41, "\r\n");

        builder.OpenElement(42, "p");
        builder.AddAttribute(43, "class", "auth-foot");
        builder.OpenElement(44, "a");
        // The escape keeps the return path inside one query value: "/home?x=1" becomes
        // "%2Fhome%3Fx%3D1".
        builder.AddAttribute(45, "href", "Account/LoginWithRecoveryCode?ReturnUrl=" + Uri.EscapeDataString(ReturnUrl ?? ""));
        builder.AddAttribute(46, "class", "auth-link");
        builder.AddContent(47, "Use a recovery code instead");
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnInitializedAsync()
    {
        // Only GETs are gated here; a POST goes on to OnVerify, which repeats the lookup and shows
        // a message instead of redirecting.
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
        // Looked up again on submit because the pending two-factor state from the password step
        // may be gone by the time the form is posted.
        var user = await SignInManager.GetTwoFactorAuthenticationUserAsync();
        if (user is null)
        {
            errorMessage = "Your session has expired. Please sign in again.";
            return;
        }

        // Strip whitespace/dashes the user might have typed for readability.
        var code = Input.TwoFactorCode?.Replace(" ", "").Replace("-", "") ?? "";

        // The two false flags make the sign-in non-persistent and leave this browser unremembered
        // for later two-factor checks.
        var result = await SignInManager.TwoFactorAuthenticatorSignInAsync(code, false, false);
        if (result.Succeeded)
        {
            Logger.LogInformation("2FA login succeeded for user {UserId}.", user.Id);

            // A null remote address is stored as "unknown"; a missing User-Agent header becomes an
            // empty string.
            var ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
            var userAgent = HttpContext.Request.Headers.UserAgent.ToString();
            await SensorDataService.RecordSignInAsync(user.Id, ipAddress, userAgent);

            RedirectManager.RedirectTo(ReturnUrl);
        }
        else
        {
            Logger.LogWarning("Invalid 2FA code for user {UserId}.", user.Id);
            errorMessage = "Invalid authentication code. Please try again.";
        }
    }

    private sealed class InputModel
    {
        [Required]
        public string TwoFactorCode { get; set; } = "";
    }
}

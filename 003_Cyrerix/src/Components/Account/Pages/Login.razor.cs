/*
 * Serves the sign-in page. It renders an email and password form, a passkey button with its own
 * inline script, and hidden bot-trap fields. A posted form is bound into Input, and LoginUser then
 * runs three checks in order: the bot trap, Identity's password sign-in, and either a redirect or
 * an error message. The error is stored in errorMessage and shown through StatusMessage on the
 * next render. The passkey path skips LoginUser: the script posts to the AssertOptions and
 * AssertComplete endpoints and then navigates to the redirect they return. A successful password
 * sign-in is also recorded through SensorDataService with the client's address and user agent.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Cyrerix.Components.Layout;
using Cyrerix.Components.Account.Shared;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Account.Pages;

[Layout(typeof(AuthLayout))]
[Route("/Account/Login")]
public class Login : ComponentBase
{
    /// <summary>
    /// Null until a rejected bot-trap check or a failed sign-in sets it, then passed to
    /// StatusMessage when the page re-renders after the post.
    /// </summary>
    private string? errorMessage;

    /// <summary>
    /// The current request's context, used for the request method, for signing out of the external
    /// scheme, and for the client's address and user agent.
    /// </summary>
    [CascadingParameter]
    private HttpContext HttpContext { get; set; } = default!;

    [Inject]
    private BotTrap BotTrap { get; set; } = default!;

    [Inject]
    private SensorDataService SensorDataService { get; set; } = default!;

    [Inject]
    private IdentityRedirectManager RedirectManager { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private ILogger<Login> Logger { get; set; } = default!;

    [Inject]
    private SignInManager<ApplicationUser> SignInManager { get; set; } = default!;

    [SupplyParameterFromForm]
    private InputModel Input { get; set; } = new();

    /// <summary>
    /// Read from the query string and passed on as-is, both to the redirect after success and to
    /// the two-factor page.
    /// </summary>
    [SupplyParameterFromQuery]
    private string? ReturnUrl { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Sign In — Cyrerix")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "<h1 class=\"auth-heading\">Sign in to Cyrerix</h1>");

        builder.OpenComponent<StatusMessage>(4);
        builder.AddComponentParameter(5, "Message", errorMessage);
        builder.CloseComponent();

        builder.OpenComponent<EditForm>(6);
        builder.AddComponentParameter(7, "Model", Input);
        builder.AddComponentParameter(8, "method", "post");
        builder.AddComponentParameter(9, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, LoginUser));
        // With method post, this name tags the submission so it is routed back to LoginUser
        // through OnValidSubmit.
        builder.AddComponentParameter(10, "FormName", "login");
        builder.AddComponentParameter(11, "ChildContent", (RenderFragment<EditContext>)(_ => BuildForm));
        builder.CloseComponent();

        // The id is what the inline script uses to hide this divider when the browser lacks
        // WebAuthn.
        builder.AddMarkupContent(12, "<div id=\"login-or\" class=\"auth-divider\" aria-hidden=\"true\">or</div>");
        builder.AddMarkupContent(13,
            """
            <button type="button" class="btn-ghost auth-alt" onclick="passkeySignIn(this)"><i class="bi bi-shield-lock" aria-hidden="true"></i> Sign in with a passkey
            </button>
            <div id="passkey-error" role="alert" class="auth-passkey-error"></div>
            """);
        builder.AddMarkupContent(14, "<p class=\"auth-foot\">Don't have an account? <a href=\"Account/Register\" class=\"auth-link\">Sign up</a></p>");
        builder.AddMarkupContent(15,
            """
            <script>
                (function () {
                    // No WebAuthn: drop the passkey button and the "or" above it
                    if (!window.PublicKeyCredential) {
                        var btn = document.querySelector('[onclick="passkeySignIn(this)"]');
                        var or = document.getElementById('login-or');
                        if (btn) btn.style.display = 'none';
                        if (or) or.style.display = 'none';
                    }
                })();
                async function passkeySignIn(btn) {
                    var errEl = document.getElementById('passkey-error');
                    errEl.style.display = 'none';
                    btn.disabled = true;
                    btn.innerHTML = '<span class="spinner-border spinner-border-sm" aria-hidden="true"></span> Waiting for passkey…';
                    try {
                        var r1 = await fetch('/Account/Passkey/AssertOptions', { method: 'POST' });
                        if (!r1.ok) throw new Error('Could not start passkey flow');
                        var d1 = await r1.json();
                        var credJson = await window.passkeyAssert(JSON.stringify(d1.options));
                        var r2 = await fetch('/Account/Passkey/AssertComplete', {
                            method: 'POST',
                            headers: { 'Content-Type': 'application/json' },
                            body: JSON.stringify({ token: d1.token, credential: JSON.parse(credJson) })
                        });
                        if (!r2.ok) throw new Error('Passkey verification failed');
                        var d2 = await r2.json();
                        window.location.href = d2.redirect || '/';
                    } catch (e) {
                        if (e && e.name === 'NotAllowedError') {
                            errEl.textContent = 'Passkey sign-in was cancelled.';
                        } else {
                            errEl.textContent = e && e.message ? e.message : 'Passkey sign-in failed.';
                        }
                        errEl.style.display = 'block';
                        btn.disabled = false;
                        btn.innerHTML = '<i class="bi bi-shield-lock" aria-hidden="true"></i> Sign in with a passkey';
                    }
                }
            </script>
            """);
    }

    /// <summary>
    /// Rendered as the EditForm's child content, so its sequence numbers start at 0 independently
    /// of BuildRenderTree.
    /// </summary>
    private void BuildForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "auth-field");
        builder.AddMarkupContent(3, "<label class=\"field-label\" for=\"login-email\">Email</label>");

        builder.OpenComponent<InputText>(4);
        builder.AddComponentParameter(5, "id", "login-email");
        builder.AddComponentParameter(6, "type", "email");
        builder.AddComponentParameter(7, "class", "field-input");
        builder.AddComponentParameter(8, "autocomplete", "username");
        builder.AddComponentParameter(9, "placeholder", "you@example.com");
        builder.AddComponentParameter(10, "required", true);
        builder.AddComponentParameter(11, "aria-required", "true");
        builder.AddComponentParameter(12, "aria-describedby", "login-email-error");
        // This binding triple lets InputText update Input.Email and tie its validation state to
        // the ValidationMessage below through the shared expression.
        builder.AddComponentParameter(13, "Value", Input.Email);
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Input.Email = value));
        builder.AddComponentParameter(15, "ValueExpression", (Expression<Func<string>>)(() => Input.Email));
        builder.CloseComponent();

        builder.OpenComponent<ValidationMessage<string>>(16);
        builder.AddComponentParameter(17, "For", (Expression<Func<string>>)(() => Input.Email));
        builder.AddComponentParameter(18, "class", "field-error");
        builder.AddComponentParameter(19, "id", "login-email-error");
        builder.AddComponentParameter(20, "role", "alert");
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "class", "auth-field");
        // The label and the reset link share one row; the link leads to the ForgotPassword page.
        builder.AddMarkupContent(23,
            """
            <div class="auth-label-row"><label class="field-label" for="login-password">Password</label>
                <a href="Account/ForgotPassword" class="auth-link">Forgot password?</a></div>
            """);

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "class", "auth-pw");
        builder.OpenComponent<InputText>(26);
        builder.AddComponentParameter(27, "id", "login-password");
        builder.AddComponentParameter(28, "type", "password");
        builder.AddComponentParameter(29, "class", "field-input");
        builder.AddComponentParameter(30, "autocomplete", "current-password");
        builder.AddComponentParameter(31, "placeholder", "••••••••");
        builder.AddComponentParameter(32, "required", true);
        builder.AddComponentParameter(33, "aria-required", "true");
        builder.AddComponentParameter(34, "aria-describedby", "login-password-error");
        builder.AddComponentParameter(35, "Value", Input.Password);
        builder.AddComponentParameter(36, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Input.Password = value));
        builder.AddComponentParameter(37, "ValueExpression", (Expression<Func<string>>)(() => Input.Password));
        builder.CloseComponent();
        // Its type is button so clicking it never submits the form; the ids on the button and icon
        // are what toggleLoginPassword works with.
        builder.AddMarkupContent(38, "<button type=\"button\" id=\"login-eye-btn\" class=\"icon-btn auth-pw-toggle\" aria-label=\"Show password\" aria-pressed=\"false\" title=\"Show password\" onclick=\"toggleLoginPassword()\"><i id=\"login-eye-icon\" class=\"bi bi-eye\" aria-hidden=\"true\"></i></button>");
        builder.CloseElement();

        builder.OpenComponent<ValidationMessage<string>>(39);
        builder.AddComponentParameter(40, "For", (Expression<Func<string>>)(() => Input.Password));
        builder.AddComponentParameter(41, "class", "field-error");
        builder.AddComponentParameter(42, "id", "login-password-error");
        builder.AddComponentParameter(43, "role", "alert");
        builder.CloseComponent();
        builder.CloseElement();

        // Renders the hidden inputs that post the trap values into Input, passing "login" as the
        // id prefix.
        builder.OpenComponent<BotTrapFields>(44);
        builder.AddComponentParameter(45, "IdPrefix", "login");
        builder.CloseComponent();

        builder.AddMarkupContent(46, "<button type=\"submit\" class=\"btn-accent auth-submit\">Sign in</button>");
    }

    /// <summary>
    /// Runs for the initial GET and again for the form POST; limiting the sign-out to GET leaves
    /// the external cookie untouched when a form is submitted.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        // Clear any external sign-in cookie on a plain GET so the sign-in
        // starts clean.
        if (HttpMethods.IsGet(HttpContext.Request.Method))
        {
            await HttpContext.SignOutAsync(IdentityConstants.ExternalScheme);
        }
    }

    /// <summary>
    /// EditForm calls this only after Input passes validation. The bot trap runs first, so a
    /// rejected request never reaches PasswordSignInAsync and never counts toward the account's
    /// lockout.
    /// </summary>
    public async Task LoginUser()
    {
        // A request the bot trap rejects gets a vague message; an expired form
        // is only logged as such, anything else is logged as blocked.
        var trap = BotTrap.Check(Input.TrapToken, Input.TrapProof, Input.Website);
        if (trap != BotTrapResult.Passed)
        {
            if (trap == BotTrapResult.Expired)
            {
                Logger.LogInformation("Sign-in form had expired; asked to try again");
            }
            else
            {
                // Logs the trap verdict and client address for any non-passed result other than
                // Expired.
                Logger.LogWarning("Sign-in blocked by the bot trap ({Reason}) from {RemoteIp}", trap, HttpContext.Connection.RemoteIpAddress);
            }
            // Both rejection kinds show the same text, so the browser can't tell an expired form
            // from a blocked one.
            errorMessage = "We couldn't verify this sign-in. Please try again.";
            return;
        }

        // isPersistent false issues a session cookie rather than a lasting one, and
        // lockoutOnFailure true makes each wrong password count toward Identity's lockout
        // threshold.
        var result = await SignInManager.PasswordSignInAsync(
            Input.Email, Input.Password,
            isPersistent: false, lockoutOnFailure: true);

        if (result.Succeeded)
        {
            Logger.LogInformation("User logged in.");
            // The sign-in result carries no user, so the account is looked up again by email to
            // get its Id; if that lookup returns null, recording is skipped but the redirect still
            // happens.
            var user = await SignInManager.UserManager.FindByEmailAsync(Input.Email);
            if (user is not null)
            {
                // A missing client address is recorded as "unknown", and a missing User-Agent
                // header becomes an empty string.
                var ipAddress = HttpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
                var userAgent = HttpContext.Request.Headers.UserAgent.ToString();
                await SensorDataService.RecordSignInAsync(user.Id, ipAddress, userAgent);
            }
            RedirectManager.RedirectTo(ReturnUrl);
        }
        else if (result.RequiresTwoFactor)
        {
            // ReturnUrl travels as a query parameter so the two-factor page can send the user on
            // after the second step.
            RedirectManager.RedirectTo(
                "Account/LoginWith2fa",
                new() { ["ReturnUrl"] = ReturnUrl });
        }
        else
        {
            // Wrong passwords, locked-out accounts and accounts not allowed to sign in all land
            // here and share one message.
            errorMessage = "Invalid email or password.";
        }
    }

    /// <summary>
    /// Email and Password carry validation attributes, but the trap fields carry none. An empty
    /// trap value therefore never blocks the submit, and their verdict comes only from
    /// BotTrap.Check in LoginUser.
    /// </summary>
    private sealed class InputModel
    {
        [Required]
        [EmailAddress]
        public string Email { get; set; } = "";

        [Required]
        public string Password { get; set; } = "";

        // Posted by the bot-trap fields.
        public string TrapToken { get; set; } = "";
        public string TrapProof { get; set; } = "";
        public string Website { get; set; } = "";
    }
}

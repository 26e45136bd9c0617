/*
 * Serves the password-reset request page: one email field posted as a server-side form, which
 * Blazor binds into Input before calling SendResetLink on a valid submit. SendResetLink looks the
 * address up and sets emailSent. For a known user it also creates a reset token, builds an
 * absolute ResetPassword link from the escaped email and token, and passes it to the email sender.
 * The emailSent flag is the only state the handler shares with BuildRenderTree, and once it is set
 * the next render replaces the form with a neutral confirmation.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Cyrerix.Components.Layout;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Account.Pages;

[Layout(typeof(AuthLayout))]
[Route("/Account/ForgotPassword")]
public class ForgotPassword : ComponentBase
{
    /// <summary>
    /// Starts false on each new component instance. SendResetLink sets it, and BuildRenderTree
    /// reads it to choose between the form and the confirmation text.
    /// </summary>
    private bool emailSent;

    [Inject]
    private IWebHostEnvironment Environment { get; set; } = default!;

    [Inject]
    private IConfiguration Configuration { get; set; } = default!;

    [Inject]
    private ILogger<ForgotPassword> Logger { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private IEmailSender<ApplicationUser> EmailSender { get; set; } = default!;

    [Inject]
    private UserManager<ApplicationUser> UserManager { get; set; } = default!;

    /// <summary>
    /// Filled from the posted form when the request is the "forgot-password" submission; on a plain
    /// GET it stays the new model with an empty Email.
    /// </summary>
    [SupplyParameterFromForm]
    private InputModel Input { get; set; } = new();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddComponentParameter(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Forgot Password — Cyrerix")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "<h1 class=\"auth-heading\">Reset your password</h1>");
        if (emailSent)
        {
            builder.AddMarkupContent(4, "<p class=\"auth-note\" role=\"status\">If that address is registered, a reset link has been sent. Check your inbox.</p>");
        }
        else
        {
            builder.OpenComponent<EditForm>(5);
            builder.AddComponentParameter(6, "Model", Input);
            builder.AddComponentParameter(7, "method", "post");
            builder.AddComponentParameter(8, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, SendResetLink));
            // With method post, FormName tags this submission so the framework can route it back
            // to this component's OnValidSubmit handler; renaming it changes which posted form
            // this page answers.
            builder.AddComponentParameter(9, "FormName", "forgot-password");
            // The EditContext argument is ignored because BuildForm reads Input directly; being a
            // separate fragment, BuildForm numbers its sequence from 0 on its own.
            builder.AddComponentParameter(10, "ChildContent", (RenderFragment<EditContext>)(_ => BuildForm));
            builder.CloseComponent();
        }
        builder.AddMarkupContent(11, "<p class=\"auth-foot\"><a href=\"Account/Login\" class=\"auth-link\">Back to sign in</a></p>");
    }

    private void BuildForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "auth-field");
        builder.AddMarkupContent(3, "<label class=\"field-label\" for=\"forgot-email\">Email address</label>");

        builder.OpenComponent<InputText>(4);
        builder.AddComponentParameter(5, "id", "forgot-email");
        builder.AddComponentParameter(6, "type", "email");
        builder.AddComponentParameter(7, "class", "field-input");
        builder.AddComponentParameter(8, "autocomplete", "username");
        builder.AddComponentParameter(9, "placeholder", "you@example.com");
        builder.AddComponentParameter(10, "required", true);
        builder.AddComponentParameter(11, "aria-required", "true");
        builder.AddComponentParameter(12, "aria-describedby", "forgot-email-error");
        // Value, ValueChanged and ValueExpression together give a two-way binding, and
        // ValueExpression also identifies the field so the ValidationMessage whose For uses the
        // same expression shows its errors.
        builder.AddComponentParameter(13, "Value", Input.Email);
        builder.AddComponentParameter(14, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Input.Email = value));
        builder.AddComponentParameter(15, "ValueExpression", (Expression<Func<string>>)(() => Input.Email));
        builder.CloseComponent();

        builder.OpenComponent<ValidationMessage<string>>(16);
        builder.AddComponentParameter(17, "For", (Expression<Func<string>>)(() => Input.Email));
        builder.AddComponentParameter(18, "class", "field-error");
        // This id matches the input's aria-describedby, so screen readers read the validation
        // error with the field.
        builder.AddComponentParameter(19, "id", "forgot-email-error");
        builder.AddComponentParameter(20, "role", "alert");
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(21, "<button type=\"submit\" class=\"btn-accent auth-submit\">Send reset link</button>");
    }

    public async Task SendResetLink()
    {
        // Always show the sent confirmation regardless of whether the account
        // exists, so the response doesn't reveal account enumeration.
        var user = await UserManager.FindByEmailAsync(Input.Email);
        // Set before the null check so both branches, including the early returns below, end with
        // the same confirmation render.
        emailSent = true;
        if (user is null)
        {
            return;
        }

        var codeBytes = await UserManager.GeneratePasswordResetTokenAsync(user);
        var code = codeBytes;
        var callbackUrl = $"Account/ResetPassword?email={Uri.EscapeDataString(Input.Email)}&code={Uri.EscapeDataString(code)}";
        var link = PublicUrl.Build(Configuration, Environment, NavigationManager, callbackUrl);
        // A null result means no absolute link could be built; the user still sees the
        // confirmation, and only the log records that nothing was sent.
        if (link is null)
        {
            Logger.LogError("ForgotPassword: AppBaseUrl is not configured — reset link for {Email} not sent", Input.Email);
            return;
        }
        // A failure from the sender is logged and swallowed, so the page still renders the
        // confirmation instead of an error.
        try
        {
            await EmailSender.SendPasswordResetLinkAsync(user, Input.Email, link);
        }
        catch (Exception ex)
        {
            Logger.LogWarning(ex, "ForgotPassword: failed to send reset email to {Email}", Input.Email);
        }
    }

    /// <summary>
    /// Required rejects the empty default and EmailAddress rejects text that isn't shaped like an
    /// address, so SendResetLink never runs with a blank Email.
    /// </summary>
    private sealed class InputModel
    {
        [Required]
        [EmailAddress]
        public string Email { get; set; } = "";
    }
}

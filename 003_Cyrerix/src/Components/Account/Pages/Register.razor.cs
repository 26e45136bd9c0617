/*
 * Shows the self-service sign-up page and, on a valid post, creates the account, a default tenant
 * owned by the new user, and a signed-in session. The page renders a closed notice or an EditForm
 * bound to Input, depending on RegistrationPolicy.IsOpen. Submission runs RegisterUser, which
 * checks the policy, bot trap, invitation key and existing email, in that order, before creating
 * the Identity user. Any failure stores messages in the errors field, which RenderForm shows above
 * the submit button. If tenant setup throws, the new user is deleted. On success the user is
 * signed in and the browser reloads the site root.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq.Expressions;
using Cyrerix.Components.Account.Shared;
using Cyrerix.Components.Layout;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Logging;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Account.Pages;

[Layout(typeof(AuthLayout))]
[Route("/Account/Register")]
[EnableRateLimiting("registration")]
public class Register : ComponentBase
{
    [CascadingParameter]
    private HttpContext HttpContext { get; set; } = default!;

    [Inject]
    private RegistrationPolicy RegistrationPolicy { get; set; } = default!;

    [Inject]
    private BotTrap BotTrap { get; set; } = default!;

    [Inject]
    private IdentityRedirectManager RedirectManager { get; set; } = default!;

    [Inject]
    private NavigationManager NavigationManager { get; set; } = default!;

    [Inject]
    private ILogger<Register> Logger { get; set; } = default!;

    [Inject]
    private IDbContextFactory<ApplicationDbContext> DbFactory { get; set; } = default!;

    [Inject]
    private SignInManager<ApplicationUser> SignInManager { get; set; } = default!;

    [Inject]
    private UserManager<ApplicationUser> UserManager { get; set; } = default!;

    [SupplyParameterFromForm]
    private InputModel Input { get; set; } = new();

    /// <summary>
    /// Replaced, not appended, by each failing check in RegisterUser, so the form shows at most one
    /// step's messages, joined with spaces.
    /// </summary>
    private List<string> errors = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Register — Cyrerix")));
        builder.CloseComponent();

        builder.AddMarkupContent(3, "<h1 class=\"auth-heading\">Create your Cyrerix account</h1>");

        // The policy is checked again in RegisterUser because a form post reaches the handler
        // without this branch having rendered.
        if (!RegistrationPolicy.IsOpen)
        {
            builder.AddMarkupContent(4,
                "<p class=\"auth-note\" role=\"status\">Self-service registration is closed. Ask an administrator of your organisation to add you.</p>");
        }
        else
        {
            builder.OpenComponent<EditForm>(5);
            builder.AddAttribute(6, "Model", Input);
            builder.AddAttribute(7, "method", "post");
            // EditForm invokes RegisterUser only after the DataAnnotationsValidator in RenderForm
            // finds the model valid.
            builder.AddAttribute(8, "OnValidSubmit", EventCallback.Factory.Create<EditContext>(this, RegisterUser));
            builder.AddAttribute(9, "FormName", "register");
            // The EditContext argument is ignored; the fields read and write Input directly.
            builder.AddAttribute(10, "ChildContent", (RenderFragment<EditContext>)(context => form => RenderForm(form)));
            builder.CloseComponent();
        }

        builder.AddMarkupContent(11,
            "<p class=\"auth-foot\">Already have an account? <a href=\"Account/Login\" class=\"auth-link\">Sign in</a></p>");
    }

    private void RenderForm(RenderTreeBuilder builder)
    {
        builder.OpenComponent<DataAnnotationsValidator>(0);
        builder.CloseComponent();

        // Each field gets its own outer sequence number, and RenderField opens a region on it, so
        // the inner numbers 0–19 can repeat across the four calls without clashing in the diff.
        RenderField(builder, 1, "register-email", "Email", "email", "you@example.com", "username",
            Input.Email, value => Input.Email = value, () => Input.Email);
        RenderField(builder, 2, "register-password", "Password", "password", "••••••••", "new-password",
            Input.Password, value => Input.Password = value, () => Input.Password);
        RenderField(builder, 3, "register-confirm-password", "Confirm password", "password", "••••••••", "new-password",
            Input.ConfirmPassword, value => Input.ConfirmPassword = value, () => Input.ConfirmPassword);
        // A null type adds no type attribute, so the key renders as a plain text box, unlike the
        // email and password inputs.
        RenderField(builder, 4, "register-invitation-key", "Invitation key", null, "Enter your invitation key", "off",
            Input.InvitationKey, value => Input.InvitationKey = value, () => Input.InvitationKey);

        builder.OpenComponent<BotTrapFields>(5);
        builder.AddAttribute(6, "IdPrefix", "register");
        builder.CloseComponent();

        if (errors.Any())
        {
            builder.OpenElement(7, "div");
            builder.AddAttribute(8, "class", "field-error auth-form-error");
            builder.AddAttribute(9, "role", "alert");
            builder.AddContent(10, string.Join(" ", errors));
            builder.CloseElement();
        }

        builder.AddMarkupContent(11, "<button type=\"submit\" class=\"btn-accent auth-submit\">Create account</button>");
    }

    private void RenderField(RenderTreeBuilder builder, int sequence, string id, string label, string? type,
        string placeholder, string autocomplete, string value, Action<string> setValue, Expression<Func<string>> expression)
    {
        // Inside a region, sequence numbering restarts, which is why the literals below start at 0
        // for every field.
        builder.OpenRegion(sequence);

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "auth-field");
        builder.AddMarkupContent(2, $"<label class=\"field-label\" for=\"{id}\">{label}</label>");

        builder.OpenComponent<InputText>(3);
        builder.AddAttribute(4, "id", id);
        // Attribute 5 is skipped when type is null. The other attributes keep their fixed numbers,
        // so the diff still lines up.
        if (type is not null)
            builder.AddAttribute(5, "type", type);
        builder.AddAttribute(6, "class", "field-input");
        builder.AddAttribute(7, "placeholder", placeholder);
        builder.AddAttribute(8, "autocomplete", autocomplete);
        builder.AddAttribute(9, "required", (object)true);
        builder.AddAttribute(10, "aria-required", "true");
        // Points at the ValidationMessage id built the same way below: for example,
        // "register-email" gives "register-email-error".
        builder.AddAttribute(11, "aria-describedby", id + "-error");
        builder.AddAttribute(12, "Value", value);
        // ValueChanged, Value and ValueExpression together give two-way binding. The expression
        // also tells validation which property the field belongs to.
        builder.AddAttribute(13, "ValueChanged", EventCallback.Factory.Create<string>(this, setValue));
        builder.AddAttribute(14, "ValueExpression", expression);
        builder.CloseComponent();

        builder.OpenComponent<ValidationMessage<string>>(15);
        builder.AddAttribute(16, "For", expression);
        builder.AddAttribute(17, "class", "field-error");
        builder.AddAttribute(18, "id", id + "-error");
        builder.AddAttribute(19, "role", "alert");
        builder.CloseComponent();

        builder.CloseElement();

        builder.CloseRegion();
    }

    public async Task RegisterUser()
    {
        errors = [];

        // Runs before any other check, so a closed policy never reaches the bot trap or the user
        // store.
        if (!RegistrationPolicy.IsOpen)
        {
            errors = ["Self-service registration is closed."];
            return;
        }

        // Bot trap + invitation key are validated up front (whatever SSR
        // config: a form POST can reach this handler under either).
        var trap = BotTrap.Check(Input.TrapToken, Input.TrapProof, Input.Website);
        if (trap != BotTrapResult.Passed)
        {
            // An expired form is treated as benign and logged at Information; any other non-Passed
            // result is logged as a warning with the reason and client IP.
            if (trap == BotTrapResult.Expired)
                Logger.LogInformation("Registration form had expired; asked to try again");
            else
                Logger.LogWarning("Registration blocked by the bot trap ({Reason}) from {RemoteIp}",
                    trap, HttpContext.Connection.RemoteIpAddress);
            errors = ["We couldn't verify this sign-up. Please try again."];
            return;
        }

        if (!RegistrationPolicy.IsValidInvitationKey(Input.InvitationKey))
        {
            Logger.LogWarning("Registration rejected: invalid invitation key from {RemoteIp}",
                HttpContext.Connection.RemoteIpAddress);
            errors = ["Invalid invitation key."];
            return;
        }

        // Looking the email up first gives a specific "sign in instead" message rather than the
        // generic Identity error list.
        var existingUser = await UserManager.FindByEmailAsync(Input.Email);
        if (existingUser != null)
        {
            errors = ["An account with this email already exists. Please sign in instead."];
            return;
        }

        // UserName is set to the email, so the user signs in with the same value they registered
        // with.
        var user = new ApplicationUser { UserName = Input.Email, Email = Input.Email };
        var result = await UserManager.CreateAsync(user, Input.Password);

        if (!result.Succeeded)
        {
            // Identity can return several errors (for example, several password rules at once);
            // all of their descriptions are kept.
            errors = result.Errors.Select(e => e.Description).ToList();
            return;
        }

        try
        {
            // A fresh context from the factory is used for the tenant work and disposed when the
            // try block ends.
            using var db = await DbFactory.CreateDbContextAsync();

            // Default tenant "My Organization"
            var tenant = new Tenant { Name = "My Organization" };
            db.Tenants.Add(tenant);
            // The tenant is saved before tenant.Id is read for the membership row and
            // CurrentTenantId.
            await db.SaveChangesAsync();

            // User becomes Owner of the default tenant
            db.TenantUsers.Add(new TenantUser
            {
                TenantId = tenant.Id,
                UserId = user.Id,
                Role = TenantRole.Owner,
            });
            await db.SaveChangesAsync();

            // Now that the tenant exists, set the user's CurrentTenantId
            var dbUser = await db.Users.FindAsync(user.Id);
            // If the row is not found, CurrentTenantId stays unset but registration still
            // continues to sign-in.
            if (dbUser is not null)
            {
                dbUser.CurrentTenantId = tenant.Id;
                // The in-memory user is updated too, because this same object is passed to
                // SignInAsync below.
                user.CurrentTenantId = tenant.Id;
                await db.SaveChangesAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to create tenant for new user {Email}", Input.Email);
            // Clean up the orphan user so they don't get stuck
            await UserManager.DeleteAsync(user);
            errors = ["Account setup failed. Please try again."];
            return;
        }

        // Auto-login after registration
        await SignInManager.SignInAsync(user, isPersistent: false);
        // forceLoad makes a full browser request, so the new authentication cookie is sent on the
        // next page load.
        NavigationManager.NavigateTo("/", forceLoad: true);
    }

    private sealed class InputModel
    {
        [Required]
        [EmailAddress]
        public string Email { get; set; } = "";

        [Required]
        [StringLength(100, MinimumLength = 6)]
        public string Password { get; set; } = "";

        /// <summary>
        /// Only equality with Password is checked here. An empty value fails only if Password is
        /// also empty, which Required already rejects.
        /// </summary>
        [Compare("Password")]
        public string ConfirmPassword { get; set; } = "";

        // Cyrerix-specific: required invitation key
        [Required]
        public string InvitationKey { get; set; } = "";

        // Bot trap fields (Shared/BotTrapFields): the token, the proof and
        // the honeypot (empty ⇒ human, filled ⇒ bot).
        public string TrapToken { get; set; } = "";
        public string TrapProof { get; set; } = "";
        public string Website { get; set; } = "";
    }
}

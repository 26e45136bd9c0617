/*
 * Resets a password from a link that carries Email and Code in the query string. OnInitialized
 * copies both values into the form model and flags the link as invalid if either is blank.
 * ResetUserPassword checks them again, looks up the user by email and calls
 * UserManager.ResetPasswordAsync. It then either sets success or collects the Identity error
 * descriptions so the page can show them.
 */
using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Cyrerix.Models;

namespace Cyrerix.Components.Account.Pages;

public partial class ResetPassword
{
    [SupplyParameterFromForm]
    private InputModel Input { get; set; } = new();

    [SupplyParameterFromQuery]
    private string? Email { get; set; }

    [SupplyParameterFromQuery]
    private string? Code { get; set; }

    [Inject] private UserManager<ApplicationUser> UserManager { get; set; } = null!;
    [Inject] private NavigationManager NavigationManager { get; set; } = null!;
    [Inject] private ILogger<ResetPassword> Logger { get; set; } = null!;

    private List<string> errors = [];

    protected override void OnInitialized()
    {
        // A null, empty or whitespace-only value for either parameter marks the link invalid, but
        // the method still goes on to fill the model.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(Code))
        {
            invalidLink = true;
        }
        // The query values overwrite any posted Email and Code, and null becomes an empty string
        // so the later whitespace check catches it.
        Input.Email = Email ?? "";
        Input.Code = Code ?? "";
    }

    private bool success;
    private bool invalidLink;

    public async Task ResetUserPassword()
    {
        // The bound model is checked again at submit time, and a blank value stops the method
        // before any Identity lookup.
        if (string.IsNullOrWhiteSpace(Input.Email) || string.IsNullOrWhiteSpace(Input.Code))
        {
            invalidLink = true;
            return;
        }
        var user = await UserManager.FindByEmailAsync(Input.Email);
        if (user is null)
        {
            // Don't reveal that the user does not exist
            success = true;
            return;
        }

        // Identity checks the token against this user and applies its password rules, and reports
        // failure through result rather than by throwing.
        var result = await UserManager.ResetPasswordAsync(user, Input.Code, Input.Password);
        if (result.Succeeded)
        {
            success = true;
        }
        else
        {
            // Replaces any earlier list with one description per IdentityError, so only the latest
            // attempt's messages remain.
            errors = [.. result.Errors.Select(e => e.Description)];
        }
    }

    private sealed class InputModel
    {
        /// <summary>
        /// Has no validation attributes because OnInitialized sets it from the query string.
        /// </summary>
        public string Email { get; set; } = "";

        public string Code { get; set; } = "";

        /// <summary>
        /// Password must be present and between 6 and 100 characters, so a 5-character entry fails.
        /// </summary>
        [Required]
        [StringLength(100, MinimumLength = 6)]
        public string Password { get; set; } = "";

        /// <summary>
        /// Fails validation unless the text equals Password exactly.
        /// </summary>
        [Compare(nameof(Password), ErrorMessage = "Passwords do not match.")]
        public string ConfirmPassword { get; set; } = "";
    }
}

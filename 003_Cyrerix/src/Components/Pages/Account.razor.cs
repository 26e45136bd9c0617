/*
 * Serves the signed-in user's account page: a profile header, three tabs (account details,
 * security, sign-in history) and dialogs for removing a passkey and for deleting the account.
 * BuildRenderTree builds all markup by hand from private fields, and event handlers only change
 * those fields, so Blazor's re-render after each handler shows the new state. The user is loaded
 * once in OnInitializedAsync. Passkeys are reloaded on every switch to the security tab, and
 * history is loaded once through a SectionLoader that OnInitialized creates and Dispose releases.
 * Account deletion is a two-step flow driven by deleteStep, with DeletionCodeStore holding the
 * per-user code between SendCode and ConfirmDelete, while passkey registration and removal run
 * through JavaScript functions called over IJSRuntime.
 */
namespace Cyrerix.Components.Pages;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Cyrerix.Components.Layout;
using Cyrerix.Components.Shared;
using Cyrerix.Data;
using Cyrerix.Models;
using Cyrerix.Services;
using System.Linq;

/// <summary>
/// Only authorized users reach the page at /account inside AccountLayout; the nested attribute at
/// the bottom of the class makes it run interactively on the server, which the click handlers and
/// JS interop calls need.
/// </summary>
[Authorize]
[Layout(typeof(AccountLayout))]
[Route("/account")]
[MyAccount.InteractiveServerRenderMode]
public class MyAccount : ComponentBase, IDisposable
{
    [Inject] private ILogger<MyAccount>                 Log                { get; set; } = null!;
    [Inject] private UiErrors                           UiErrors           { get; set; } = null!;
    [Inject] private IDbContextFactory<ApplicationDbContext> DbFactory     { get; set; } = null!;
    [Inject] private IJSRuntime                         JS                 { get; set; } = null!;
    [Inject] private SensorDataService                  SensorDataService  { get; set; } = null!;
    [Inject] private NavigationManager                  Nav                { get; set; } = null!;
    [Inject] private DeletionCodeStore                  DeletionCodeStore  { get; set; } = null!;
    [Inject] private SignInManager<ApplicationUser>     SignInManager      { get; set; } = null!;
    [Inject] private UserManager<ApplicationUser>       UserManager        { get; set; } = null!;
    /// <summary>
    /// Converts stored timestamps to the tenant's time for the passkey and history tables.
    /// </summary>
    [Inject] private TenantClock                        Clock              { get; set; } = null!;
    [Inject] private AuthenticationStateProvider        AuthStateProvider  { get; set; } = null!;
    /// <summary>
    /// Read by SendCode to decide whether the deletion code is also shown on the page.
    /// </summary>
    [Inject] private IWebHostEnvironment                Env                { get; set; } = null!;

    /// <summary>
    /// Null until OnInitializedAsync finds the user, and stays null if the claim is missing or no
    /// user matches; while null only the loading header renders and every handler returns early.
    /// </summary>
    private ApplicationUser? user;
    private List<SignInRecord> signInHistory = [];
    /// <summary>
    /// Holds one key from Tabs; BuildRenderTree compares it to the same literals, so a new tab
    /// needs both a Tabs entry and a render branch.
    /// </summary>
    private string activeTab = "account";
    /// <summary>
    /// Deletion flow stage: 0 shows no dialog, 1 the confirm-and-send dialog, 2 the code-entry
    /// modal.
    /// </summary>
    private int deleteStep = 0;
    /// <summary>
    /// Updated on every keystroke, so the Delete button's six-character check tracks typing.
    /// </summary>
    private string enteredCode = "";
    /// <summary>
    /// Filled by SendCode only in Development; a non-empty value also lets step 2 open when mailing
    /// failed.
    /// </summary>
    private string devCode = "";
    /// <summary>
    /// Busy flags for SendCode and ConfirmDelete; they drive the dialog's Busy state and the Delete
    /// button's spinner and disabled state.
    /// </summary>
    private bool sending, deleting;
    /// <summary>
    /// Shown under the code input and sets aria-invalid on it; cleared at the start of each
    /// ConfirmDelete and by CloseModal.
    /// </summary>
    private string codeError = "";

    // ── Passkeys ──────────────────────────────────────────────────────────────
    private List<UserCredential> passkeys = [];
    /// <summary>
    /// When false, the security tab shows a notice instead of the passkey table and registration
    /// form.
    /// </summary>
    private bool passkeySupported = true;
    /// <summary>
    /// True while a passkey JS call is in flight; it disables the register button and every remove
    /// icon and marks the removal dialog busy.
    /// </summary>
    private bool passkeyBusy;
    /// <summary>
    /// Message for the last failed register or remove; cleared when either operation starts.
    /// </summary>
    private string? passkeyError;
    private string newPasskeyName = "";
    /// <summary>
    /// A non-null value opens the removal dialog for that credential; cancel clears it, and
    /// ConfirmRemovePasskey clears it in its finally block whatever the outcome.
    /// </summary>
    private UserCredential? pendingRemovePasskey;

    // ── Display Name ──────────────────────────────────────────────────────────
    private string editName = "";
    /// <summary>
    /// Joined IdentityResult error descriptions from a failed save; while set it also adds
    /// aria-invalid and aria-describedby to the name input.
    /// </summary>
    private string? nameError;
    private string? nameSuccess;

    /// <summary>
    /// Assigned in OnInitialized, which runs before the first render, so the null-forgiving initial
    /// value is never read.
    /// </summary>
    private SectionLoader sections = null!;
    /// <summary>
    /// False shows skeleton rows in the history table; once true, SetTab no longer reloads history
    /// on later visits.
    /// </summary>
    private bool historyLoaded;

    /// <summary>
    /// Label is the button text and Key is the value stored in activeTab.
    /// </summary>
    private static readonly (string Label, string Key)[] Tabs =
    [
        ("Account", "account"),
        ("Security", "security"),
        ("Sign-in History", "history"),
    ];

    /// <summary>
    /// Each builder call carries a fixed sequence number that Blazor uses to match frames between
    /// renders; every call site needs its own distinct number, and numbers must not be reused for
    /// different content.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "My Account — Cyrerix")));
        builder.CloseComponent();
        builder.AddMarkupContent(3, "\r\n\r\n");

        builder.OpenComponent<Breadcrumb>(4);
        builder.AddComponentParameter(5, "Items", new List<BreadcrumbItem>
        {
            new BreadcrumbItem("Dashboard", "/"),
            new BreadcrumbItem("My Account", null),
        });
        builder.CloseComponent();
        builder.AddMarkupContent(6, "\r\n\r\n");

        builder.AddMarkupContent(7, "<div class=\"mb-4\"><h4 class=\"page-title mb-1\">My Account</h4>\r\n    <p class=\"text-muted mb-0\">Manage your account settings</p></div>");

        // Until the user is known, only skeleton placeholders show and no tab can be opened.
        if (user is null)
        {
            RenderLoadingHeader(builder);
        }
        else
        {
            RenderProfileHeader(builder, user);
            RenderTabs(builder);
            // activeTab matches at most one of these keys, so one tab body renders at a time.
            if (activeTab == "account") RenderAccountTab(builder);
            if (activeTab == "security") RenderSecurityTab(builder);
            if (activeTab == "history") RenderHistoryTab(builder);
        }

        // Rendered even while loading, but each dialog appears only when its own state field asks
        // for it.
        RenderDialogs(builder);
    }

    /// <summary>
    /// Draws the header-shaped skeleton while user is null; only the first block carries the
    /// loading label, and the other two pass Announce false so assistive technology hears one
    /// message.
    /// </summary>
    private static void RenderLoadingHeader(RenderTreeBuilder builder)
    {
        builder.OpenElement(8, "div");
        builder.AddAttribute(9, "class", "panel mb-4");
        builder.AddAttribute(10, "aria-busy", "true");
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "d-flex align-items-center gap-4");

        builder.OpenComponent<SkeletonBlock>(13);
        builder.AddComponentParameter(14, "Width", "56px");
        builder.AddComponentParameter(15, "Height", "56px");
        builder.AddComponentParameter(16, "Class", "rounded-circle");
        builder.AddComponentParameter(17, "Label", "Loading your account…");
        builder.CloseComponent();
        builder.AddMarkupContent(18, "\r\n            ");

        builder.OpenElement(19, "div");
        builder.AddAttribute(20, "class", "flex-grow-1");
        builder.OpenComponent<SkeletonBlock>(21);
        builder.AddComponentParameter(22, "Width", "40%");
        builder.AddComponentParameter(23, "Height", "1rem");
        builder.AddComponentParameter(24, "Announce", false);
        builder.CloseComponent();
        builder.AddMarkupContent(25, "\r\n                ");
        builder.OpenComponent<SkeletonBlock>(26);
        builder.AddComponentParameter(27, "Width", "25%");
        builder.AddComponentParameter(28, "Height", "0.8rem");
        builder.AddComponentParameter(29, "Class", "mt-2");
        builder.AddComponentParameter(30, "Announce", false);
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Shows the name above the email when a display name is set, otherwise the email takes the
    /// bold line; below it a shortened ID and an Active badge.
    /// </summary>
    private static void RenderProfileHeader(RenderTreeBuilder builder, ApplicationUser current)
    {
        builder.OpenElement(31, "div");
        builder.AddAttribute(32, "class", "panel mb-4");
        builder.OpenElement(33, "div");
        builder.AddAttribute(34, "class", "d-flex align-items-center gap-4");
        builder.AddMarkupContent(35, "<div style=\"width:56px;height:56px;border-radius:50%;background:var(--bg-input);border:1px solid var(--border);display:flex;align-items:center;justify-content:center;flex-shrink:0;\" aria-hidden=\"true\"><i class=\"bi bi-person-fill\" style=\"font-size:1.6rem;color:var(--text-muted);\"></i></div>\r\n            ");

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "style", "min-width:0;");
        if (!string.IsNullOrWhiteSpace(current.Name))
        {
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "style", "font-size:1rem;font-weight:600;color:var(--text-primary);");
            builder.AddContent(40, current.Name);
            builder.CloseElement();
            builder.AddMarkupContent(41, "\r\n                    ");
            builder.OpenElement(42, "div");
            builder.AddAttribute(43, "class", "text-muted x-small mt-1");
            builder.AddAttribute(44, "style", "word-break:break-all;");
            builder.AddContent(45, current.Email);
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(46, "div");
            builder.AddAttribute(47, "style", "font-size:1rem;font-weight:600;color:var(--text-primary);word-break:break-all;");
            builder.AddContent(48, current.Email);
            builder.CloseElement();
        }
        builder.OpenElement(49, "div");
        builder.AddAttribute(50, "class", "text-muted x-small mt-1");
        builder.AddContent(51, "ID: ");
        // Shows the first eight characters of the ID and then an ellipsis, so an ID starting
        // "3f2a9c1b" reads "ID: 3f2a9c1b…".
        builder.AddContent(52, current.Id.Substring(0, 8));
        builder.AddMarkupContent(53, "…");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(54, "\r\n            ");
        builder.AddMarkupContent(55, "<div class=\"ms-auto flex-shrink-0\"><span class=\"status-badge badge-green\">Active</span></div>");
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// One toggle button per Tabs entry; aria-pressed and the active class mark the current tab,
    /// and a click routes through SetTab so the tab's data is loaded.
    /// </summary>
    private void RenderTabs(RenderTreeBuilder builder)
    {
        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "d-flex align-items-end mb-4");
        builder.AddAttribute(58, "style", "border-bottom:1px solid var(--border);");
        builder.OpenElement(59, "div");
        builder.AddAttribute(60, "class", "tab-scroll");
        builder.AddAttribute(61, "role", "group");
        builder.AddAttribute(62, "aria-label", "Account sections");
        foreach (var (label, key) in Tabs)
        {
            builder.OpenElement(63, "button");
            builder.AddAttribute(64, "type", "button");
            builder.AddAttribute(65, "class", "tab-btn " + (activeTab == key ? "active" : ""));
            builder.AddAttribute(66, "aria-pressed", activeTab == key ? "true" : "false");
            // Each loop iteration has its own key variable, so every button's lambda passes its
            // own tab key to SetTab.
            builder.AddAttribute(67, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetTab(key)));
            builder.AddContent(68, label);
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Holds the display-name form and the danger zone that starts account deletion.
    /// </summary>
    private void RenderAccountTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(69, "div");

        builder.OpenElement(70, "div");
        builder.AddAttribute(71, "class", "panel mb-4");
        builder.AddMarkupContent(72, "<h5 class=\"panel-title mb-3\">Profile</h5>\r\n                ");
        builder.OpenElement(73, "div");
        builder.AddAttribute(74, "class", "mb-3");
        builder.AddAttribute(75, "style", "max-width:420px;");
        builder.AddMarkupContent(76, "<label class=\"field-label\" for=\"account-display-name\">Display Name <span class=\"text-muted\">(optional)</span></label>\r\n                    ");
        builder.OpenElement(77, "input");
        builder.AddAttribute(78, "id", "account-display-name");
        builder.AddAttribute(79, "class", "field-input");
        builder.AddAttribute(80, "placeholder", "e.g. Alice Smith");
        builder.AddAttribute(81, "maxlength", "100");
        // A null value makes Blazor omit the attribute, so the input is only flagged invalid while
        // nameError has text.
        builder.AddAttribute(82, "aria-invalid", string.IsNullOrEmpty(nameError) ? null : "true");
        builder.AddAttribute(83, "aria-describedby", string.IsNullOrEmpty(nameError) ? null : "account-display-name-error");
        builder.AddAttribute(84, "value", BindConverter.FormatValue(editName));
        // The binder writes editName on change, when the field commits, rather than on each
        // keystroke; SaveName reads editName.
        builder.AddAttribute(85, "onchange", EventCallback.Factory.CreateBinder(this, value => editName = value, editName));
        // Tells the renderer this value attribute is the one the binder updates, so it stays in
        // step with the browser's field.
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (!string.IsNullOrEmpty(nameError))
        {
            builder.OpenElement(86, "div");
            builder.AddAttribute(87, "class", "field-error mb-2");
            builder.AddAttribute(88, "id", "account-display-name-error");
            builder.AddAttribute(89, "role", "alert");
            builder.AddContent(90, nameError);
            builder.CloseElement();
        }
        if (!string.IsNullOrEmpty(nameSuccess))
        {
            builder.OpenElement(91, "div");
            builder.AddAttribute(92, "class", "text-success small mb-2");
            builder.AddAttribute(93, "role", "status");
            builder.AddContent(94, nameSuccess);
            builder.CloseElement();
        }

        builder.OpenElement(95, "button");
        builder.AddAttribute(96, "type", "button");
        builder.AddAttribute(97, "class", "btn-accent");
        builder.AddAttribute(98, "style", "font-size:var(--fs-sm); padding:0.35rem 0.75rem;");
        // SaveName persists the name and reloads the page on success.
        builder.AddAttribute(99, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveName));
        builder.AddMarkupContent(100, "\r\n                    Save\r\n                ");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(101, "\r\n\r\n            ");

        builder.OpenElement(102, "div");
        builder.AddAttribute(103, "class", "panel");
        builder.AddAttribute(104, "style", "border-color:color-mix(in srgb, var(--danger) 25%, transparent);");
        builder.AddMarkupContent(105, "<div class=\"d-flex align-items-center gap-2 mb-1\"><i class=\"bi bi-exclamation-triangle-fill\" style=\"color:var(--danger);\" aria-hidden=\"true\"></i>\r\n                    <h5 class=\"fw-semibold mb-0\" style=\"color:var(--danger); font-size:var(--fs-base);\">Danger Zone</h5></div>\r\n                ");
        builder.AddMarkupContent(106, "<p class=\"text-muted small mb-3\">Permanently delete your account and all associated data. This action cannot be undone.</p>\r\n                ");
        builder.OpenElement(107, "button");
        builder.AddAttribute(108, "type", "button");
        builder.AddAttribute(109, "class", "btn-danger-outline");
        // Opens only the first confirmation dialog; no code is generated until the user confirms
        // there.
        builder.AddAttribute(110, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenDeleteStep1));
        builder.AddMarkupContent(111, "<i class=\"bi bi-trash me-1\" aria-hidden=\"true\"></i> Delete My Account\r\n                ");
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Shows the TOTP status with links to the two-factor pages, then the passkey list and
    /// registration form.
    /// </summary>
    private void RenderSecurityTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(112, "div");

        // ── Two-factor ───────────────────────────────────────────────────────
        builder.OpenElement(113, "div");
        builder.AddAttribute(114, "class", "panel mb-4");
        builder.AddMarkupContent(115, "<h5 class=\"panel-title mb-1\">Two-Factor Authentication (TOTP)</h5>\r\n                ");
        builder.AddMarkupContent(116, "<p class=\"text-muted small mb-3\">\r\n                    Protect your account with an authenticator app (Google Authenticator, Authy, etc.).\r\n                    When enabled, you will be asked for a 6-digit code each time you sign in.\r\n                </p>");
        // A null user counts as not enabled; the actions below are plain links, so they leave this
        // interactive page with a normal navigation.
        if (user?.TwoFactorEnabled ?? false)
        {
            builder.AddMarkupContent(117, "<div class=\"d-flex align-items-center gap-2 mb-3\"><span class=\"status-badge badge-green\"><i class=\"bi bi-shield-check me-1\" aria-hidden=\"true\"></i>2FA Active</span></div>\r\n                    ");
            builder.AddMarkupContent(118, "<div class=\"d-flex flex-wrap gap-2\"><a href=\"/Account/ShowRecoveryCodes?Regenerate=true\" class=\"btn-ghost\" style=\"font-size:var(--fs-sm); padding:0.35rem 0.75rem; text-decoration:none;\"><i class=\"bi bi-key me-1\" aria-hidden=\"true\"></i> Regenerate Recovery Codes\r\n                        </a>\r\n                        <a href=\"/Account/ResetAuthenticator\" class=\"btn-ghost\" style=\"font-size:var(--fs-sm); padding:0.35rem 0.75rem; text-decoration:none;\"><i class=\"bi bi-arrow-counterclockwise me-1\" aria-hidden=\"true\"></i> Reset Authenticator App\r\n                        </a>\r\n                        <a href=\"/Account/Disable2fa\" class=\"btn-ghost\" style=\"font-size:var(--fs-sm); padding:0.35rem 0.75rem; color:var(--danger); text-decoration:none;\"><i class=\"bi bi-shield-x me-1\" aria-hidden=\"true\"></i> Disable 2FA\r\n                        </a></div>");
        }
        else
        {
            builder.AddMarkupContent(119, "<div class=\"d-flex align-items-center gap-2 mb-3\"><span class=\"status-badge badge-gray\"><i class=\"bi bi-shield me-1\" aria-hidden=\"true\"></i>Not Enabled\r\n                        </span></div>\r\n                    ");
            builder.AddMarkupContent(120, "<a href=\"/Account/EnableAuthenticator\" class=\"btn-accent\" style=\"font-size:var(--fs-sm); padding:0.35rem 0.75rem; text-decoration:none;\"><i class=\"bi bi-shield-plus me-1\" aria-hidden=\"true\"></i> Enable Two-Factor Authentication\r\n                    </a>");
        }
        builder.CloseElement();
        builder.AddMarkupContent(121, "\r\n\r\n            ");

        // ── Passkeys ─────────────────────────────────────────────────────────
        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "panel");
        builder.AddMarkupContent(124, "<h5 class=\"panel-title mb-1\">Passkeys</h5>\r\n                ");
        builder.AddMarkupContent(125, "<p class=\"text-muted small mb-3\">\r\n                    Sign in without a password using a fingerprint, face ID, or hardware security key.\r\n                    Each device you register appears here.\r\n                </p>");
        if (!passkeySupported)
        {
            builder.AddMarkupContent(126, "<p class=\"text-muted small\">Your browser does not support passkeys.</p>");
        }
        else
        {
            // The table only appears when at least one passkey exists; the registration form shows
            // either way.
            if (passkeys.Count > 0)
            {
                builder.OpenElement(127, "div");
                builder.AddAttribute(128, "class", "panel p-0 overflow-hidden mb-3");
                builder.OpenElement(129, "table");
                builder.AddAttribute(130, "class", "data-table responsive mb-0");
                builder.AddMarkupContent(131, "<thead><tr><th>Name</th>\r\n                                        <th>Registered</th>\r\n                                        <th>Last used</th>\r\n                                        <th><span class=\"visually-hidden\">Actions</span></th></tr></thead>\r\n                                ");
                builder.OpenElement(132, "tbody");
                foreach (var pk in passkeys)
                {
                    // Null names show as "Passkey" here, in the remove button's label and in the
                    // removal dialog.
                    var name = pk.FriendlyName ?? "Passkey";
                    builder.OpenElement(133, "tr");

                    builder.OpenElement(134, "td");
                    builder.AddAttribute(135, "data-label", "Name");
                    builder.OpenElement(136, "span");
                    builder.AddAttribute(137, "class", "small");
                    builder.AddAttribute(138, "style", "color:var(--text-primary);");
                    builder.AddContent(139, name);
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(140, "\r\n                                            ");

                    builder.OpenElement(141, "td");
                    builder.AddAttribute(142, "data-label", "Registered");
                    builder.OpenElement(143, "span");
                    builder.AddAttribute(144, "class", "text-muted x-small");
                    // Registration shows the date only, in tenant time, formatted like 2024-01-31.
                    builder.AddContent(145, pk.RegTime.ToTenantTime(Clock).ToString("yyyy-MM-dd"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(146, "\r\n                                            ");

                    builder.OpenElement(147, "td");
                    builder.AddAttribute(148, "data-label", "Last used");
                    builder.OpenElement(149, "time");
                    builder.AddAttribute(150, "class", "text-muted x-small");
                    // The datetime attribute carries the machine-readable round-trip form, while
                    // the visible text comes from DisplayHelpers in tenant time.
                    builder.AddAttribute(151, "datetime", pk.LastUsed.ToString("o"));
                    builder.AddContent(152, DisplayHelpers.Timestamp(pk.LastUsed, Clock));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.AddMarkupContent(153, "\r\n                                            ");

                    builder.OpenElement(154, "td");
                    builder.AddAttribute(155, "class", "text-end");
                    builder.OpenComponent<IconButton>(156);
                    builder.AddComponentParameter(157, "Icon", "bi-trash");
                    builder.AddComponentParameter(158, "Danger", true);
                    builder.AddComponentParameter(159, "Label", "Remove passkey " + name);
                    builder.AddComponentParameter(160, "Disabled", passkeyBusy);
                    // Clicking only marks this credential for removal; deletion waits for the
                    // dialog's confirm.
                    builder.AddComponentParameter(161, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => pendingRemovePasskey = pk));
                    builder.CloseComponent();
                    builder.CloseElement();

                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.CloseElement();
                builder.CloseElement();
            }

            if (!string.IsNullOrEmpty(passkeyError))
            {
                builder.OpenElement(162, "div");
                builder.AddAttribute(163, "class", "field-error mb-3");
                builder.AddAttribute(164, "role", "alert");
                builder.AddContent(165, passkeyError);
                builder.CloseElement();
            }

            builder.AddMarkupContent(166, "<label class=\"field-label visually-hidden\" for=\"passkey-name\">Device name</label>\r\n                    ");
            builder.OpenElement(167, "div");
            builder.AddAttribute(168, "class", "d-flex align-items-center gap-2 flex-wrap");
            builder.OpenElement(169, "input");
            builder.AddAttribute(170, "id", "passkey-name");
            builder.AddAttribute(171, "class", "field-input");
            builder.AddAttribute(172, "style", "max-width:220px; font-size:var(--fs-sm);");
            builder.AddAttribute(173, "placeholder", "Device name (optional)");
            builder.AddAttribute(174, "maxlength", "50");
            builder.AddAttribute(175, "value", BindConverter.FormatValue(newPasskeyName));
            // Bound on change like the display name; RegisterPasskey trims it and sends null for a
            // blank value.
            builder.AddAttribute(176, "onchange", EventCallback.Factory.CreateBinder(this, value => newPasskeyName = value, newPasskeyName));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
            builder.AddMarkupContent(177, "\r\n                        ");
            builder.OpenElement(178, "button");
            builder.AddAttribute(179, "type", "button");
            builder.AddAttribute(180, "class", "btn-accent");
            // Disabled during any passkey call so a second registration cannot start while one is
            // running.
            builder.AddAttribute(181, "disabled", passkeyBusy);
            builder.AddAttribute(182, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RegisterPasskey));
            if (passkeyBusy)
                builder.AddMarkupContent(183, "<span class=\"spinner-border spinner-border-sm me-1\" role=\"status\" aria-hidden=\"true\"></span>");
            builder.AddMarkupContent(184, "<i class=\"bi bi-plus-circle me-1\" aria-hidden=\"true\"></i> Register passkey\r\n                        ");
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The tbody has three states: skeleton rows until loaded, an empty-state row, or one row per
    /// sign-in record.
    /// </summary>
    private void RenderHistoryTab(RenderTreeBuilder builder)
    {
        builder.OpenElement(185, "div");
        builder.OpenElement(186, "div");
        builder.AddAttribute(187, "class", "panel p-0 overflow-hidden");
        builder.OpenElement(188, "table");
        builder.AddAttribute(189, "class", "data-table responsive mb-0");
        builder.AddMarkupContent(190, "<thead><tr><th>Date / Time</th>\r\n                            <th>IP Address</th>\r\n                            <th>User Agent</th></tr></thead>\r\n                    ");
        builder.OpenElement(191, "tbody");
        // aria-busy is removed once loading completes by passing null.
        builder.AddAttribute(192, "aria-busy", historyLoaded ? null : "true");
        if (!historyLoaded)
        {
            // Five placeholder rows of three cells match the table's three columns.
            builder.OpenComponent<SkeletonRows>(193);
            builder.AddComponentParameter(194, "Rows", 5);
            builder.AddComponentParameter(195, "Columns", 3);
            builder.CloseComponent();
        }
        else if (signInHistory.Count == 0)
        {
            builder.AddMarkupContent(196, "<tr><td colspan=\"3\" class=\"text-center py-5\"><i class=\"bi bi-clock-history\" style=\"font-size:2rem;color:var(--text-muted);display:block;margin-bottom:0.5rem;\" aria-hidden=\"true\"></i>\r\n                                    <span class=\"text-muted small\">No sign-in history recorded yet.</span></td></tr>");
        }
        else
        {
            foreach (var record in signInHistory)
            {
                builder.OpenElement(197, "tr");

                builder.OpenElement(198, "td");
                builder.AddAttribute(199, "data-label", "Date / Time");
                builder.OpenElement(200, "time");
                builder.AddAttribute(201, "class", "text-muted small");
                builder.AddAttribute(202, "datetime", record.Timestamp.ToString("o"));
                builder.AddContent(203, DisplayHelpers.Timestamp(record.Timestamp, Clock));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(204, "\r\n                                    ");

                builder.OpenElement(205, "td");
                builder.AddAttribute(206, "data-label", "IP Address");
                builder.OpenElement(207, "span");
                builder.AddAttribute(208, "class", "small");
                builder.AddAttribute(209, "style", "font-family:var(--font-mono);");
                builder.AddContent(210, record.IpAddress);
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(211, "\r\n                                    ");

                builder.OpenElement(212, "td");
                builder.AddAttribute(213, "data-label", "User Agent");
                builder.OpenElement(214, "span");
                builder.AddAttribute(215, "class", "text-muted x-small");
                builder.AddAttribute(216, "style", "word-break:break-all;");
                builder.AddContent(217, record.UserAgent);
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Draws the passkey removal confirmation and whichever deletion stage deleteStep selects; the
    /// two deletion stages never show at once.
    /// </summary>
    private void RenderDialogs(RenderTreeBuilder builder)
    {
        if (pendingRemovePasskey != null)
        {
            builder.OpenComponent<ConfirmDialog>(218);
            builder.AddComponentParameter(219, "Title", "Remove passkey?");
            builder.AddComponentParameter(220, "ConfirmText", "Remove");
            builder.AddComponentParameter(221, "OnConfirm", EventCallback.Factory.Create(this, ConfirmRemovePasskey));
            // Cancelling only clears the pending credential, which closes the dialog without
            // touching the passkey.
            builder.AddComponentParameter(222, "OnCancel", EventCallback.Factory.Create(this, () => pendingRemovePasskey = null));
            builder.AddComponentParameter(223, "Busy", passkeyBusy);
            builder.AddAttribute(224, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(225, "\r\n        This removes the passkey ");
                content.OpenElement(226, "strong");
                // The fragment reads the field when it renders, so the null-conditional keeps a
                // null field from throwing.
                content.AddContent(227, pendingRemovePasskey?.FriendlyName ?? "Passkey");
                content.CloseElement();
                content.AddMarkupContent(228, ". You will not be able to sign in with that device until you register it again.\r\n    ");
            }));
            builder.CloseComponent();
        }

        if (deleteStep == 1)
        {
            builder.OpenComponent<ConfirmDialog>(229);
            builder.AddComponentParameter(230, "Title", "Delete account?");
            builder.AddComponentParameter(231, "ConfirmText", "Send confirmation code");
            // Confirming generates and mails the code; the dialog shows busy while sending is
            // true.
            builder.AddComponentParameter(232, "OnConfirm", EventCallback.Factory.Create(this, SendCode));
            builder.AddComponentParameter(233, "OnCancel", EventCallback.Factory.Create(this, CloseModal));
            builder.AddComponentParameter(234, "Busy", sending);
            builder.AddAttribute(235, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(236, "\r\n        This permanently deletes your account and credentials, and all sites and sensors. It cannot be undone.\r\n        A 6-digit confirmation code will be sent to ");
                content.OpenElement(237, "strong");
                content.AddContent(238, user?.Email);
                content.CloseElement();
                content.AddMarkupContent(239, ".\r\n    ");
            }));
            builder.CloseComponent();
        }

        if (deleteStep == 2)
        {
            // Clicking the backdrop does not close this modal, so an entered code is not lost by
            // accident; closing goes through CloseModal, which also clears the stored code.
            builder.OpenComponent<Modal>(240);
            builder.AddComponentParameter(241, "Title", "Enter Confirmation Code");
            builder.AddComponentParameter(242, "OnClose", EventCallback.Factory.Create(this, CloseModal));
            builder.AddComponentParameter(243, "CloseOnBackdrop", false);
            builder.AddAttribute(244, "ChildContent", (RenderFragment)RenderCodeEntry);
            builder.CloseComponent();
        }
    }

    /// <summary>
    /// Code-entry body of the step 2 modal: where the code was sent, the Development-only code when
    /// present, the six-character input and the Cancel and Delete buttons.
    /// </summary>
    private void RenderCodeEntry(RenderTreeBuilder content)
    {
        content.OpenElement(245, "div");
        content.AddAttribute(246, "class", "mb-3 p-3");
        content.AddAttribute(247, "style", "background:color-mix(in srgb, var(--success) 7%, transparent); border:1px solid color-mix(in srgb, var(--success) 20%, transparent); border-radius:var(--radius);");
        content.AddAttribute(248, "role", "status");
        content.OpenElement(249, "div");
        content.AddAttribute(250, "class", "d-flex align-items-center gap-2 mb-1");
        content.AddMarkupContent(251, "<i class=\"bi bi-envelope-check\" style=\"color:var(--success);\" aria-hidden=\"true\"></i>\r\n                ");
        content.OpenElement(252, "span");
        content.AddAttribute(253, "class", "small");
        content.AddAttribute(254, "style", "color:var(--success);");
        content.AddContent(255, "Code sent to ");
        content.AddContent(256, user?.Email);
        content.CloseElement();
        content.CloseElement();
        // Empty outside Development, so this block only appears there.
        if (!string.IsNullOrEmpty(devCode))
        {
            content.OpenElement(257, "div");
            content.AddAttribute(258, "class", "x-small text-muted mt-1");
            content.AddContent(259, "Dev mode code: ");
            content.OpenElement(260, "strong");
            content.AddAttribute(261, "style", "color:var(--text-primary); letter-spacing:0.15em;");
            content.AddContent(262, devCode);
            content.CloseElement();
            content.CloseElement();
        }
        content.CloseElement();
        content.AddMarkupContent(263, "\r\n        ");

        content.OpenElement(264, "div");
        content.AddAttribute(265, "class", "mb-2");
        content.AddMarkupContent(266, "<label class=\"field-label\" for=\"delete-code\">6-digit confirmation code <span class=\"text-accent\" aria-hidden=\"true\">*</span></label>\r\n            ");
        content.OpenElement(267, "input");
        content.AddAttribute(268, "id", "delete-code");
        content.AddAttribute(269, "class", "field-input text-center");
        content.AddAttribute(270, "style", "font-size:1.25rem; letter-spacing:0.3em; font-weight:700;");
        content.AddAttribute(271, "maxlength", "6");
        content.AddAttribute(272, "placeholder", "000000");
        content.AddAttribute(273, "inputmode", "numeric");
        content.AddAttribute(274, "autocomplete", "one-time-code");
        content.AddAttribute(275, "required");
        content.AddAttribute(276, "aria-required", "true");
        content.AddAttribute(277, "aria-invalid", string.IsNullOrEmpty(codeError) ? null : "true");
        content.AddAttribute(278, "aria-describedby", string.IsNullOrEmpty(codeError) ? null : "delete-code-error");
        content.AddAttribute(279, "value", BindConverter.FormatValue(enteredCode));
        // Bound on input rather than change so the Delete button enables as soon as the sixth
        // character is typed.
        content.AddAttribute(280, "oninput", EventCallback.Factory.CreateBinder(this, value => enteredCode = value, enteredCode));
        content.SetUpdatesAttributeName("value");
        content.CloseElement();
        if (!string.IsNullOrEmpty(codeError))
        {
            content.OpenElement(281, "div");
            content.AddAttribute(282, "class", "field-error");
            content.AddAttribute(283, "id", "delete-code-error");
            content.AddAttribute(284, "role", "alert");
            content.AddContent(285, codeError);
            content.CloseElement();
        }
        content.CloseElement();
        content.AddMarkupContent(286, "\r\n        ");

        content.OpenElement(287, "div");
        content.AddAttribute(288, "class", "modal-footer");
        content.OpenElement(289, "button");
        content.AddAttribute(290, "type", "button");
        content.AddAttribute(291, "class", "btn-ghost");
        content.AddAttribute(292, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseModal));
        content.AddContent(293, "Cancel");
        content.CloseElement();
        content.AddMarkupContent(294, "\r\n            ");
        content.OpenElement(295, "button");
        content.AddAttribute(296, "type", "button");
        content.AddAttribute(297, "class", "btn-danger");
        content.AddAttribute(298, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ConfirmDelete));
        // Enabled only at exactly six characters while not deleting; "12345" keeps it disabled,
        // and only length is checked, not digits.
        content.AddAttribute(299, "disabled", deleting || enteredCode.Length != 6);
        if (deleting)
            content.AddMarkupContent(300, "<span class=\"spinner-border spinner-border-sm me-1\" role=\"status\" aria-hidden=\"true\"></span>");
        content.AddMarkupContent(301, "                Delete Account\r\n            ");
        content.CloseElement();
        content.CloseElement();
    }

    /// <summary>
    /// Runs before OnInitializedAsync; the loader gets a name, the logger, a dispatcher that runs
    /// each update on the renderer's context and then re-renders, and UiErrors.Report for failures.
    /// </summary>
    protected override void OnInitialized() => sections = new SectionLoader(
        "MyAccount", Log,
        a => InvokeAsync(() => { a(); StateHasChanged(); }),
        UiErrors.Report);

    /// <summary>
    /// Reads the NameIdentifier claim and looks the user up; with no claim or no match, user stays
    /// null and the page keeps its loading header.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        var authState = await AuthStateProvider.GetAuthenticationStateAsync();
        var id = authState.User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        if (id != null)
        {
            user = await UserManager.FindByIdAsync(id);
            // Seeds the name field with the stored name, or empty when none is set.
            if (user is not null)
                editName = user.Name ?? "";
        }
    }

    /// <summary>
    /// The security tab reloads passkeys on every visit, while history loads only on the first
    /// visit, guarded by historyLoaded.
    /// </summary>
    private async Task SetTab(string key)
    {
        activeTab = key;
        if (key == "security") await LoadPasskeys();
        if (key == "history" && !historyLoaded) await LoadHistory();
    }

    /// <summary>
    /// Copies the ID into a local so the fetch delegate does not read the user field later; the
    /// delegates handed to the loader fetch the records, store them, and set historyLoaded, which
    /// swaps the skeleton rows for the data.
    /// </summary>
    private async Task LoadHistory()
    {
        if (user == null) return;
        var userId = user.Id;
        await sections.Section(
            "history", () => SensorDataService.GetSignInHistoryAsync(userId),
            h => signInHistory = h, () => historyLoaded = true);
    }

    /// <summary>
    /// Uses a short-lived context from the factory rather than one held by the component, disposed
    /// at the end of the method; the user's credentials are listed newest registration first.
    /// </summary>
    private async Task LoadPasskeys()
    {
        if (user == null) return;
        await using var db = await DbFactory.CreateDbContextAsync();
        passkeys = await db.UserCredentials
            .Where(c => c.UserId == user.Id)
            .OrderByDescending(c => c.RegTime)
            .ToListAsync();
    }

    /// <summary>
    /// Calls the browser's passkeyRegisterFlow with an optional device name; "ok" means success,
    /// anything else is error text to show.
    /// </summary>
    private async Task RegisterPasskey()
    {
        if (user == null) return;
        passkeyBusy = true;
        passkeyError = null;
        try
        {
            // A blank or whitespace-only name is sent as null; "  Laptop " is sent as "Laptop".
            var name = string.IsNullOrWhiteSpace(newPasskeyName) ? null : newPasskeyName.Trim();
            var result = await JS.InvokeAsync<string>("passkeyRegisterFlow", name);
            if (result == "ok")
            {
                newPasskeyName = "";
                await LoadPasskeys();
                UiErrors.Notify("Passkey registered");
            }
            else
            {
                // Any result containing "NotAllowed", such as a cancelled browser prompt, becomes
                // "Registration was cancelled."; other text is shown as returned, and a null
                // result gives the generic message.
                passkeyError = result?.Contains("NotAllowed") == true
                    ? "Registration was cancelled." : result ?? "Passkey registration failed.";
            }
        }
        catch (Exception ex)
        {
            // Thrown interop errors get the same NotAllowed mapping, with the generic message
            // otherwise, so raw exception text is not shown.
            passkeyError = ex.Message.Contains("NotAllowed")
                ? "Registration was cancelled." : "Passkey registration failed.";
        }
        finally { passkeyBusy = false; }
    }

    /// <summary>
    /// Deletes the marked credential through the browser's passkeyDelete by its Id, which reports
    /// success as a bool, then reloads the list.
    /// </summary>
    private async Task ConfirmRemovePasskey()
    {
        if (pendingRemovePasskey is null) return;
        passkeyBusy = true;
        passkeyError = null;
        try
        {
            var ok = await JS.InvokeAsync<bool>("passkeyDelete", pendingRemovePasskey.Id);
            if (ok) { await LoadPasskeys(); UiErrors.Notify("Passkey removed"); }
            else    passkeyError = "Could not remove passkey.";
        }
        catch { passkeyError = "Could not remove passkey."; }
        finally { passkeyBusy = false; pendingRemovePasskey = null; }
    }

    /// <summary>
    /// A blank name is stored as null and others are trimmed; on success a forced full reload
    /// refreshes every part of the page that shows the name, and on failure the error descriptions
    /// are joined with spaces.
    /// </summary>
    private async Task SaveName()
    {
        if (user == null) return;
        nameError = null; nameSuccess = null;
        user.Name = string.IsNullOrWhiteSpace(editName) ? null : editName.Trim();
        var result = await UserManager.UpdateAsync(user);
        if (result.Succeeded)
            // Reload to refresh CascadingAuthenticationState
            Nav.NavigateTo(Nav.Uri, forceLoad: true);
        else
            nameError = string.Join(" ", result.Errors.Select(e => e.Description));
    }

    /// <summary>
    /// Moves the flow to the confirm-and-send dialog.
    /// </summary>
    private void OpenDeleteStep1() => deleteStep = 1;

    /// <summary>
    /// Resets every step 2 field and asks DeletionCodeStore to clear the user's code, so cancelling
    /// leaves no code pending.
    /// </summary>
    private void CloseModal()
    {
        deleteStep = 0;
        enteredCode = ""; devCode = ""; codeError = "";
        if (user != null) DeletionCodeStore.ClearCode(user.Id);
    }

    /// <summary>
    /// Generates the code for this user ID and mails it to the account email; step 2 opens when
    /// mailing worked or a Development code is shown, and otherwise an error appears and the flow
    /// stays on step 1.
    /// </summary>
    private async Task SendCode()
    {
        if (user == null) return;
        sending = true;
        var code = DeletionCodeStore.GenerateCode(user.Id);
        var mailed = await DeletionCodeStore.MailCodeAsync(user.Email, code);
        // The code is shown on the page only in Development.
        devCode = Env.IsDevelopment() ? code : "";
        sending = false;
        // In production with a failed mailing, mailed is false and devCode is empty, so the error
        // branch runs.
        if (mailed || devCode != "") deleteStep = 2;
        else UiErrors.Error("The confirmation code could not be mailed. Please try again later.");
    }

    /// <summary>
    /// Repeats the length check because the handler can run without the button's disabled state,
    /// then validates the code against the store before deleting anything.
    /// </summary>
    private async Task ConfirmDelete()
    {
        if (user == null || enteredCode.Length != 6) return;
        deleting = true;
        codeError = "";

        // On a wrong or expired code the modal stays open with an error and the button is
        // re-enabled for another try.
        if (!DeletionCodeStore.ValidateCode(user.Id, enteredCode))
        {
            codeError = "Invalid or expired code. Please try again.";
            deleting = false;
            return;
        }

        // deleting is left true here because the page is about to sign out and navigate away.
        await SensorDataService.DeleteAccountAsync(user, UserManager);
        // Only an HTTP response can clear the sign-in cookie, which this circuit has none of: the
        // shell's sign-out form is posted, and it lands on the sign-in page.
        await JS.InvokeVoidAsync("cyrerixUi.signOut");
    }

    /// <summary>
    /// Releases the section loader created in OnInitialized.
    /// </summary>
    public void Dispose()
    {
        sections.Dispose();
    }

    /// <summary>
    /// Supplies the InteractiveServer render mode through an attribute so the class above can
    /// declare it with [MyAccount.InteractiveServerRenderMode].
    /// </summary>
    private sealed class InteractiveServerRenderModeAttribute : RenderModeAttribute
    {
        public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
    }
}

/*
 * Renders the organisation members page: a member table with add and remove actions, and a panel
 * to view or change the organisation's time zone. Rendering is written straight into a
 * RenderTreeBuilder, and what it shows is driven by the private fields, which the load, add,
 * remove and save handlers change. After the first render the page reads the signed-in user and
 * tenant from the authentication state, then loads the time zone and the member list in parallel
 * through a SectionLoader. The member list fills in myRole, and myRole decides whether the add,
 * remove and time zone editing controls appear. Adding or removing a member reloads only the
 * members section, and saving a time zone refreshes the tenant clock used for the displayed times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Cyrerix.Components.Layout;
using Cyrerix.Components.Shared;
using Cyrerix.Models;
using Cyrerix.Services;

namespace Cyrerix.Components.Pages
{
    [Authorize]
    [Microsoft.AspNetCore.Components.Layout(typeof(AccountLayout))]
    [Route("/account/members")]
    [AccountMembers.InteractiveServerMode]
    public class AccountMembers : ComponentBase, IDisposable
    {
        [Inject] private ILogger<AccountMembers>       Log         { get; set; } = default!;
        [Inject] private UiErrors         UiErrors    { get; set; } = default!;
        [Inject] private IJSRuntime       JS          { get; set; } = default!;
        [Inject] private SensorDataService       SensorDataService    { get; set; } = default!;
        [Inject] private UserManager<ApplicationUser> UserManager { get; set; } = default!;
        [Inject] private TenantAccess Access { get; set; } = default!;
        [Inject] private TenantTimeZones TimeZones { get; set; } = default!;
        [Inject] private TenantClock     Clock      { get; set; } = default!;
        [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = default!;

        /// <summary>
        /// Id of the signed-in user, read from the NameIdentifier claim after the first render; it
        /// stays empty until then, and it is compared against member rows to find the caller's own
        /// row.
        /// </summary>
        private string userId = "";
        /// <summary>
        /// Tenant id parsed from the tenant_id claim; it stays 0 until the first render, and it
        /// falls back to 0 when the claim is missing or not a number.
        /// </summary>
        private int    tenantId;
        private List<TenantMemberView> members = new();

        // Sections load independently — see SectionLoader.
        private SectionLoader sections = default!;
        /// <summary>
        /// False until the members section has finished; the table shows skeleton rows and the
        /// member count is hidden while this is false.
        /// </summary>
        private bool   membersLoaded;
        private bool   timeZoneLoaded;

        // Add member modal
        private string      newName     = "";
        private string      newEmail    = "";
        private string      newPassword = "";
        private TenantRole   newRole     = TenantRole.Viewer;
        /// <summary>
        /// Role of the signed-in user within the tenant, taken from their own row in the member
        /// list; it is null before loading and when the user is not in the list, and both
        /// permission checks pass it to the service as is.
        /// </summary>
        private TenantRole?  myRole       = null;
        private bool    showAddMemberModal;
        private string? addError;
        private string? addSuccess;
        private bool    addBusy;

        // Remove confirmation
        private string? removeError;
        /// <summary>
        /// While non-null, the remove confirmation dialog is shown for this member; the row's
        /// remove button sets it, and cancel or the end of ConfirmRemoveMember clears it.
        /// </summary>
        private TenantMemberView? pendingRemoveMember;
        private bool    removeBusy;

        // Time zone
        private string  editTimeZone = "";
        private string? timeZoneError;
        private bool    timeZoneSaved;

        /// <summary>
        /// Every frame gets a fixed sequence number tied to its place in this method, and the diff
        /// matches frames between renders by those numbers; keep each number constant for its call
        /// site, and give new calls numbers that are not used elsewhere.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<PageTitle>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddMarkupContent(2, "Members — Cyrerix")));
            builder.CloseComponent();

            builder.OpenComponent<Breadcrumb>(4);
            builder.AddComponentParameter(5, "Items", new List<BreadcrumbItem>
            {
                new BreadcrumbItem("Dashboard", "/"),
                new BreadcrumbItem("My Account", "/account"),
                new BreadcrumbItem("Members", (string?)null),
            });
            builder.CloseComponent();

            builder.AddMarkupContent(7, "<div class=\"mb-4\"><h4 class=\"page-title mb-1\">Members</h4>\n    <p class=\"text-muted mb-0\">Who has access to this organisation, and the time zone it runs in</p></div>\n\n");

            // Members header
            builder.OpenElement(8, "div");
            builder.AddAttribute(9, "class", "section-head");
            builder.AddMarkupContent(10, "<h5 class=\"section-title\">Members</h5>\n    ");
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "d-flex align-items-center gap-2");
            if (membersLoaded)
            {
                builder.OpenElement(13, "span");
                builder.AddAttribute(14, "class", "text-muted x-small");
                builder.AddContent(15, members.Count);
                builder.AddContent(16, " member");
                // Pluralises the count label: 1 gives "1 member", while 0 or 3 give "0 members"
                // and "3 members".
                builder.AddContent(17, members.Count == 1 ? "" : "s");
                builder.CloseElement();
            }
            if (CanManageMembers)
            {
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "type", "button");
                builder.AddAttribute(20, "class", "btn-accent");
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenAddMemberModal));
                builder.AddMarkupContent(22, "<i class=\"bi bi-person-plus me-1\" aria-hidden=\"true\"></i>Add member");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Members table
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "panel p-0 overflow-hidden mb-4");
            builder.OpenElement(26, "table");
            builder.AddAttribute(27, "class", "data-table responsive mb-0");
            builder.AddMarkupContent(28, "<thead><tr><th>Name / Email</th>\n                <th>Role</th>\n                <th>Status</th>\n                <th>Joined</th>\n                <th><span class=\"visually-hidden\">Actions</span></th></tr></thead>\n        ");
            builder.OpenElement(29, "tbody");
            // A null value leaves the attribute out, so aria-busy="true" is present only while the
            // rows are still loading.
            builder.AddAttribute(30, "aria-busy", membersLoaded ? null : "true");
            if (!membersLoaded)
            {
                builder.OpenComponent<SkeletonRows>(31);
                builder.AddComponentParameter(32, "Rows", 3);
                builder.AddComponentParameter(33, "Columns", 5);
                builder.CloseComponent();
            }
            else if (members.Count == 0)
            {
                builder.AddMarkupContent(34, "<tr><td colspan=\"5\" class=\"text-center py-4 text-muted small\">No members found.</td></tr>");
            }
            else
            {
                foreach (var m in members)
                {
                    // A member with a blank name is labelled by email, and that label is reused
                    // for the remove button text.
                    var label = string.IsNullOrWhiteSpace(m.Name) ? m.Email : m.Name;
                    builder.OpenElement(35, "tr");

                    builder.OpenElement(36, "td");
                    builder.AddAttribute(37, "data-label", "Name / Email");
                    builder.OpenElement(38, "div");
                    builder.OpenElement(39, "div");
                    builder.AddAttribute(40, "style", "font-size:var(--fs-base); color:var(--text-primary); font-weight:500;");
                    builder.AddContent(41, label);
                    builder.CloseElement();
                    // The email line is shown only under a real name, since a nameless row already
                    // shows the email as its label.
                    if (!string.IsNullOrWhiteSpace(m.Name))
                    {
                        builder.OpenElement(42, "div");
                        builder.AddAttribute(43, "class", "text-muted x-small");
                        builder.AddContent(44, m.Email);
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                    builder.CloseElement();

                    builder.OpenElement(46, "td");
                    builder.AddAttribute(47, "data-label", "Role");
                    builder.AddAttribute(48, "class", "text-muted x-small");
                    builder.AddContent(49, m.Role.ToString());
                    builder.CloseElement();

                    builder.OpenElement(51, "td");
                    builder.AddAttribute(52, "data-label", "Status");
                    builder.AddAttribute(53, "class", "text-muted x-small");
                    builder.AddContent(54, m.IsVerified ? "Verified" : "Unverified");
                    builder.CloseElement();

                    builder.OpenElement(56, "td");
                    builder.AddAttribute(57, "data-label", "Joined");
                    builder.AddAttribute(58, "class", "text-muted x-small");
                    // Only the date part is shown, after the join time has gone through
                    // ToTenantTime with the page's tenant clock.
                    builder.AddContent(59, m.JoinedAt.ToTenantTime(Clock).ToString("yyyy-MM-dd"));
                    builder.CloseElement();

                    builder.OpenElement(61, "td");
                    builder.AddAttribute(62, "class", "text-end");
                    // The remove button appears only when CanRemove allows it; the caller's own
                    // row never gets one.
                    if (CanRemove(m))
                    {
                        builder.OpenComponent<IconButton>(63);
                        builder.AddComponentParameter(64, "Icon", "bi-person-dash");
                        builder.AddComponentParameter(65, "Danger", true);
                        builder.AddComponentParameter(66, "Label", "Remove member " + label);
                        builder.AddComponentParameter(67, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => { pendingRemoveMember = m; }));
                        builder.CloseComponent();
                    }
                    builder.CloseElement();

                    builder.CloseElement();
                }
            }
            builder.CloseElement();
            builder.CloseElement();
            // Remove failures are shown below the table and not inside the dialog, because
            // ConfirmRemoveMember always clears pendingRemoveMember, which closes the dialog.
            if (!string.IsNullOrEmpty(removeError))
            {
                builder.OpenElement(68, "div");
                builder.AddAttribute(69, "class", "field-error px-3 pb-3");
                builder.AddAttribute(70, "role", "alert");
                builder.AddContent(71, removeError);
                builder.CloseElement();
            }
            builder.CloseElement();

            // Time zone panel
            builder.OpenElement(73, "div");
            builder.AddAttribute(74, "class", "panel mb-4");
            builder.AddMarkupContent(75, "<h5 class=\"panel-title mb-1\">Time zone</h5>\n    ");
            builder.AddMarkupContent(76, "<div class=\"text-muted mb-3\" style=\"font-size:var(--fs-sm);\" id=\"org-timezone-help\">\n        Timestamps are shown and rule time conditions (time of day, day of week, date ranges) are evaluated in this zone.\n        Stored data is always UTC.\n    </div>");
            // The editor also waits for the members load, because CanManageMembers depends on
            // myRole and would otherwise show the read-only view briefly before switching.
            if (!timeZoneLoaded || !membersLoaded)
            {
                builder.OpenComponent<SkeletonBlock>(77);
                builder.AddComponentParameter(78, "Width", "min(420px, 100%)");
                builder.AddComponentParameter(79, "Height", "2rem");
                builder.AddComponentParameter(80, "Label", "Loading the time zone…");
                builder.CloseComponent();
            }
            else if (CanManageMembers)
            {
                builder.AddMarkupContent(81, "<label class=\"field-label visually-hidden\" for=\"org-timezone\">Time zone</label>\n        ");
                builder.OpenElement(82, "div");
                builder.AddAttribute(83, "class", "d-flex gap-2 align-items-center flex-wrap");
                builder.OpenElement(84, "select");
                builder.AddAttribute(85, "id", "org-timezone");
                builder.AddAttribute(86, "class", "field-input");
                builder.AddAttribute(87, "style", "max-width:420px;");
                builder.AddAttribute(88, "aria-describedby", "org-timezone-help");
                builder.AddAttribute(89, "value", BindConverter.FormatValue(editTimeZone));
                // The binder writes the selected option back into editTimeZone on change, turning
                // a null into an empty string; nothing is saved until the Save button runs
                // SaveTimeZone.
                builder.AddAttribute(90, "onchange", EventCallback.Factory.CreateBinder(this, value => editTimeZone = value ?? "", editTimeZone));
                builder.SetUpdatesAttributeName("value");
                builder.OpenElement(91, "option");
                // The UTC entry gets a value attribute with no value, and it corresponds to the
                // empty editTimeZone, which the read-only branch below also displays as UTC.
                builder.AddAttribute(92, "value");
                builder.AddContent(93, "UTC");
                builder.CloseElement();
                // The list of zone ids and labels comes from the static TenantTimeZones.Choices;
                // whatever id is picked is checked by UpdateTenantTimeZoneAsync, and an
                // ArgumentException from it becomes timeZoneError.
                foreach (var (zoneId, zoneLabel) in TenantTimeZones.Choices())
                {
                    builder.OpenElement(94, "option");
                    builder.AddAttribute(95, "value", zoneId);
                    builder.AddContent(96, zoneLabel);
                    builder.CloseElement();
                }
                builder.CloseElement();
                builder.OpenElement(98, "button");
                builder.AddAttribute(99, "type", "button");
                builder.AddAttribute(100, "class", "btn-accent");
                builder.AddAttribute(101, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveTimeZone));
                builder.AddContent(102, "Save");
                builder.CloseElement();
                if (timeZoneSaved)
                {
                    builder.AddMarkupContent(103, "<span style=\"color:var(--success); font-size:var(--fs-sm);\" role=\"status\"><i class=\"bi bi-check-circle me-1\" aria-hidden=\"true\"></i>Saved</span>");
                }
                builder.CloseElement();
                if (timeZoneError != null)
                {
                    builder.OpenElement(104, "div");
                    builder.AddAttribute(105, "class", "field-error mt-2");
                    builder.AddAttribute(106, "role", "alert");
                    builder.AddContent(107, timeZoneError);
                    builder.CloseElement();
                }
            }
            else
            {
                builder.OpenElement(108, "div");
                builder.AddAttribute(109, "style", "font-size:var(--fs-base);");
                // Users who cannot manage members only see the stored zone id, and an empty id is
                // shown as UTC.
                builder.AddContent(110, string.IsNullOrEmpty(editTimeZone) ? "UTC" : editTimeZone);
                builder.CloseElement();
            }
            builder.OpenElement(111, "div");
            builder.AddAttribute(112, "class", "text-muted mt-2");
            builder.AddAttribute(113, "style", "font-size:var(--fs-xs);");
            builder.AddContent(114, "Current time in this zone: ");
            // Clock.Now is read on each render; SaveTimeZone calls Clock.Refresh, so the line
            // below the picker follows a newly saved zone.
            builder.AddContent(115, Clock.Now.ToString("yyyy-MM-dd HH:mm"));
            builder.CloseElement();
            builder.CloseElement();

            // Add member modal
            if (showAddMemberModal)
            {
                builder.OpenComponent<Modal>(116);
                builder.AddComponentParameter(117, "Title", "Add Member");
                builder.AddComponentParameter(118, "OnClose", EventCallback.Factory.Create(this, CloseAddMemberModal));
                // The modal body is a lambda that reads the form fields when it runs, so every
                // re-render of the page shows the current name, email, role, password and
                // messages.
                builder.AddAttribute(119, "ChildContent", (RenderFragment)(content =>
                {
                    content.OpenElement(120, "div");
                    content.AddAttribute(121, "class", "row g-3 mb-3");

                    content.OpenElement(122, "div");
                    content.AddAttribute(123, "class", "col-12");
                    content.AddMarkupContent(124, "<label class=\"field-label\" for=\"member-name\">Name <span class=\"text-muted\">(optional)</span></label>\n                ");
                    content.OpenElement(125, "input");
                    content.AddAttribute(126, "id", "member-name");
                    content.AddAttribute(127, "class", "field-input");
                    content.AddAttribute(128, "placeholder", "e.g. Jane Smith");
                    content.AddAttribute(129, "maxlength", "100");
                    content.AddAttribute(130, "value", BindConverter.FormatValue(newName));
                    content.AddAttribute(131, "onchange", EventCallback.Factory.CreateBinder(this, value => newName = value ?? "", newName));
                    content.SetUpdatesAttributeName("value");
                    content.CloseElement();
                    content.CloseElement();

                    content.OpenElement(133, "div");
                    content.AddAttribute(134, "class", "col-12");
                    content.AddMarkupContent(135, "<label class=\"field-label\" for=\"member-email\">Email <span class=\"text-accent\" aria-hidden=\"true\">*</span></label>\n                ");
                    content.OpenElement(136, "input");
                    content.AddAttribute(137, "id", "member-email");
                    content.AddAttribute(138, "class", "field-input");
                    content.AddAttribute(139, "placeholder", "jane@example.com");
                    content.AddAttribute(140, "maxlength", "200");
                    content.AddAttribute(141, "type", "email");
                    content.AddAttribute(142, "required");
                    content.AddAttribute(143, "aria-required", "true");
                    // aria-invalid and aria-describedby are added only while addError is set, and
                    // they point to the element with id member-add-error that is rendered further
                    // down.
                    content.AddAttribute(144, "aria-invalid", string.IsNullOrEmpty(addError) ? null : "true");
                    content.AddAttribute(145, "aria-describedby", string.IsNullOrEmpty(addError) ? null : "member-add-error");
                    content.AddAttribute(146, "value", BindConverter.FormatValue(newEmail));
                    content.AddAttribute(147, "onchange", EventCallback.Factory.CreateBinder(this, value => newEmail = value ?? "", newEmail));
                    content.SetUpdatesAttributeName("value");
                    content.CloseElement();
                    content.CloseElement();

                    content.OpenElement(149, "div");
                    content.AddAttribute(150, "class", "col-12");
                    content.AddMarkupContent(151, "<label class=\"field-label\" for=\"member-role\">Role</label>\n                ");
                    content.OpenElement(152, "select");
                    content.AddAttribute(153, "id", "member-role");
                    content.AddAttribute(154, "class", "field-input");
                    content.AddAttribute(155, "value", BindConverter.FormatValue(newRole));
                    content.AddAttribute(156, "onchange", EventCallback.Factory.CreateBinder<TenantRole>(this, value => newRole = value, newRole));
                    content.SetUpdatesAttributeName("value");
                    content.OpenElement(157, "option");
                    content.AddAttribute(158, "value", TenantRole.Viewer);
                    content.AddContent(159, "Viewer");
                    content.CloseElement();
                    content.OpenElement(161, "option");
                    content.AddAttribute(162, "value", TenantRole.Admin);
                    content.AddContent(163, "Admin");
                    content.CloseElement();
                    content.CloseElement();
                    content.CloseElement();

                    content.CloseElement();

                    content.OpenElement(165, "div");
                    content.AddAttribute(166, "class", "mb-2");
                    content.AddMarkupContent(167, "<label class=\"field-label\" for=\"member-password\">Generated Password</label>\n            ");
                    content.OpenElement(168, "div");
                    content.AddAttribute(169, "class", "d-flex gap-2 align-items-center");
                    content.OpenElement(170, "input");
                    content.AddAttribute(171, "id", "member-password");
                    content.AddAttribute(172, "class", "field-input");
                    content.AddAttribute(173, "style", "font-family:var(--font-mono); letter-spacing:0.04em;");
                    // The password box is filled one way and is read-only; it changes only through
                    // RegeneratePassword, a successful add, or the first members load.
                    content.AddAttribute(174, "value", newPassword);
                    content.AddAttribute(175, "readonly");
                    content.AddAttribute(176, "aria-describedby", "member-password-help");
                    content.CloseElement();
                    content.OpenComponent<IconButton>(178);
                    content.AddComponentParameter(179, "Icon", "bi-arrow-clockwise");
                    content.AddComponentParameter(180, "Label", "Regenerate password");
                    content.AddComponentParameter(181, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RegeneratePassword));
                    content.CloseComponent();
                    content.OpenComponent<IconButton>(183);
                    content.AddComponentParameter(184, "Icon", "bi-clipboard");
                    content.AddComponentParameter(185, "Label", "Copy password");
                    // The lambda passes the password value at the moment of the click, so the copy
                    // follows a regenerate that happened after the last render.
                    content.AddComponentParameter(186, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => CopyText(newPassword)));
                    content.CloseComponent();
                    content.CloseElement();
                    content.AddMarkupContent(188, "<div class=\"field-help\" id=\"member-password-help\">Share this password with the new member. It will not be shown again.</div>");
                    content.CloseElement();

                    if (!string.IsNullOrEmpty(addError))
                    {
                        content.OpenElement(189, "div");
                        content.AddAttribute(190, "class", "field-error mb-2");
                        content.AddAttribute(191, "id", "member-add-error");
                        content.AddAttribute(192, "role", "alert");
                        content.AddContent(193, addError);
                        content.CloseElement();
                    }
                    if (!string.IsNullOrEmpty(addSuccess))
                    {
                        content.OpenElement(194, "div");
                        content.AddAttribute(195, "class", "text-success small mb-2");
                        content.AddAttribute(196, "role", "status");
                        content.AddContent(197, addSuccess);
                        content.CloseElement();
                    }

                    content.OpenElement(198, "div");
                    content.AddAttribute(199, "class", "modal-footer");
                    content.OpenElement(200, "button");
                    content.AddAttribute(201, "type", "button");
                    content.AddAttribute(202, "class", "btn-ghost");
                    content.AddAttribute(203, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAddMemberModal));
                    content.AddContent(204, "Cancel");
                    content.CloseElement();
                    content.OpenElement(206, "button");
                    content.AddAttribute(207, "type", "button");
                    content.AddAttribute(208, "class", "btn-accent");
                    // The submit button is disabled while a request is running or the email is
                    // blank; AddMember checks the blank email again on its own side.
                    content.AddAttribute(209, "disabled", addBusy || string.IsNullOrWhiteSpace(newEmail));
                    content.AddAttribute(210, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AddMember));
                    if (addBusy)
                    {
                        content.AddMarkupContent(211, "<span class=\"spinner-border spinner-border-sm me-1\" role=\"status\" aria-hidden=\"true\"></span>");
                    }
                    content.AddMarkupContent(212, "<i class=\"bi bi-person-plus me-1\" aria-hidden=\"true\"></i>Add Member");
                    content.CloseElement();
                    content.CloseElement();
                }));
                builder.CloseComponent();
            }

            // Remove confirmation
            if (pendingRemoveMember != null)
            {
                // Uses the same name-or-email fallback as the table so the dialog names the member
                // in the same way.
                var removeName = string.IsNullOrWhiteSpace(pendingRemoveMember.Name) ? pendingRemoveMember.Email : pendingRemoveMember.Name;
                builder.OpenComponent<ConfirmDialog>(213);
                builder.AddComponentParameter(214, "Title", "Remove member?");
                builder.AddComponentParameter(215, "ConfirmText", "Remove");
                builder.AddComponentParameter(216, "OnConfirm", EventCallback.Factory.Create(this, ConfirmRemoveMember));
                // Cancelling only clears the pending member, which closes the dialog on the next
                // render without calling the service.
                builder.AddComponentParameter(217, "OnCancel", EventCallback.Factory.Create(this, () => { pendingRemoveMember = null; }));
                // Busy is true while RemoveTenantMemberAsync is running, and is handed to the
                // dialog for that time.
                builder.AddComponentParameter(218, "Busy", removeBusy);
                builder.AddAttribute(219, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddMarkupContent(220, "\n        This removes ");
                    content.OpenElement(221, "strong");
                    content.AddContent(222, removeName);
                    content.CloseElement();
                    content.AddMarkupContent(223, " from the organisation. They will no longer be able to sign in to it.\n    ");
                }));
                builder.CloseComponent();
            }
        }

        /// <summary>
        /// Delegates to the service with the current myRole, so before the members load, and for
        /// users missing from the list, it is evaluated with a null role.
        /// </summary>
        private bool CanManageMembers => SensorDataService.CanManageMembers(myRole);

        /// <summary>
        /// A member can be removed when the row is not the caller's own and the service check
        /// returns null; any non-null result from CheckCanRemoveMember hides the button.
        /// </summary>
        private bool CanRemove(TenantMemberView m) =>
            m.UserId != userId
            && SensorDataService.CheckCanRemoveMember(myRole, m.Role) is null;

        protected override void OnInitialized()
        {
            // The loader gets a component name for logs, the logger, an apply callback that runs
            // the given action on the renderer's dispatcher and then calls StateHasChanged, and
            // UiErrors.Report.
            sections = new SectionLoader("AccountMembers", Log,
                a => InvokeAsync(() => { a(); StateHasChanged(); }), UiErrors.Report);
        }

        /// <summary>
        /// Disposes the SectionLoader created in OnInitialized; since it is created there, sections
        /// is set before Dispose can be reached.
        /// </summary>
        public void Dispose() => sections.Dispose();

        /// <summary>
        /// Loading begins after the first render so that the skeletons show first;
        /// OnAfterRenderAsync does not re-render the page on its own, so loaded data reaches the
        /// screen through the apply callback given to SectionLoader.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!firstRender) return;
            var state = await AuthStateProvider.GetAuthenticationStateAsync();
            userId = state.User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "";
            // A claim value of "42" gives tenant 42; a missing value or "abc" makes TryParse fail
            // and gives 0.
            tenantId = int.TryParse(state.User.FindFirst("tenant_id")?.Value, out var tid) ? tid : 0;

            await Load();
        }

        /// <summary>
        /// Starts a new load round, then runs the time zone and members sections together and logs
        /// one summary once both have finished.
        /// </summary>
        private async Task Load()
        {
            sections.Begin();
            // The tenant id is copied into a local so that the fetch lambdas capture the value
            // used at the start of this load.
            var tid = tenantId;
            // Each Section call is passed a fetch, a step that applies the result to fields, and a
            // step that sets the matching loaded flag.
            await sections.WhenAll(
                sections.Section("timezone",
                    () => SensorDataService.GetTenantTimeZoneIdAsync(tid),
                    z => editTimeZone = z ?? "",
                    () => timeZoneLoaded = true),
                LoadMembers());
            sections.LogSummary("loaded", tid);
        }

        /// <summary>
        /// Also called after a successful add or remove, so those actions refetch just the member
        /// list and recompute myRole.
        /// </summary>
        private Task LoadMembers()
        {
            var uid = userId;
            var tid = tenantId;
            return sections.Section("members",
                () => SensorDataService.GetTenantMembersAsync(tid),
                m =>
                {
                    members = m;
                    // myRole comes from the caller's own row in the fresh list, so a change to the
                    // caller's role or membership shows up after any reload.
                    myRole = m.FirstOrDefault(x => x.UserId == uid)?.Role;

                    // A password is generated only when none exists yet, so reloads after a remove
                    // keep the one already shown in the modal.
                    if (string.IsNullOrEmpty(newPassword))
                        newPassword = GeneratePassword();
                },
                () => membersLoaded = true);
        }

        private async Task SaveTimeZone()
        {
            // When RequireEditAsync returns false the method returns without touching the error or
            // saved flags.
            if (!await Access.RequireEditAsync("AccountMembers.SaveTimeZone")) return;
            timeZoneError = null;
            timeZoneSaved = false;
            try
            {
                // Only an ArgumentException is caught and shown beside the picker; any other
                // exception from the update leaves this method.
                await SensorDataService.UpdateTenantTimeZoneAsync(tenantId, editTimeZone, TimeZones);
                // The clock is refreshed after a successful update so that the current-time line
                // and the join dates are formatted in the new zone.
                Clock.Refresh();
                timeZoneSaved = true;
                UiErrors.Notify("Time zone saved");
            }
            catch (ArgumentException ex)
            {
                timeZoneError = ex.Message;
            }
        }

        /// <summary>
        /// Opening clears the old messages but keeps any name, email, role and password entered
        /// before, since closing does not reset those fields.
        /// </summary>
        private void OpenAddMemberModal()
        {
            addError = null;
            addSuccess = null;
            showAddMemberModal = true;
        }

        private void CloseAddMemberModal()
        {
            showAddMemberModal = false;
            addError = null;
            addSuccess = null;
        }

        /// <summary>
        /// The email is trimmed before it is sent, while the name is sent unchanged; the service
        /// result decides whether the form is reset or the error is shown.
        /// </summary>
        private async Task AddMember()
        {
            if (string.IsNullOrWhiteSpace(newEmail)) return;
            addBusy  = true;
            addError = null;
            addSuccess = null;

            var (ok, error) = await SensorDataService.AddTenantMemberAsync(
                tenantId, userId, newName, newEmail.Trim(), newPassword, newRole, UserManager);

            if (ok)
            {
                // Built before the fields are cleared so the notification can still name the
                // member: the trimmed name, or the trimmed email when the name is blank.
                var addedLabel = string.IsNullOrWhiteSpace(newName) ? newEmail.Trim() : newName.Trim();
                newName     = "";
                newEmail    = "";
                newRole     = TenantRole.Viewer;
                // A new password is generated after each successful add so the next member does
                // not get the same one.
                newPassword = GeneratePassword();
                // The list is reloaded before the modal is hidden, so the table includes the new
                // member when the modal closes.
                await LoadMembers();
                showAddMemberModal = false;
                UiErrors.Notify($"Member {addedLabel} added");
            }
            else
            {
                addError = error;
            }
            addBusy = false;
        }

        private async Task ConfirmRemoveMember()
        {
            // The pending member is captured into m first, so the service call uses that member
            // even if the field changes while it runs.
            if (pendingRemoveMember is not { } m) return;
            removeError = null;
            removeBusy  = true;
            try
            {
                var (ok, error) = await SensorDataService.RemoveTenantMemberAsync(
                    tenantId, m.UserId, userId, UserManager);

                if (ok)
                {
                    await LoadMembers();
                    UiErrors.Notify("Member removed");
                }
                else
                {
                    removeError = error;
                }
            }
            finally
            {
                removeBusy = false;
                pendingRemoveMember = null;
            }
        }

        private void RegeneratePassword() => newPassword = GeneratePassword();

        /// <summary>
        /// Calls a JavaScript function named clipCopy with the text and waits for it to finish.
        /// </summary>
        private async Task CopyText(string text) =>
            await JS.InvokeVoidAsync("clipCopy", text);

        // CSPRNG generator: 16 chars with guaranteed upper/lower/digit/symbol, then a shuffle
        // keyed on a second batch of random bytes.
        private static string GeneratePassword()
        {
            // The letter sets leave out i, l and o in both cases, and the digits leave out 0 and
            // 1; the set lengths are 23, 23, 8 and 7, so all has 61 characters.
            const string lower  = "abcdefghjkmnpqrstuvwxyz";
            const string upper  = "ABCDEFGHJKMNPQRSTUVWXYZ";
            const string digits = "23456789";
            const string syms   = "!@#$%&*";
            const string all    = upper + lower + digits + syms;

            var bytes = new byte[16];
            RandomNumberGenerator.Fill(bytes);
            var chars = new char[16];
            // The first four positions take one character from each class; for example, a byte of
            // 200 gives 200 % 23 = 16, which is upper[16] = 'T', and a byte of 100 in position 3
            // gives 100 % 7 = 2, which is '#'.
            chars[0] = upper [bytes[0] % upper.Length];
            chars[1] = lower [bytes[1] % lower.Length];
            chars[2] = digits[bytes[2] % digits.Length];
            chars[3] = syms  [bytes[3] % syms.Length];
            // Positions 4 to 15 each take a character from the full 61-character set, so the four
            // class rules hold however these turn out.
            for (int i = 4; i < 16; i++)
                chars[i] = all[bytes[i] % all.Length];
            // The byte buffer is refilled with fresh random bytes, which are then used as sort
            // keys so the four fixed-class characters do not stay at the front.
            RandomNumberGenerator.Fill(bytes);
            int idx = 0;
            // OrderBy computes each key once, in source order, so the character at position i gets
            // key bytes[i]; the % 16 keeps the index inside the buffer, and the sort is stable, so
            // characters with equal keys keep their order.
            return new string(chars.OrderBy(_ => bytes[idx++ % 16]).ToArray());
        }

        /// <summary>
        /// Applied to the page as [AccountMembers.InteractiveServerMode]; it returns
        /// RenderMode.InteractiveServer as the page's render mode.
        /// </summary>
        private sealed class InteractiveServerModeAttribute : RenderModeAttribute
        {
            public override IComponentRenderMode Mode => RenderMode.InteractiveServer;
        }
    }
}

/*
 * Shows a place's arming profiles as a table with per-row arm and disarm buttons, plus an editor
 * dialog and delete, arm-anyway and refusal dialogs, all built directly in BuildRenderTree. Data
 * arrives after the first render: LoadAsync fetches the profiles through a SectionLoader, stores
 * them with the set of their member sensor ids, and sets loaded so the skeleton gives way. After
 * that first load a LiveRefresh wraps LoadAsync, and arming or sensor events that concern this
 * tenant, site or a member sensor ask it for a refresh. Arm and Disarm take the acting user from
 * the authentication claims, call ArmingService, and turn each outcome into a notice or into a
 * target/result field pair that a dialog renders, then reload. Dispose detaches the event handlers
 * and disposes both loaders.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.Arming;
using System.Security.Claims;
using static Cyrerix.Models.DisplayHelpers;

namespace Cyrerix.Components.Shared
{
    /// <summary>
    /// Arming profiles of one place, each armed or disarmed with one tap.
    ///
    /// A profile is a user made group of this place's door, window and motion sensors that are
    /// armed together, such as Night or Away. Arming is refused while a sensor is open, unless
    /// the profile allows bypassing open sensors, in which case the user confirms first.
    ///
    /// Access: any tenant member may arm or disarm, including a viewer. Creating, editing and
    /// deleting profiles is gated behind CanEdit in the view and TenantAccess.RequireEditAsync here.
    /// </summary>
    public class ArmingPanel : ComponentBase, IDisposable
    {
        /// <summary>
        /// Injected services; the framework sets [Inject] properties before OnInitialized runs, so
        /// the default! initialisers only quiet nullable analysis and every method below can use
        /// them directly.
        /// </summary>
        [Inject] private ILogger<ArmingPanel> Log { get; set; } = default!;
        [Inject] private UiErrors UiErrors { get; set; } = default!;
        [Inject] private TenantClock Clock { get; set; } = default!;
        [Inject] private TenantAccess Access { get; set; } = default!;
        [Inject] private AuthenticationStateProvider AuthState { get; set; } = default!;
        [Inject] private SensorUpdateService SensorUpdates { get; set; } = default!;
        [Inject] private ArmingUpdateService ArmingUpdates { get; set; } = default!;
        [Inject] private ArmingService Arming { get; set; } = default!;

        /// <summary>
        /// Both ids scope every ArmingService call and filter the live events; EditorRequired only
        /// makes the compiler warn when a caller leaves them out, it does not enforce a value at
        /// run time.
        /// </summary>
        [Parameter, EditorRequired] public int SiteId { get; set; }
        [Parameter, EditorRequired] public int TenantId { get; set; }
        /// <summary>
        /// Only hides the editor controls and stops ShowCreate and ShowEdit; SaveProfile and
        /// DoDelete check Access.RequireEditAsync on their own, whatever this flag says.
        /// </summary>
        [Parameter] public bool CanEdit { get; set; }

        /// <summary>
        /// Set only by the done callback of the profiles section and never set back to false, so
        /// later reloads keep showing the table instead of returning to the skeleton.
        /// </summary>
        private bool loaded;

        // The profiles of this place with their live state, and the eligible sensors to edit.
        private List<ArmingProfileView> profiles = new();
        /// <summary>
        /// Filled only when the editor opens; the table never reads it.
        /// </summary>
        private List<EligibleSensor> eligible = new();
        // Ids of the sensors shown as members of any profile, for the refresh trigger.
        private HashSet<int> memberIds = new();

        /// <summary>
        /// A single id, not a set: the row whose id matches gets its arm or disarm button disabled;
        /// the finally blocks clear it even when the service call throws.
        /// </summary>
        private int? busyId;                       // profile with an arm/disarm in flight

        // ---- loading ----
        private SectionLoader sections = default!;
        /// <summary>
        /// Stays null until the first load has finished; the event handlers use ?. on it, and
        /// Dispose may find it still null.
        /// </summary>
        private LiveRefresh? live;
        /// <summary>
        /// Set by Dispose; OnAfterRenderAsync checks it after its first await so that a component
        /// torn down during the first load never subscribes to events that nothing would later
        /// remove.
        /// </summary>
        private bool disposed;

        // ---- editor ----
        private bool showEditor;
        /// <summary>
        /// False when the editor opens and set by the first save attempt, so the name error appears
        /// only after the user has tried to save.
        /// </summary>
        private bool showValidation;
        private int?  editId;                      // null = creating
        /// <summary>
        /// Editor fields are filled by OpenEditorAsync from the chosen profile or from defaults;
        /// CloseEditor leaves them as they are, since the next open overwrites them.
        /// </summary>
        private string editName = "";
        private bool editAllowBypass;
        /// <summary>
        /// Read-only reference that is cleared and refilled in place; SaveProfile passes this very
        /// set to the service.
        /// </summary>
        private readonly HashSet<int> editSensors = new();
        /// <summary>
        /// Holds the message of an ArgumentException or UnauthorizedAccessException from saving;
        /// shown inside the editor and cleared on each open, close and save attempt.
        /// </summary>
        private string? editError;

        /// <summary>
        /// Set by a row's delete button; while non-null the delete confirmation renders. Cleared on
        /// cancel, on refused edit access, and by DoDelete before it does any work.
        /// </summary>
        private ArmingProfileView? deleteTarget;
        private ArmingProfileView? confirmTarget;  // arming refused, offer it anyway
        private ArmingProfileView? refusedTarget;  // arming refused, nothing to bypass
        /// <summary>
        /// Each result is set in the same statement as its target in Arm; the dialogs test only the
        /// target and read the result with !, so the two must always be assigned together. The
        /// results are not cleared on close, but nothing reads them while their target is null.
        /// </summary>
        private ArmingResult?      confirmResult;
        private ArmingResult?      refusedResult;

        /// <summary>
        /// The SectionLoader gets the component name, the logger, a dispatcher and an error sink;
        /// the dispatcher runs each state change through InvokeAsync on the component's renderer
        /// and then calls StateHasChanged, so loader callbacks that finish elsewhere still update
        /// this component safely on its own context.
        /// </summary>
        protected override void OnInitialized()
        {
            sections = new SectionLoader("ArmingPanel", Log,
                a => InvokeAsync(() => { a(); StateHasChanged(); }),
                UiErrors.Report);
        }

        /// <summary>
        /// Loading starts after the first render rather than during initialisation, so the first
        /// paint is always the skeleton; the firstRender guard makes the load and the subscriptions
        /// happen once.
        /// </summary>
        protected override async Task OnAfterRenderAsync(bool firstRender)
        {
            if (!firstRender) return;

            await LoadAsync();
            // Dispose can run while the first load is awaited; returning here stops the code from
            // creating LiveRefresh or attaching handlers that Dispose has already tried to remove.
            if (disposed) return;

            // LiveRefresh gets LoadAsync as its refresh action and reports its own failures under
            // a fixed label; the handlers below only call Request on it and never call LoadAsync
            // themselves.
            live = new LiveRefresh(LoadAsync,
                ex => UiErrors.Report(ex, "Arming live refresh"));

            // Subscribing after the first load means events only trigger refreshes on top of data
            // that is already present; Dispose removes these same two handlers.
            ArmingUpdates.ArmingChanged += HandleArmingChanged;
            SensorUpdates.SensorUpdated += HandleSensorUpdated;
        }

        /// <summary>
        /// Shared reload used by the first render, by live refreshes and after each arm, disarm,
        /// save and delete: Begin starts a load round, then the profiles section fetches the list,
        /// applies it, and marks the panel loaded.
        /// </summary>
        private Task LoadAsync()
        {
            sections.Begin();

            return sections.Section("profiles",
                () => Arming.GetProfilesAsync(TenantId, SiteId),
                list =>
                {
                    profiles = list;
                    // Example: Night with sensors 3 and 5 and Away with 5 and 7 give {3, 5, 7};
                    // the shared 5 appears once. Rebuilt from the same list as profiles, so the
                    // sensor filter always matches what the table shows.
                    memberIds = list.SelectMany(p => p.Members.Select(m => m.SensorId)).ToHashSet();
                },
                () => loaded = true);
        }

        // ---------------------------------------------------------------
        // Live updates
        // ---------------------------------------------------------------

        private Task HandleArmingChanged(int tenantId, int siteId)
        {
            // Both ids must match; a change on another site of the same tenant is ignored.
            if (tenantId == TenantId && siteId == SiteId) live?.Request();
            return Task.CompletedTask;
        }

        /// <summary>
        /// A sensor that has just been added to a profile is only watched after the next load
        /// rebuilds memberIds; an update for a sensor in no profile, such as sensor 9 here, is
        /// dropped.
        /// </summary>
        private Task HandleSensorUpdated(int tenantId, int sensorId)
        {
            // Only a sensor shown in some profile changes what this panel shows.
            if (tenantId == TenantId && memberIds.Contains(sensorId)) live?.Request();
            return Task.CompletedTask;
        }

        // ---------------------------------------------------------------
        // Who is acting
        //
        // Identity comes from the verified claims, never from the parameters.
        // ---------------------------------------------------------------

        private async Task<ArmActor?> ActorAsync()
        {
            // Reads the authentication state on every call instead of keeping it, so each arm,
            // disarm or delete uses the claims current at that moment.
            var state = await AuthState.GetAuthenticationStateAsync();
            var user = state.User;

            var id = user.FindFirstValue(ClaimTypes.NameIdentifier);
            // With no user id claim the user sees a message and callers get null; they then return
            // before setting busyId or calling the service.
            if (string.IsNullOrEmpty(id))
            {
                UiErrors.Error("Sign in again to arm or disarm.");
                return null;
            }
            // The tenant comes from the parameter; only the user id and display name come from the
            // claims. The name falls back from Name to Email and is null when neither claim
            // exists.
            return ArmActor.User(TenantId, id, user.FindFirstValue(ClaimTypes.Name) ??
                                               user.FindFirstValue(ClaimTypes.Email));
        }

        /// <summary>
        /// Called unconfirmed from the row button and with confirmed true from ConfirmArm. Any
        /// outcome that returns ends in a reload; if ArmAsync throws, the finally still clears
        /// busyId but the reload is skipped and the exception leaves this method.
        /// </summary>
        private async Task Arm(ArmingProfileView p, bool confirmed = false)
        {
            var actor = await ActorAsync();
            if (actor is null) return;

            busyId = p.Id;
            try
            {
                var result = await Arming.ArmAsync(p.Id, actor, confirmed);

                switch (result.Outcome)
                {
                    case ArmOutcome.Armed:
                        // Example: Night armed with two open sensors bypassed gives "Night armed,
                        // 2 open bypassed"; with none bypassed it gives just "Night armed".
                        UiErrors.Notify(result.Bypassed.Count == 0
                            ? $"{p.Name} armed"
                            : $"{p.Name} armed, {result.Bypassed.Count} open bypassed");
                        break;

                    case ArmOutcome.AlreadyArmed:
                        UiErrors.Notify($"{p.Name} was already armed");
                        break;

                    // Storing the profile and the result together opens RenderArmConfirm, which
                    // shows the result's message and, on confirm, calls ConfirmArm.
                    case ArmOutcome.NeedsConfirmation:
                        (confirmTarget, confirmResult) = (p, result);
                        break;

                    // Every other outcome goes to the refusal modal, which lists the result's open
                    // sensors when there are any.
                    default:
                        (refusedTarget, refusedResult) = (p, result);
                        break;
                }
            }
            finally
            {
                busyId = null;
            }

            // Reloads after every outcome, including refusals, so the open counts and member
            // states in the table match what the service just checked.
            await LoadAsync();
        }

        /// <summary>
        /// Clears the target before awaiting, so the dialog disappears on the next render while the
        /// confirmed arm runs; if that arm again needs confirmation, Arm sets the pair anew and the
        /// dialog reopens.
        /// </summary>
        private async Task ConfirmArm()
        {
            var p = confirmTarget!;
            confirmTarget = null;
            await Arm(p, confirmed: true);
        }

        /// <summary>
        /// Follows the same pattern as Arm: actor first, busyId around the call, reload afterwards.
        /// Only a Disarmed outcome gives a notice; another outcome that still reports success shows
        /// nothing, and a failed one shows the result's message as an error.
        /// </summary>
        private async Task Disarm(ArmingProfileView p)
        {
            var actor = await ActorAsync();
            if (actor is null) return;

            busyId = p.Id;
            try
            {
                var result = await Arming.DisarmAsync(p.Id, actor);

                if (result.Outcome == ArmOutcome.Disarmed) UiErrors.Notify($"{p.Name} disarmed");
                else if (!result.Succeeded) UiErrors.Error(result.Message);
            }
            finally
            {
                busyId = null;
            }

            await LoadAsync();
        }

        // ---------------------------------------------------------------
        // Editor
        // ---------------------------------------------------------------

        public async Task ShowCreate()
        {
            // Public, unlike ShowEdit; like the row's edit button it does nothing unless CanEdit
            // is true.
            if (!CanEdit) return;
            await OpenEditorAsync(null);
        }

        private async Task ShowEdit(ArmingProfileView p)
        {
            if (!CanEdit) return;
            await OpenEditorAsync(p);
        }

        /// <summary>
        /// Order matters: eligible sensors are read first, then the fields are set from the profile
        /// or from defaults, the member ids are fetched for an edit, and only then is the dialog
        /// shown, so it never opens with the previous profile's data.
        /// </summary>
        private async Task OpenEditorAsync(ArmingProfileView? p)
        {
            // Eligible sensors are re-read every time: nothing refreshes this list while it is open.
            eligible = await Arming.GetEligibleSensorsAsync(TenantId, SiteId);

            // Example: creating gives editId null, an empty name and bypass off; editing profile 4
            // copies its id, name and bypass flag.
            editId = p?.Id;
            editName = p?.Name ?? "";
            editAllowBypass = p?.AllowBypass ?? false;
            // Emptied before filling so that sensors ticked for a previously opened profile do not
            // carry over.
            editSensors.Clear();

            if (p is not null)
            {
                // The full member list from the service, not p.Members.
                foreach (var id in await Arming.GetMemberIdsAsync(TenantId, p.Id)) editSensors.Add(id);
            }

            showValidation = false;
            editError = null;
            showEditor = true;
            StateHasChanged();
        }

        /// <summary>
        /// Leaves the name, the bypass flag and the ticked sensors in place; OpenEditorAsync resets
        /// them the next time the editor opens.
        /// </summary>
        private void CloseEditor()
        {
            showEditor = false;
            showValidation = false;
            editError = null;
        }

        /// <summary>
        /// Set semantics make repeated toggles harmless: adding a ticked id or removing an absent
        /// one changes nothing.
        /// </summary>
        private void ToggleSensor(int id, bool on)
        {
            if (on) editSensors.Add(id);
            else editSensors.Remove(id);
        }

        /// <summary>
        /// Adds every eligible id and keeps any ids already in the set, including member ids that
        /// are not in the eligible list.
        /// </summary>
        private void SelectAll()
        {
            foreach (var s in eligible) editSensors.Add(s.Id);
        }

        private void SelectNone()
        {
            editSensors.Clear();
        }

        /// <summary>
        /// Access is checked before validation, so a user without edit rights returns with the
        /// editor still open and no editor error set. A blank or whitespace-only name, such as "
        /// ", stops here and shows the name error through showValidation. Other exception types
        /// than the two caught leave this method.
        /// </summary>
        private async Task SaveProfile()
        {
            if (!await Access.RequireEditAsync("ArmingPanel.SaveProfile")) return;

            showValidation = true;
            editError = null;
            if (string.IsNullOrWhiteSpace(editName)) return;

            try
            {
                // The { } pattern binds the non-null editId to id: an existing profile is updated,
                // otherwise a new one is created under this site.
                if (editId is { } id)
                    await Arming.UpdateProfileAsync(TenantId, id, editName, editAllowBypass, editSensors);
                else
                    await Arming.CreateProfileAsync(TenantId, SiteId, editName, editAllowBypass, editSensors);

                // Only a successful save closes the editor, notifies and reloads; a caught
                // exception leaves the editor open with its message shown.
                CloseEditor();
                UiErrors.Notify("Profile saved");
                await LoadAsync();
            }
            catch (Exception ex) when (ex is ArgumentException or UnauthorizedAccessException)
            {
                editError = ex.Message;
            }
        }

        /// <summary>
        /// Runs from the confirmation dialog. The target is captured and cleared before any await,
        /// so the dialog closes at once; without an actor the method returns with nothing deleted
        /// and no reload.
        /// </summary>
        private async Task DoDelete()
        {
            if (!await Access.RequireEditAsync("ArmingPanel.DeleteProfile"))
            {
                deleteTarget = null;
                return;
            }
            // Captured first because the field is cleared on the next line and the render fragment
            // reads the field, not this local.
            var target = deleteTarget!;
            deleteTarget = null;

            // Deleting an armed profile disarms it too, so it needs an actor.
            var actor = await ActorAsync();
            if (actor is null) return;

            try
            {
                await Arming.DeleteProfileAsync(TenantId, target.Id, actor);
                UiErrors.Notify($"Profile {target.Name} deleted");
            }
            catch (UnauthorizedAccessException ex)
            {
                UiErrors.Error(ex.Message);
            }
            // Reloads after a successful delete and after an UnauthorizedAccessException alike;
            // other exceptions skip it.
            await LoadAsync();
        }

        // ---------------------------------------------------------------
        // Rendering
        // ---------------------------------------------------------------

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // The tree is built by hand, so each call carries a fixed literal sequence number that
            // the diff uses to match frames between renders; numbers must stay unique per source
            // position, and inside loops the same numbers repeat for each item, as they should.
            // Changing the layout means giving new calls new numbers.
            if (!loaded)
            {
                builder.AddMarkupContent(0,
                    "<div class=\"panel\" role=\"status\" aria-label=\"Loading\">" +
                    "<span class=\"skeleton skeleton-text mb-3\" style=\"width:30%;\"></span> " +
                    "<span class=\"skeleton skeleton-text mb-3\" style=\"width:90%;\"></span> " +
                    "<span class=\"skeleton skeleton-text\" style=\"width:75%;\"></span></div>");
            }
            else if (profiles.Count == 0)
            {
                RenderEmpty(builder);
            }
            else
            {
                RenderTable(builder);
            }

            // Each overlay depends only on its own field and is drawn after the main content;
            // nothing here stops two from being open at once.
            if (showEditor) RenderEditor(builder);
            if (deleteTarget is not null) RenderDeleteConfirm(builder);
            if (confirmTarget is not null) RenderArmConfirm(builder);
            if (refusedTarget is not null) RenderRefused(builder);
        }

        /// <summary>
        /// Shown only after loading when the place has no profiles; the add button appears only
        /// with CanEdit.
        /// </summary>
        private void RenderEmpty(RenderTreeBuilder builder)
        {
            builder.OpenElement(1, "div");
            builder.AddAttribute(2, "class", "panel text-center py-5");
            builder.AddMarkupContent(3, "<i class=\"bi bi-shield-check\" aria-hidden=\"true\" style=\"font-size:2.5rem; color:var(--text-muted); display:block; margin-bottom:1rem;\"></i> ");
            builder.AddMarkupContent(4, "<div class=\"panel-title mb-1\">No profiles yet</div> ");
            builder.AddMarkupContent(5, "<p class=\"text-muted small mb-3\">A profile is a group of this place's door, window and motion sensors that you arm together, such as “Night” or “Away”. Armed profiles can start rules when a sensor trips.</p>");
            if (CanEdit)
            {
                builder.OpenElement(6, "button");
                builder.AddAttribute(7, "type", "button");
                builder.AddAttribute(8, "class", "btn-accent");
                // ShowCreate is passed as a method group; the factory wraps its Task so the
                // renderer awaits it and then re-renders.
                builder.AddAttribute(9, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowCreate));
                builder.AddMarkupContent(10, "<i class=\"bi bi-plus-lg me-1\" aria-hidden=\"true\"></i>Add Profile");
                builder.CloseElement();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Sequence numbers carry on from RenderEmpty; the header is static markup and each profile
        /// adds one row.
        /// </summary>
        private void RenderTable(RenderTreeBuilder builder)
        {
            builder.OpenElement(11, "div");
            builder.AddAttribute(12, "class", "panel p-0 overflow-hidden");
            builder.OpenElement(13, "table");
            builder.AddAttribute(14, "class", "data-table responsive mb-0");
            builder.AddMarkupContent(15,
                "<thead><tr><th scope=\"col\">Profile</th> " +
                "<th scope=\"col\">Sensors</th> " +
                "<th scope=\"col\">State</th> " +
                "<th scope=\"col\"><span class=\"visually-hidden\">Actions</span></th></tr></thead> ");
            builder.OpenElement(16, "tbody");
            // Rows have no key, so after a reload the diff matches rows by position rather than by
            // profile id.
            foreach (var p in profiles) RenderRow(builder, p);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        private void RenderRow(RenderTreeBuilder builder, ArmingProfileView p)
        {
            builder.OpenElement(17, "tr");

            // Name
            builder.OpenElement(18, "td");
            builder.AddAttribute(19, "data-label", "Profile");
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "style", "font-weight:500; color:var(--text-primary);");
            builder.AddContent(22, p.Name);
            builder.CloseElement();
            builder.AddMarkupContent(23, " ");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "x-small text-muted");
            // Mirrors AllowBypass: true means open sensors can be bypassed at arming, false means
            // all members must be closed.
            builder.AddContent(26, p.AllowBypass ? "Can be armed with open sensors" : "Every sensor must be closed to arm");
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(27, " ");

            // Members
            builder.OpenElement(28, "td");
            builder.AddAttribute(29, "data-label", "Sensors");
            if (p.Members.Count == 0)
            {
                builder.AddMarkupContent(30, "<span class=\"text-muted small\">No sensors</span>");
            }
            else
            {
                builder.OpenElement(31, "ul");
                builder.AddAttribute(32, "class", "list-unstyled mb-0 small");
                foreach (var m in p.Members)
                {
                    builder.OpenElement(33, "li");
                    // Only an open, unbypassed member is shown in the warning colour; an open
                    // member that was bypassed is muted and gets the bypass icon and text instead.
                    builder.AddAttribute(34, "style", m.State == ArmingSensorState.Open && !m.Bypassed
                        ? "color:var(--warning);"
                        : "color:var(--text-muted);");
                    builder.OpenElement(35, "i");
                    builder.AddAttribute(36, "class", $"bi {MemberIcon(m)} me-1");
                    builder.AddAttribute(37, "aria-hidden", "true");
                    builder.CloseElement();
                    builder.AddContent(38, m.Name);
                    builder.AddMarkupContent(39, " — ");
                    builder.AddContent(40, MemberText(m));
                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(41, " ");

            // State
            builder.OpenElement(42, "td");
            builder.AddAttribute(43, "data-label", "State");
            builder.OpenComponent<StatusBadge>(44);
            builder.AddComponentParameter(45, "Armed", (bool?)p.IsArmed);
            builder.CloseComponent();
            if (p.IsArmed)
            {
                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "x-small text-muted mt-1");
                builder.AddContent(48, "Since ");
                // An armed profile is expected to carry ArmedAt; the time is formatted with the
                // statically imported TimestampShort and the tenant clock, and the " by" part
                // appears only when ArmedBy has a value.
                builder.AddContent(49, TimestampShort(p.ArmedAt!.Value, Clock));
                builder.AddContent(50, string.IsNullOrEmpty(p.ArmedBy) ? "" : " by " + p.ArmedBy);
                builder.CloseElement();
                // The bypassed count is shown only while armed and the open count only while
                // disarmed; example: an armed profile with BypassedCount 2 shows "2 bypassed", a
                // disarmed one with OpenCount 1 shows "1 open".
                if (p.BypassedCount > 0)
                {
                    builder.OpenElement(51, "div");
                    builder.AddAttribute(52, "class", "x-small text-muted");
                    builder.AddContent(53, p.BypassedCount);
                    builder.AddContent(54, " bypassed");
                    builder.CloseElement();
                }
            }
            else if (p.OpenCount > 0)
            {
                builder.OpenElement(55, "div");
                builder.AddAttribute(56, "class", "x-small");
                builder.AddAttribute(57, "style", "color:var(--warning);");
                builder.AddContent(58, p.OpenCount);
                builder.AddContent(59, " open");
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.AddMarkupContent(60, " ");

            // Actions
            builder.OpenElement(61, "td");
            builder.AddAttribute(62, "class", "cell-actions");
            // An armed row offers only Disarm and a disarmed row only Arm; both are disabled while
            // busyId equals this row's id.
            if (p.IsArmed)
            {
                builder.OpenElement(63, "button");
                builder.AddAttribute(64, "type", "button");
                builder.AddAttribute(65, "class", "btn-ghost");
                builder.AddAttribute(66, "aria-label", "Disarm " + p.Name);
                builder.AddAttribute(67, "disabled", busyId == p.Id);
                // Each lambda captures the p of its own loop pass, so each button acts on its own
                // row.
                builder.AddAttribute(68, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Disarm(p)));
                builder.AddMarkupContent(69, "<i class=\"bi bi-shield-slash me-1\" aria-hidden=\"true\"></i>Disarm ");
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(70, "button");
                builder.AddAttribute(71, "type", "button");
                builder.AddAttribute(72, "class", "btn-accent");
                builder.AddAttribute(73, "aria-label", "Arm " + p.Name);
                builder.AddAttribute(74, "disabled", busyId == p.Id);
                // Passes false explicitly: a first tap never bypasses open sensors; only the
                // confirmation dialog does.
                builder.AddAttribute(75, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Arm(p, false)));
                builder.AddMarkupContent(76, "<i class=\"bi bi-shield-lock me-1\" aria-hidden=\"true\"></i>Arm ");
                builder.CloseElement();
            }
            if (CanEdit)
            {
                builder.OpenComponent<IconButton>(77);
                builder.AddComponentParameter(78, "Icon", "bi-pencil");
                builder.AddComponentParameter(79, "Label", "Edit profile " + p.Name);
                builder.AddComponentParameter(80, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ShowEdit(p)));
                builder.CloseComponent();
                builder.AddMarkupContent(81, " ");
                builder.OpenComponent<IconButton>(82);
                builder.AddComponentParameter(83, "Icon", "bi-trash");
                builder.AddComponentParameter(84, "Label", "Delete profile " + p.Name);
                builder.AddComponentParameter(85, "Danger", true);
                // Only marks the target; the deletion itself happens in DoDelete once the dialog
                // is confirmed.
                builder.AddComponentParameter(86, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { deleteTarget = p; }));
                builder.CloseComponent();
            }
            builder.CloseElement();

            builder.CloseElement();
        }

        private void RenderEditor(RenderTreeBuilder builder)
        {
            // Example: after one save attempt with editName "   ", nameInvalid is true. When it is
            // false, the aria attributes below get null, and Blazor then leaves them out of the
            // element.
            var nameInvalid = showValidation && string.IsNullOrWhiteSpace(editName);

            builder.OpenComponent<Modal>(87);
            builder.AddComponentParameter(88, "Title", editId is null ? "Add Profile" : "Edit Profile");
            builder.AddComponentParameter(89, "OnClose", EventCallback.Factory.Create(this, CloseEditor));
            builder.AddComponentParameter(90, "MaxWidth", "560px");
            builder.AddComponentParameter(91, "ChildContent", (RenderFragment)(content =>
            {
                // Name
                content.OpenElement(92, "div");
                content.AddAttribute(93, "class", "mb-3");
                content.AddMarkupContent(94, "<label class=\"field-label\" for=\"profile-name\">Profile Name <span class=\"text-accent\" aria-hidden=\"true\">*</span></label> ");
                content.OpenElement(95, "input");
                content.AddAttribute(96, "id", "profile-name");
                content.AddAttribute(97, "class", "field-input");
                // The browser limit comes from the service's constant, so the field and the
                // service agree on the maximum length.
                content.AddAttribute(98, "maxlength", ArmingService.MaxNameLength);
                content.AddAttribute(99, "placeholder", "e.g. Night");
                // The single-argument form adds the attribute with no value, the way HTML boolean
                // attributes are written.
                content.AddAttribute(100, "required");
                content.AddAttribute(101, "aria-required", "true");
                content.AddAttribute(102, "aria-invalid", nameInvalid ? "true" : null);
                content.AddAttribute(103, "aria-describedby", nameInvalid ? "profile-name-error" : null);
                // Hand-written two-way binding: value is rendered from editName, the oninput
                // binder writes each keystroke back, and SetUpdatesAttributeName tells the
                // renderer the DOM's value already changed, so it keeps the two in step instead of
                // resetting what the user typed.
                content.AddAttribute(104, "value", BindConverter.FormatValue(editName));
                content.AddAttribute(105, "oninput", EventCallback.Factory.CreateBinder(this, value => editName = value!, editName));
                content.SetUpdatesAttributeName("value");
                content.CloseElement();
                if (nameInvalid)
                {
                    content.AddMarkupContent(106, "<div class=\"field-error\" id=\"profile-name-error\" role=\"alert\">Profile name is required.</div>");
                }
                content.CloseElement();
                content.AddMarkupContent(107, " ");

                // Bypass
                content.OpenElement(108, "div");
                content.AddAttribute(109, "class", "form-check mb-3");
                content.OpenElement(110, "input");
                content.AddAttribute(111, "class", "form-check-input");
                content.AddAttribute(112, "type", "checkbox");
                content.AddAttribute(113, "id", "profile-bypass");
                content.AddAttribute(114, "aria-describedby", "profile-bypass-help");
                content.AddAttribute(115, "checked", BindConverter.FormatValue(editAllowBypass));
                // The same binding pattern for a checkbox: checked is rendered from
                // editAllowBypass and onchange writes the bool back.
                content.AddAttribute(116, "onchange", EventCallback.Factory.CreateBinder(this, value => editAllowBypass = value, editAllowBypass));
                content.SetUpdatesAttributeName("checked");
                content.CloseElement();
                content.AddMarkupContent(117, " ");
                content.AddMarkupContent(118, "<label class=\"form-check-label\" for=\"profile-bypass\">Allow arming with open sensors</label> ");
                content.AddMarkupContent(119, "<div class=\"field-help\" id=\"profile-bypass-help\">The open sensors are bypassed until the profile is disarmed. Off: arming is refused while any sensor of the profile is open or triggered.</div>");
                content.CloseElement();
                content.AddMarkupContent(120, " ");

                // Sensors
                content.OpenElement(121, "fieldset");
                content.AddAttribute(122, "class", "mb-3");
                content.AddMarkupContent(123, "<legend class=\"field-label\">Sensors in this profile</legend>");
                // With no eligible sensors the selection buttons vanish, but editSensors keeps any
                // member ids already loaded, and saving sends them unchanged.
                if (eligible.Count == 0)
                {
                    content.AddMarkupContent(124, "<p class=\"text-muted small mb-0\">This place has no door, window, motion or similar sensors yet. Add some first, then come back.</p>");
                }
                else
                {
                    content.OpenElement(125, "div");
                    content.AddAttribute(126, "class", "d-flex gap-2 mb-2");
                    content.OpenElement(127, "button");
                    content.AddAttribute(128, "type", "button");
                    content.AddAttribute(129, "class", "btn-ghost");
                    content.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectAll));
                    content.AddContent(131, "Select all");
                    content.CloseElement();
                    content.AddMarkupContent(132, " ");
                    content.OpenElement(133, "button");
                    content.AddAttribute(134, "type", "button");
                    content.AddAttribute(135, "class", "btn-ghost");
                    content.AddAttribute(136, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SelectNone));
                    content.AddContent(137, "Clear");
                    content.CloseElement();
                    content.AddMarkupContent(138, " ");
                    content.OpenElement(139, "span");
                    content.AddAttribute(140, "class", "text-muted small align-self-center");
                    // Counts the whole set against the eligible list; example: three of twelve
                    // sensors ticked shows "3 of 12 selected".
                    content.AddContent(141, editSensors.Count);
                    content.AddContent(142, " of ");
                    content.AddContent(143, eligible.Count);
                    content.AddContent(144, " selected");
                    content.CloseElement();
                    content.CloseElement();
                    content.AddMarkupContent(145, " ");

                    content.OpenElement(146, "div");
                    content.AddAttribute(147, "style", "max-height:260px; overflow:auto; border:1px solid var(--border); border-radius:var(--radius-sm); padding:0.5rem 0.75rem;");
                    foreach (var s in eligible)
                    {
                        // The id ties each label to its checkbox through the for attribute, so
                        // clicking the name toggles the box.
                        var inputId = $"profile-sensor-{s.Id}";
                        content.OpenElement(148, "div");
                        content.AddAttribute(149, "class", "form-check");
                        content.OpenElement(150, "input");
                        content.AddAttribute(151, "class", "form-check-input");
                        content.AddAttribute(152, "type", "checkbox");
                        content.AddAttribute(153, "id", inputId);
                        // Ticked state is recomputed from the set on every render; the change
                        // handler reads the checkbox's bool from the event value and updates the
                        // set.
                        content.AddAttribute(154, "checked", editSensors.Contains(s.Id));
                        content.AddAttribute(155, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, e => ToggleSensor(s.Id, (bool)e.Value!)));
                        content.CloseElement();
                        content.AddMarkupContent(156, " ");
                        content.OpenElement(157, "label");
                        content.AddAttribute(158, "class", "form-check-label");
                        content.AddAttribute(159, "for", inputId);
                        content.AddContent(160, s.Name);
                        content.AddContent(161, " ");
                        content.OpenElement(162, "span");
                        content.AddAttribute(163, "class", "text-muted small");
                        content.AddMarkupContent(164, "· ");
                        content.AddContent(165, SensorMeta.GetName(s.Type));
                        content.CloseElement();
                        content.CloseElement();
                        content.CloseElement();
                    }
                    content.CloseElement();
                }
                content.CloseElement();

                // Placed above the footer so a save error is seen next to the buttons; it stays
                // until the next save attempt or until the editor closes.
                if (!string.IsNullOrEmpty(editError))
                {
                    content.OpenElement(166, "div");
                    content.AddAttribute(167, "class", "field-error mb-3");
                    content.AddAttribute(168, "role", "alert");
                    content.AddContent(169, editError);
                    content.CloseElement();
                }

                // Footer
                content.OpenElement(170, "div");
                content.AddAttribute(171, "class", "modal-footer");
                content.OpenElement(172, "button");
                content.AddAttribute(173, "type", "button");
                content.AddAttribute(174, "class", "btn-ghost");
                content.AddAttribute(175, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseEditor));
                content.AddContent(176, "Cancel");
                content.CloseElement();
                content.AddMarkupContent(177, " ");
                content.OpenElement(178, "button");
                content.AddAttribute(179, "type", "button");
                content.AddAttribute(180, "class", "btn-accent");
                content.AddAttribute(181, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveProfile));
                content.AddContent(182, editId is null ? "Add Profile" : "Save");
                content.CloseElement();
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The fragment runs during the render in which deleteTarget is set, which is why it can
        /// read the field with !; an armed target adds " and disarms it" to the warning.
        /// </summary>
        private void RenderDeleteConfirm(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ConfirmDialog>(183);
            builder.AddComponentParameter(184, "Title", "Delete profile?");
            builder.AddComponentParameter(185, "ConfirmText", "Delete");
            builder.AddComponentParameter(186, "OnConfirm", EventCallback.Factory.Create(this, DoDelete));
            builder.AddComponentParameter(187, "OnCancel", EventCallback.Factory.Create(this, () => { deleteTarget = null; }));
            builder.AddComponentParameter(188, "ChildContent", (RenderFragment)(content =>
            {
                content.AddMarkupContent(189, " This permanently deletes the profile ");
                content.OpenElement(190, "strong");
                content.AddContent(191, deleteTarget!.Name);
                content.CloseElement();
                content.AddContent(192, deleteTarget!.IsArmed ? " and disarms it" : "");
                content.AddMarkupContent(193, ". ");
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// The first paragraph is the service's own explanation from the NeedsConfirmation result;
        /// the second names the profile that keeps the open sensors bypassed until it is disarmed.
        /// </summary>
        private void RenderArmConfirm(RenderTreeBuilder builder)
        {
            builder.OpenComponent<ConfirmDialog>(194);
            builder.AddComponentParameter(195, "Title", "Arm with open sensors?");
            builder.AddComponentParameter(196, "ConfirmText", "Arm anyway");
            builder.AddComponentParameter(197, "Danger", false);
            builder.AddComponentParameter(198, "OnConfirm", EventCallback.Factory.Create(this, ConfirmArm));
            builder.AddComponentParameter(199, "OnCancel", EventCallback.Factory.Create(this, () => { confirmTarget = null; }));
            builder.AddComponentParameter(200, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(201, "p");
                content.AddAttribute(202, "class", "mb-2");
                content.AddContent(203, confirmResult!.Message);
                content.CloseElement();
                content.AddMarkupContent(204, " ");
                content.OpenElement(205, "p");
                content.AddAttribute(206, "class", "mb-0");
                content.AddContent(207, "They are bypassed, so they will not guard the place, until ");
                content.OpenElement(208, "strong");
                content.AddContent(209, confirmTarget!.Name);
                content.CloseElement();
                content.AddContent(210, " is disarmed.");
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        /// <summary>
        /// Example: one open sensor on a profile without bypass gives "Close it and try again, or
        /// allow arming with open sensors in the profile."; two open sensors on a profile that
        /// allows bypass give "Close them and try again.". With no open sensors only the message
        /// and OK remain.
        /// </summary>
        private void RenderRefused(RenderTreeBuilder builder)
        {
            builder.OpenComponent<Modal>(211);
            builder.AddComponentParameter(212, "Title", refusedTarget!.Name + " was not armed");
            // Closing the modal and pressing OK both clear refusedTarget only; refusedResult stays
            // but is no longer read.
            builder.AddComponentParameter(213, "OnClose", EventCallback.Factory.Create(this, () => { refusedTarget = null; }));
            builder.AddComponentParameter(214, "MaxWidth", "440px");
            builder.AddComponentParameter(215, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenElement(216, "p");
                content.AddAttribute(217, "style", "color:var(--text-muted);");
                content.AddContent(218, refusedResult!.Message);
                content.CloseElement();
                if (refusedResult!.OpenSensors.Count > 0)
                {
                    content.OpenElement(219, "ul");
                    content.AddAttribute(220, "class", "mb-3");
                    foreach (var sensor in refusedResult.OpenSensors)
                    {
                        content.OpenElement(221, "li");
                        content.AddContent(222, sensor.Name);
                        content.CloseElement();
                    }
                    content.CloseElement();
                    content.AddMarkupContent(223, " ");
                    content.OpenElement(224, "p");
                    content.AddAttribute(225, "class", "text-muted small");
                    content.AddContent(226, "Close ");
                    content.AddContent(227, refusedResult.OpenSensors.Count == 1 ? "it" : "them");
                    content.AddContent(228, " and try again");
                    content.AddContent(229, refusedTarget!.AllowBypass ? "." : ", or allow arming with open sensors in the profile.");
                    content.CloseElement();
                }
                content.OpenElement(230, "div");
                content.AddAttribute(231, "class", "modal-footer");
                content.OpenElement(232, "button");
                content.AddAttribute(233, "type", "button");
                content.AddAttribute(234, "class", "btn-accent");
                content.AddAttribute(235, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { refusedTarget = null; }));
                content.AddContent(236, "OK");
                content.CloseElement();
                content.CloseElement();
            }));
            builder.CloseComponent();
        }

        // ---------------------------------------------------------------
        // Presentation
        // ---------------------------------------------------------------

        private static string MemberText(ArmingMember m)
        {
            // A bypassed member always reads "bypassed", whatever its state; otherwise Open is
            // formatted by the sensor type as value 1 and every state other than NotReporting as
            // value 0, in lower case.
            if (m.Bypassed) return "bypassed";
            return m.State switch
            {
                ArmingSensorState.Open          => SensorMeta.FormatValue(m.Type, 1, "", false).ToLowerInvariant(),
                ArmingSensorState.NotReporting  => "not reporting",
                _                               => SensorMeta.FormatValue(m.Type, 0, "", false).ToLowerInvariant()
            };
        }

        /// <summary>
        /// Uses the same precedence as MemberText, bypass before state, so the icon and the text on
        /// a member line always agree.
        /// </summary>
        private static string MemberIcon(ArmingMember m) => m.Bypassed ? "bi-dash-circle"
            : m.State switch
            {
                ArmingSensorState.Open          => "bi-exclamation-triangle",
                ArmingSensorState.NotReporting  => "bi-wifi-off",
                _                               => "bi-check-circle"
            };

        /// <summary>
        /// Sets disposed first so a first load still running stops before it subscribes; then
        /// detaches both handlers and disposes the loaders. live may still be null if the first
        /// load never finished, hence the ?.
        /// </summary>
        public void Dispose()
        {
            disposed = true;
            ArmingUpdates.ArmingChanged -= HandleArmingChanged;
            SensorUpdates.SensorUpdated -= HandleSensorUpdated;
            live?.Dispose();
            sections.Dispose();
        }
    }
}

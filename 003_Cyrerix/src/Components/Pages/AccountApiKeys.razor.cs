/*
 * Code-behind for a page where a user with member-management rights can list, create and revoke
 * their tenant's API keys. After the first render it reads the user id and tenant id from auth
 * claims and loads the role through a SectionLoader. It loads keys only when that role allows
 * managing members. Create and revoke each check edit access first, then call the key service and
 * reload the list, putting service error messages into fields the page displays.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Cyrerix.Models;
using Cyrerix.Services;
using Cyrerix.Services.ApiKeys;

namespace Cyrerix.Components.Pages;

[Authorize]
public partial class AccountApiKeys : IDisposable
{
    [Inject] private ILogger<AccountApiKeys> Log { get; set; } = null!;
    [Inject] private ApiKeyService ApiKeys { get; set; } = null!;
    [Inject] private UiErrors UiErrors { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private TenantAccess Access { get; set; } = null!;
    [Inject] private TenantClock Clock { get; set; } = null!;
    [Inject] private AuthenticationStateProvider AuthStateProvider { get; set; } = null!;

    /// <summary>
    /// Stays "" when the name-identifier claim is absent; tenantId likewise stays 0 when the
    /// tenant_id claim is missing or not an integer.
    /// </summary>
    private string userId = "";
    private int tenantId;

    private SectionLoader sections = null!;

    private bool roleLoaded;
    private bool canManage;

    private bool apiKeysLoaded;
    private List<ApiKeyView> apiKeys = new();
    private string? apiKeyListError;

    private bool showCreateApiKeyModal;
    private string newApiKeyName = "";
    private bool newApiKeyRead = true;
    private bool newApiKeyWrite;
    private string newApiKeyLifetime = "90";
    private string? apiKeyError;
    private bool apiKeyBusy;
    private CreatedApiKey? createdApiKey;
    private ApiKeyView? pendingRevokeKey;

    private int ActiveApiKeyCount => apiKeys.Count(k => k.Status == ApiKeyStatus.Active);

    /// <summary>
    /// Each section's result callback runs through InvokeAsync, so state changes happen on the
    /// renderer's context and are followed by a rerender.
    /// </summary>
    protected override void OnInitialized() =>
        sections = new SectionLoader(nameof(AccountApiKeys), Log,
            a => InvokeAsync(() => { a(); StateHasChanged(); }),
            UiErrors.Report);

    public void Dispose() => sections.Dispose();

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Claims, role and keys are loaded once, on the first render only.
        if (!firstRender) return;
        var auth = await AuthStateProvider.GetAuthenticationStateAsync();
        userId = auth.User.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value ?? "";
        tenantId = int.TryParse(auth.User.FindFirst("tenant_id")?.Value, out var tid) ? tid : 0;

        sections.Begin();

        await sections.Section("role", () => Access.GetRoleAsync(), r => canManage = SensorDataService.CanManageMembers(r), () => roleLoaded = true);

        // Without management rights the list is never requested, so apiKeysLoaded stays false.
        if (canManage) await LoadApiKeys();

        sections.LogSummary("loaded", tenantId);
    }

    private Task LoadApiKeys()
    {
        // Copies the ids into locals so the async lambda uses the values current at call time.
        var uid = userId;
        var tid = tenantId;

        return sections.Section("api-keys",
            async () =>
            {
                try
                {
                    var keys = await ApiKeys.ListAsync(tid, uid);
                    // An UnauthorizedAccessException yields an empty list plus its message instead
                    // of failing the section.
                    return (keys, (string?)null);
                }
                catch (UnauthorizedAccessException ex) { return (new List<ApiKeyView>(), ex.Message); }
            },
            r => { apiKeys = r.Item1; apiKeyListError = r.Item2; }, () => apiKeysLoaded = true);
    }

    private void OpenCreateApiKeyModal()
    {
        newApiKeyName = "";
        newApiKeyRead = true;
        newApiKeyWrite = false;
        newApiKeyLifetime = "90";
        apiKeyError = null;
        // Clears any key from an earlier creation so its plaintext is not shown again.
        createdApiKey = null;
        showCreateApiKeyModal = true;
    }

    private void CloseCreateApiKeyModal()
    {
        showCreateApiKeyModal = false;
        createdApiKey = null;
        apiKeyError = null;
    }

    private async Task CreateApiKey()
    {
        // Guards against double submission; the flag is reset by hand on denied access because
        // that return is outside the finally.
        if (apiKeyBusy) return;
        apiKeyBusy = true;
        if (!await Access.RequireEditAsync($"{nameof(AccountApiKeys)}.{nameof(CreateApiKey)}"))
        {
            apiKeyBusy = false;
            return;
        }
        apiKeyError = null;
        try
        {
            var scopeList = new List<string>();
            if (newApiKeyRead) scopeList.Add("sites:read");
            if (newApiKeyWrite) scopeList.Add("sites:write");

            // "30" gives 30 days; "0", "-5" or "abc" give null.
            int? days = int.TryParse(newApiKeyLifetime, out var d) && d > 0 ? d : null;
            createdApiKey = await ApiKeys.CreateAsync(tenantId, userId, newApiKeyName, scopeList, days);
            await LoadApiKeys();
            // The plaintext is shown once, in this modal — not in a transient toast.
            UiErrors.Notify($"API key {newApiKeyName.Trim()} created");
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or UnauthorizedAccessException)
        {
            // Only these three exception types become a message in the modal; any other exception
            // propagates.
            apiKeyError = ex.Message;
        }
        finally { apiKeyBusy = false; }
    }

    private async Task ConfirmRevokeApiKey()
    {
        var key = pendingRevokeKey;
        if (key is null) return;
        // A denied revoke also clears the pending key, dismissing the confirmation.
        if (!await Access.RequireEditAsync($"{nameof(AccountApiKeys)}.RevokeApiKey")) { pendingRevokeKey = null; return; }
        apiKeyBusy = true;
        apiKeyListError = null;
        try
        {
            await ApiKeys.RevokeAsync(tenantId, key.Id, userId);
            await LoadApiKeys();
            UiErrors.Notify($"API key {key.Name} revoked");
        }
        catch (UnauthorizedAccessException ex) { apiKeyListError = ex.Message; }
        finally { apiKeyBusy = false; pendingRevokeKey = null; }
    }

    /// <summary>
    /// Passes the text to the page's JavaScript function clipCopy.
    /// </summary>
    private async Task CopyText(string text) => await JS.InvokeVoidAsync("clipCopy", text);
}

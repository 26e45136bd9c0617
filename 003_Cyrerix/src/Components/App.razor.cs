/*
 * Computes the App component's base href from the optional PathBase configuration value.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.Configuration;
using Cyrerix.Components.Account.Shared;
using Cyrerix.Components.Layout;
using Cyrerix.Services;

namespace Cyrerix.Components;

public partial class App : ComponentBase
{
    [Inject]
    private IConfiguration Configuration { get; set; } = default!;

    /// <summary>
    /// A non-empty PathBase gets a trailing slash appended, so "/cy" becomes "/cy/"; a missing or
    /// empty value yields "/".
    /// </summary>
    private string BaseHref => (Configuration["PathBase"] ?? "") is { Length: > 0 } pb ? pb + "/" : "/";
}

/*
 * Exposes, under one versioned route group, endpoints that let an authenticated API caller read
 * and additively create sites, people and alarm panels for its own tenant. Every route shares the
 * group's tag, the "api" rate-limit policy and a filter that marks the response as not cacheable;
 * each route then adds its own read or write scope policy. Handlers take the tenant from the
 * caller's claims through ApiCaller and hand the work to ProvisioningService. The three ensure
 * handlers run the same steps in order: cap the body size, deserialize the JSON, validate without
 * touching storage, call the service, then turn its outcome into 409, 201 or 200.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;
using Cyrerix.Services;

namespace Cyrerix.Frontends;

/// <summary>
/// The programmatic provisioning surface under <c>/api/v1</c>, behind the scopes
/// <c>api:sites:read</c>/<c>api:sites:write</c>: reading lists the organisation's sites, people and
/// panels with their tokens and codes, and ensuring adds anything missing — never changing what exists.
/// </summary>
public static class ProvisioningApi
{
    /// <summary>The OpenAPI document group name.</summary>
    public const string GroupName = "provisioning";

    /// <summary>The body cap for the ensure endpoints, enforced before anything is parsed.</summary>
    public const int MaxBodyBytes = 256 * 1024;

    /// <summary>
    /// Registers all six routes on one group, so the shared filter, tag and rate limiter apply to
    /// each of them, while the read or write authorization policy is attached per route.
    /// </summary>
    public static void MapProvisioningApi(this IEndpointRouteBuilder app)
    {
        // Route paths below are relative to this prefix, so "/sites" is served at "/api/v1/sites"
        // and the Location URLs built in the handlers must repeat the prefix.
        var api = app.MapGroup("/api/v1")
            .WithGroupName(GroupName)
            .WithTags("Provisioning")
            .RequireRateLimiting("api")
            .AddEndpointFilter(async (ctx, next) =>
            {
                // Never cache API responses.
                ctx.HttpContext.Response.Headers.CacheControl = "no-store";
                // The header is set before the handler runs, so it is already on the response
                // whatever result the handler returns.
                return await next(ctx);
            });

        // The Produces calls only describe responses for the OpenAPI document; they do not enforce
        // or shape what the handler returns.
        api.MapGet("/sites", ListSites)
            .WithName("ListSites")
            .WithSummary("List the organisation's sites")
            .Produces<ApiSiteList>()
            .Produces<ApiError>(StatusCodes.Status401Unauthorized)
            .Produces<ApiError>(StatusCodes.Status403Forbidden)
            .Produces<ApiError>(StatusCodes.Status429TooManyRequests)
            .RequireAuthorization("api:sites:read");

        // The int constraint means a non-numeric id never matches this route, so GetSite only ever
        // receives a parsed integer.
        api.MapGet("/sites/{id:int}", GetSite)
            .WithName("GetSite")
            .WithSummary("Get a site with its sensors, including their ingest tokens")
            .Produces<ApiSiteDetail>()
            .Produces<ApiError>(StatusCodes.Status404NotFound)
            .Produces<ApiError>(StatusCodes.Status401Unauthorized)
            .Produces<ApiError>(StatusCodes.Status403Forbidden)
            .Produces<ApiError>(StatusCodes.Status429TooManyRequests)
            .RequireAuthorization("api:sites:read");

        // Needs the write scope; the description text is what API consumers see, and the 409 it
        // promises comes from the service outcome checked in EnsureSite.
        api.MapPost("/sites/ensure", EnsureSite)
            .WithName("EnsureSite")
            .WithSummary("Create a site and its sensors if they do not exist (idempotent, never changes existing sensors)")
            .WithDescription(
                "Matches the site and its sensors by name (trimmed, case-insensitive). Missing ones are created; "
                + "existing ones are returned unchanged. A same-name sensor with a different type is a 409 and nothing "
                + "is written. Returns 201 when the site was created, otherwise 200, with every sensor of the site "
                + "and its ingest token.")
            .Accepts<EnsureSiteRequest>("application/json")
            .Produces<EnsureSiteResponse>()
            .Produces<EnsureSiteResponse>(StatusCodes.Status201Created)
            .Produces<ApiError>(StatusCodes.Status400BadRequest)
            .Produces<ApiError>(StatusCodes.Status409Conflict)
            .Produces(StatusCodes.Status413PayloadTooLarge)
            .Produces<ApiError>(StatusCodes.Status401Unauthorized)
            .Produces<ApiError>(StatusCodes.Status403Forbidden)
            .Produces<ApiError>(StatusCodes.Status429TooManyRequests)
            .RequireAuthorization("api:sites:write");

        // Read scope is enough here even though the listing includes each person's token.
        api.MapGet("/people", ListPeople)
            .WithName("ListPeople")
            .WithSummary("List the organisation's people, including their Pulse tokens")
            .Produces<ApiPersonList>()
            .Produces<ApiError>(StatusCodes.Status401Unauthorized)
            .Produces<ApiError>(StatusCodes.Status403Forbidden)
            .Produces<ApiError>(StatusCodes.Status429TooManyRequests)
            .RequireAuthorization("api:sites:read");

        // Unlike the site and panel ensures, no 409 is declared, and EnsurePeople has no conflict
        // branch.
        api.MapPost("/people/ensure", EnsurePeople)
            .WithName("EnsurePeople")
            .WithSummary("Create people if they do not exist (idempotent, never changes existing people)")
            .WithDescription(
                "Matches people by name (trimmed, case-insensitive). Missing ones are created with their Pulse "
                + "tracker, so the returned token accepts person events (Movement, PanicAlarm, Keepalive) at once "
                + "when pulseEnabled is true; existing ones are returned unchanged. Returns 201 when anyone was "
                + "created, otherwise 200, with every requested person and their token.")
            .Accepts<EnsurePeopleRequest>("application/json")
            .Produces<EnsurePeopleResponse>()
            .Produces<EnsurePeopleResponse>(StatusCodes.Status201Created)
            .Produces<ApiError>(StatusCodes.Status400BadRequest)
            .Produces(StatusCodes.Status413PayloadTooLarge)
            .Produces<ApiError>(StatusCodes.Status401Unauthorized)
            .Produces<ApiError>(StatusCodes.Status403Forbidden)
            .Produces<ApiError>(StatusCodes.Status429TooManyRequests)
            .RequireAuthorization("api:sites:write");

        // Lists panels with their account codes and zones under the read scope.
        api.MapGet("/panels", ListPanels)
            .WithName("ListPanels")
            .WithSummary("List the organisation's alarm panels with their account codes and zones")
            .Produces<ApiPanelList>()
            .Produces<ApiError>(StatusCodes.Status401Unauthorized)
            .Produces<ApiError>(StatusCodes.Status403Forbidden)
            .Produces<ApiError>(StatusCodes.Status429TooManyRequests)
            .RequireAuthorization("api:sites:read");

        // The 409 here covers a taken account code, surfaced through the Conflict field of the
        // service outcome.
        api.MapPost("/panels/ensure", EnsurePanels)
            .WithName("EnsurePanels")
            .WithSummary("Create alarm panels and their zones if they do not exist (idempotent, additive)")
            .WithDescription(
                "Matches panels by name (trimmed, case-insensitive) and their zones by number. Missing panels are "
                + "created, in the named site when siteName is given (the site must exist), with the requested "
                + "accountCode or a random one; account codes are unique across all organisations, so a taken one is "
                + "a 409. Existing panels keep their account code, site and zone names and only gain the zones they "
                + "lack. The returned accountCode is what a panel puts in its SIA DC-09 / Contact ID frames. "
                + "Returns 201 when any panel was created, otherwise 200.")
            .Accepts<EnsurePanelsRequest>("application/json")
            .Produces<EnsurePanelsResponse>()
            .Produces<EnsurePanelsResponse>(StatusCodes.Status201Created)
            .Produces<ApiError>(StatusCodes.Status400BadRequest)
            .Produces<ApiError>(StatusCodes.Status409Conflict)
            .Produces(StatusCodes.Status413PayloadTooLarge)
            .Produces<ApiError>(StatusCodes.Status401Unauthorized)
            .Produces<ApiError>(StatusCodes.Status403Forbidden)
            .Produces<ApiError>(StatusCodes.Status429TooManyRequests)
            .RequireAuthorization("api:sites:write");
    }

    /// <summary>
    /// The tenant comes only from the caller's claims, not from the request, so the listing is
    /// asked for that tenant alone.
    /// </summary>
    private static async Task<IResult> ListPanels(HttpContext ctx, ProvisioningService provisioning)
    {
        var caller = ApiCaller.From(ctx.User);
        var panels = await provisioning.ListPanelsAsync(caller.TenantId, ctx.RequestAborted);
        return Results.Ok(panels);
    }

    private static async Task<IResult> EnsurePanels(HttpContext ctx, ProvisioningService provisioning)
    {
        // Cap this body well under the default limit; everything else stays untouched.
        var sizeFeature = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // The pattern skips the assignment when the feature is absent or read-only; in both cases
        // the Content-Length check below still applies.
        if (sizeFeature is { IsReadOnly: false })
            sizeFeature.MaxRequestBodySize = MaxBodyBytes;
        // ContentLength is nullable; a missing length (for example a chunked body) compares false
        // and falls through to the read, where the server limit set above raises the 413 caught
        // below. With a declared length of 262145 bytes against the cap of 262144, this returns
        // 413 and the message reads 256 KB.
        if (ctx.Request.ContentLength > MaxBodyBytes)
            return Results.Json(new ApiError($"The request body exceeds {MaxBodyBytes / 1024} KB."), statusCode: StatusCodes.Status413PayloadTooLarge);

        EnsurePanelsRequest? request;
        try
        {
            // A body that is the JSON literal null deserializes to a null request, which is passed
            // to the validator unchanged.
            request = await ctx.Request.ReadFromJsonAsync<EnsurePanelsRequest>(ctx.RequestAborted);
        }
        catch (JsonException ex)
        {
            // The serializer's message goes back to the client, so it can point at the bad token
            // or path.
            return Results.BadRequest(new ApiError("Invalid JSON: " + ex.Message));
        }
        catch (BadHttpRequestException ex) when (ex.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            return Results.Json(new ApiError($"The request body exceeds {MaxBodyBytes / 1024} KB."), statusCode: StatusCodes.Status413PayloadTooLarge);
        }

        // Validation runs before any service call, so an invalid body causes no storage work and
        // no partial writes.
        var problems = ProvisioningService.ValidatePanels(request);
        if (problems.Count > 0)
            return Results.BadRequest(new ApiError("The request is invalid.", problems));

        var caller = ApiCaller.From(ctx.User);
        // The outcome carries either a conflict or a result; the null-forgiving access to Result
        // below relies on a non-null Result whenever Conflict is null.
        var outcome = await provisioning.EnsurePanelsAsync(caller.TenantId, request!, caller, ctx.RequestAborted);
        if (outcome.Conflict is { } conflict)
            return Results.Conflict(conflict);

        // Created is a count here: one new panel among several existing ones is enough to make the
        // response 201, with the collection path as the location.
        return outcome.Result!.Created > 0
            ? Results.Created("/api/v1/panels", outcome.Result)
            : Results.Ok(outcome.Result);
    }

    /// <summary>
    /// Same tenant-scoped pattern as ListPanels, returning people together with their tokens.
    /// </summary>
    private static async Task<IResult> ListPeople(HttpContext ctx, ProvisioningService provisioning)
    {
        var caller = ApiCaller.From(ctx.User);
        var people = await provisioning.ListPeopleAsync(caller.TenantId, ctx.RequestAborted);
        return Results.Ok(people);
    }

    /// <summary>
    /// Follows the same size, parse and validate sequence as EnsurePanels, but the service returns
    /// its result directly, with no conflict case.
    /// </summary>
    private static async Task<IResult> EnsurePeople(HttpContext ctx, ProvisioningService provisioning)
    {
        // Cap this body well under the default limit; everything else stays untouched.
        var sizeFeature = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (sizeFeature is { IsReadOnly: false })
            sizeFeature.MaxRequestBodySize = MaxBodyBytes;
        if (ctx.Request.ContentLength > MaxBodyBytes)
            return Results.Json(new ApiError($"The request body exceeds {MaxBodyBytes / 1024} KB."), statusCode: StatusCodes.Status413PayloadTooLarge);

        EnsurePeopleRequest? request;
        try
        {
            request = await ctx.Request.ReadFromJsonAsync<EnsurePeopleRequest>(ctx.RequestAborted);
        }
        catch (JsonException ex)
        {
            return Results.BadRequest(new ApiError("Invalid JSON: " + ex.Message));
        }
        catch (BadHttpRequestException ex) when (ex.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            return Results.Json(new ApiError($"The request body exceeds {MaxBodyBytes / 1024} KB."), statusCode: StatusCodes.Status413PayloadTooLarge);
        }

        // People use their own validator; each ensure endpoint checks its own request shape.
        var problems = ProvisioningService.ValidatePeople(request);
        if (problems.Count > 0)
            return Results.BadRequest(new ApiError("The request is invalid.", problems));

        var caller = ApiCaller.From(ctx.User);
        var result = await provisioning.EnsurePeopleAsync(caller.TenantId, request!, caller, ctx.RequestAborted);
        // As with panels, any created person (Created above zero) makes the response 201; a
        // request that only names existing people gets 200 with the same body shape.
        return result.Created > 0
            ? Results.Created("/api/v1/people", result)
            : Results.Ok(result);
    }

    /// <summary>
    /// Returns the tenant's sites through the service with no filtering in the handler.
    /// </summary>
    private static async Task<IResult> ListSites(HttpContext ctx, ProvisioningService provisioning)
    {
        var caller = ApiCaller.From(ctx.User);
        var sites = await provisioning.ListSitesAsync(caller.TenantId, ctx.RequestAborted);
        return Results.Ok(sites);
    }

    /// <summary>
    /// The id comes from the route and the tenant from the caller's claims; both go to the service,
    /// and a null result becomes 404.
    /// </summary>
    private static async Task<IResult> GetSite(int id, HttpContext ctx, ProvisioningService provisioning)
    {
        var caller = ApiCaller.From(ctx.User);
        var detail = await provisioning.GetSiteAsync(caller.TenantId, id, ctx.RequestAborted);
        return detail is null
            ? Results.NotFound(new ApiError("Site not found."))
            : Results.Ok(detail);
    }

    /// <summary>
    /// Same body cap and parsing steps as the other ensure handlers, for a single site with its
    /// sensors.
    /// </summary>
    private static async Task<IResult> EnsureSite(HttpContext ctx, ProvisioningService provisioning)
    {
        // Cap this body well under the default limit; everything else stays untouched.
        var sizeFeature = ctx.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (sizeFeature is { IsReadOnly: false })
            sizeFeature.MaxRequestBodySize = MaxBodyBytes;
        if (ctx.Request.ContentLength > MaxBodyBytes)
            return Results.Json(new ApiError($"The request body exceeds {MaxBodyBytes / 1024} KB."), statusCode: StatusCodes.Status413PayloadTooLarge);

        EnsureSiteRequest? request;
        try
        {
            request = await ctx.Request.ReadFromJsonAsync<EnsureSiteRequest>(ctx.RequestAborted);
        }
        catch (JsonException ex)
        {
            return Results.BadRequest(new ApiError("Invalid JSON: " + ex.Message));
        }
        catch (BadHttpRequestException ex) when (ex.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            return Results.Json(new ApiError($"The request body exceeds {MaxBodyBytes / 1024} KB."), statusCode: StatusCodes.Status413PayloadTooLarge);
        }

        // The site request is checked by the plain Validate, distinct from the panel and people
        // validators.
        var problems = ProvisioningService.Validate(request);
        if (problems.Count > 0)
            return Results.BadRequest(new ApiError("The request is invalid.", problems));

        var caller = ApiCaller.From(ctx.User);
        // A conflict, such as a same-name sensor of a different type, comes back in the outcome
        // instead of as an exception.
        var outcome = await provisioning.EnsureSiteAsync(caller.TenantId, request!, caller, ctx.RequestAborted);
        if (outcome.Conflict is { } conflict)
            return Results.Conflict(conflict);

        // Created is a boolean for sites, unlike the counts used for panels and people, and the
        // location points at the GetSite route for the site's id.
        return outcome.Result!.Created
            ? Results.Created($"/api/v1/sites/{outcome.Result.Id}", outcome.Result)
            : Results.Ok(outcome.Result);
    }
}

/*
 * Registers a separate Swashbuckle document named "provisioning", sorts endpoints into documents
 * by API group name, and adds a filter that puts a bearer-key security scheme on that document
 * alone. Configure runs on the SwaggerGen options; the filter then acts only when the provisioning
 * document is generated.
 */
using Microsoft.OpenApi;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace Cyrerix.Frontends;

// Swagger setup for the provisioning API, kept in its own document apart from the other APIs.
public static class ProvisioningSwagger
{
    public const string DocName = "provisioning";
    private const string SchemeId = "Bearer";

    public static void Configure(SwaggerGenOptions c)
    {
        c.SwaggerDoc(DocName, new OpenApiInfo
        {
            Title = "Cyrerix Provisioning API",
            Version = "v1",
            Description =
                "Create and list sites, sensors and people for your organisation.\r\n\r\n" +
                "## Authentication\r\n" +
                "Create an API key on **My Account → API keys** (owners and admins) and send it as\r\n" +
                "`Authorization: Bearer rvr_…`. Keys are scoped (`sites:read`, `sites:write`), can expire and can be\r\n" +
                "revoked; a key stops working when its creator is no longer an owner or admin. HTTPS is required.\r\n\r\n" +
                "Responses include sensor and Pulse ingest tokens: treat them as secrets.",
        });
        // The provisioning document takes only endpoints grouped "provisioning", and every other
        // document takes only ungrouped endpoints, so an endpoint with any other group name
        // appears in no document.
        c.DocInclusionPredicate((doc, api) => doc == DocName ? api.GroupName == DocName : api.GroupName is null);
        c.DocumentFilter<BearerDocumentFilter>();
    }

    // Adds the bearer security scheme to the provisioning document and requires it for the whole document.
    private sealed class BearerDocumentFilter : IDocumentFilter
    {
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            // The filter is registered for all documents, so this guard keeps the scheme out of
            // the others.
            if (context.DocumentName != DocName) return;
            swaggerDoc.Components ??= new OpenApiComponents();
            swaggerDoc.Components.SecuritySchemes ??= new Dictionary<string, IOpenApiSecurityScheme>();
            // Setting by key replaces an existing "Bearer" entry instead of throwing.
            swaggerDoc.Components.SecuritySchemes[SchemeId] = new OpenApiSecurityScheme
            {
                Type = SecuritySchemeType.Http,
                Scheme = "bearer",
                BearerFormat = "rvr_<id>_<secret>",
                Description = "Tenant API key from My Account → API keys.",
            };
            // Required at document level, not per operation.
            swaggerDoc.Security ??= new List<OpenApiSecurityRequirement>();
            // The reference names the scheme id registered above in this same document; bearer
            // schemes take an empty scope list.
            swaggerDoc.Security.Add(new OpenApiSecurityRequirement
            {
                [new OpenApiSecuritySchemeReference(SchemeId, swaggerDoc)] = new List<string>(),
            });
        }
    }
}

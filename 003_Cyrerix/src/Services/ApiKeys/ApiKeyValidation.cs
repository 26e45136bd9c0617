/*
 * Holds the result of checking an API key: on success, the key's tenant, id, name, creator and
 * scopes; on failure, a reason and optionally the key id.
 */
using System.Collections.Generic;
using Cyrerix.Models;

namespace Cyrerix.Services.ApiKeys
{
    public sealed record ApiKeyValidation(
        bool Success,
        ApiKeyFailure? Failure,
        string KeyId,
        int TenantId = 0,
        int Id = 0,
        string Name = "",
        string? CreatorUserId = "",
        IReadOnlyList<string> Scopes = default!)
    {
        /// <summary>
        /// Failed results have zero tenant and id, empty name and creator, and null scopes; KeyId
        /// stays null unless the caller passes it.
        /// </summary>
        public static ApiKeyValidation Fail(ApiKeyFailure reason, string? keyId = null)
            => new ApiKeyValidation(false, reason, keyId!, 0, 0, "", "", null!);
    }
}

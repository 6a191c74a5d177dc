using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Options;

namespace Ralratec.AspNetCore;

/// <summary>
/// Default <see cref="IRalratecUserResolver"/>: reads the end user from the signed-in
/// ASP.NET Core user's claims.
/// </summary>
/// <remarks>
/// The host's authentication middleware / filter establishes <c>HttpContext.User</c>; this
/// maps it onto the minting request:
/// <list type="bullet">
///   <item><c>ExternalUserRef</c>: from <c>ClaimTypes.NameIdentifier</c>, falling back to the
///   JWT <c>sub</c> claim. An unauthenticated request (no identity), or a signed-in user with
///   neither claim, returns <see langword="null"/> — the token then carries no user.
///   Deliberately no email fallback.</item>
///   <item><c>DisplayName</c>: from <c>ClaimTypes.Name</c>, falling back to the JWT <c>name</c>
///   claim and emitted only when <see cref="RalratecServerOptions.IncludeDisplayName"/> is true.</item>
///   <item><c>Roles</c>: the <see cref="RalratecServerOptions.AdminRole"/> when the user has it.
///   </item>
///   <item>Sub-organization: from <see cref="RalratecServerOptions.SubOrgClaim"/> when configured.</item>
/// </list>
/// Swap in your own resolver via DI
/// (<c>services.AddScoped&lt;IRalratecUserResolver, MyResolver&gt;()</c>) for group/team roles,
/// multi-tenant org ids, or a database user profile.
/// </remarks>
public sealed class ClaimsRalratecUserResolver : IRalratecUserResolver
{
    private readonly RalratecServerOptions _options;

    public ClaimsRalratecUserResolver(IOptions<RalratecServerOptions> options)
    {
        _options = (options ?? throw new ArgumentNullException(nameof(options))).Value;
    }

    /// <inheritdoc />
    public ValueTask<RalratecUser?> ResolveAsync(HttpContext context)
    {
        var principal = context.User;
        // Comparing with true treats a missing principal or identity the same as an anonymous
        // user, so neither case throws.
        if (principal?.Identity?.IsAuthenticated != true)
        {
            return ValueTask.FromResult<RalratecUser?>(null);
        }

        var externalUserRef = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value
                              ?? principal.FindFirst("sub")?.Value;
        // The ?? falls back to "sub" only when NameIdentifier is absent; a NameIdentifier claim
        // with an empty value ends here as null without checking "sub".
        if (string.IsNullOrEmpty(externalUserRef))
        {
            return ValueTask.FromResult<RalratecUser?>(null);
        }

        string? displayName = null;
        if (_options.IncludeDisplayName)
        {
            displayName = principal.FindFirst(ClaimTypes.Name)?.Value
                          ?? principal.FindFirst("name")?.Value;
        }

        // An empty AdminRole disables the admin flag for everyone instead of matching an empty
        // role name.
        var isAdmin = !string.IsNullOrEmpty(_options.AdminRole)
                      && principal.IsInRole(_options.AdminRole);

        var subOrgRef = string.IsNullOrEmpty(_options.SubOrgClaim)
            ? null
            : principal.FindFirst(_options.SubOrgClaim)?.Value;

        // Blank display names and sub-org values are sent as null, so an empty claim never reaches
        // the token as an empty string.
        return new ValueTask<RalratecUser?>(new RalratecUser(
            externalUserRef,
            string.IsNullOrEmpty(displayName) ? null : displayName,
            isAdmin,
            string.IsNullOrEmpty(subOrgRef) ? null : subOrgRef));
    }
}

using Microsoft.AspNetCore.Http;

namespace Ralratec.AspNetCore;

/// <summary>
/// Tells the proxy who the signed-in end user is. Resolved from the request's services on
/// every call; <see langword="null"/> means nobody is signed in.
/// </summary>
public interface IRalratecUserResolver
{
    ValueTask<RalratecUser?> ResolveAsync(HttpContext context);
}

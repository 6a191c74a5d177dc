// Example host: serves the Ralratec routes to signed-in users. POST /login stands in for the
// host's own sign-in.
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Ralratec.AspNetCore;

var builder = WebApplication.CreateBuilder(args);
// The same configured role name is required by the RalratecAdmin policy and stamped onto admin
// sign-ins, so the two always match.
var adminRole = builder.Configuration["Ralratec:AdminRole"]!;
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(o =>
{
    // Answer API calls with 401/403 instead of redirecting to a login page.
    o.Events.OnRedirectToLogin = c => { c.Response.StatusCode = StatusCodes.Status401Unauthorized; return Task.CompletedTask; };
    o.Events.OnRedirectToAccessDenied = c => { c.Response.StatusCode = StatusCodes.Status403Forbidden; return Task.CompletedTask; };
});
builder.Services.AddAuthorization(o => o.AddPolicy("RalratecAdmin", p => p.RequireRole(adminRole)));
builder.Services.AddRalratec(builder.Configuration.GetSection("Ralratec"));

var app = builder.Build();

// userId, name, org and admin bind from the query string. admin=true adds the configured role,
// which lets the session pass the RalratecAdmin policy.
app.MapPost("/login", async (HttpContext ctx, string userId, string? name, string? org, bool admin = false) =>
{
    var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, userId) };
    if (name is not null) claims.Add(new Claim(ClaimTypes.Name, name));
    if (org is not null) claims.Add(new Claim("org", org));
    if (admin) claims.Add(new Claim(ClaimTypes.Role, adminRole));
    // Passing the cookie scheme as the authentication type makes the identity authenticated.
    // SignInAsync then issues the cookie that later requests present.
    await ctx.SignInAsync(new ClaimsPrincipal(new ClaimsIdentity(claims, CookieAuthenticationDefaults.AuthenticationScheme)));
    return Results.NoContent();
});

var ralratec = app.MapRalratec();
// Runtime routes need any signed-in user. Because of the cookie events above, callers without a
// cookie get 401 rather than a redirect.
ralratec.Runtime.RequireAuthorization();
// Authoring routes also need the admin role, and signed-in users without it get 403.
ralratec.Authoring.RequireAuthorization("RalratecAdmin");

app.Run();

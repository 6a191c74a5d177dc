/*
 * Runs AddRalratec and MapRalratec on an in-memory TestServer, as a real host would. A middleware
 * copies User into every request. The Upstream handler replaces the primary handler of the
 * library's HttpClient, so every outbound call is recorded in Sent and answered by Answer without
 * any network. Tests call StartAsync, then set SignIn and Answer as needed, send through Client or
 * SendAsync, and inspect Sent or ReportAsync. Parallel test runs are turned off for the whole
 * assembly, so tests that share static state cannot overlap.
 */
using System.Net;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralratec.AspNetCore.Tests;

/// <summary>A host joined as a real one: AddRalratec and MapRalratec on a TestServer, the user set by
/// the test, and the upstream answered (and recorded) by the primary handler of AddRalratec's builder.</summary>
internal sealed class RalratecHost : IAsyncDisposable
{
    /// <summary>
    /// SendAsync adds this header with the value "1" unless csrf is false. The guard tests show
    /// that state-changing calls without it are refused.
    /// </summary>
    public const string Csrf = "X-Ralratec-Csrf";
    private WebApplication _app = null!;

    /// <summary>
    /// The handler can add to Sent from the detached failure report, so writers and ReportAsync
    /// lock on the list itself.
    /// </summary>
    public List<(HttpRequestMessage Request, byte[] Body)> Sent { get; } = new();
    /// <summary>
    /// By default the upstream answers 200 with {"ok":true}, which many route tests compare
    /// against.
    /// </summary>
    public Func<HttpRequestMessage, HttpResponseMessage> Answer { get; set; } = _ => Json(HttpStatusCode.OK, "{\"ok\":true}");
    /// <summary>
    /// An identity with no authentication type is unauthenticated, so a host starts with nobody
    /// signed in.
    /// </summary>
    public ClaimsPrincipal User { get; set; } = new(new ClaimsIdentity());
    public HttpClient Client { get; private set; } = null!;
    public RalratecEndpoints Endpoints { get; private set; } = null!;
    public IServiceProvider Services => _app.Services;

    public static async Task<RalratecHost> StartAsync(
        Action<RalratecServerOptions>? configure = null, string prefix = "/ralratec", Action<RalratecEndpoints>? map = null)
    {
        var host = new RalratecHost();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // Valid settings are set first and configure runs last, so a test can override or break
        // any one of them.
        builder.Services.AddRalratec(o =>
            {
                o.BaseUrl = "http://ralratec.test/v1";
                o.SdkKey = "sdk-key";
                o.EndUserSalt = "salt";
                o.AdminRole = "admin";
                o.SubOrgClaim = "org";
                configure?.Invoke(o);
            })
            .ConfigurePrimaryHttpMessageHandler(() => new Upstream(host));
        host._app = builder.Build();
        // The middleware is added before MapRalratec and reads host.User on every request, so a
        // later SignIn switches the user on a host that is already running.
        host._app.Use((ctx, next) =>
        {
            ctx.User = host.User;
            return next();
        });
        host.Endpoints = host._app.MapRalratec(prefix, map);
        await host._app.StartAsync();
        host.Client = host._app.GetTestClient();
        return host;
    }

    /// <summary>
    /// The role claim is always "admin" and the sub-org claim type is "org", matching AdminRole and
    /// SubOrgClaim in StartAsync. The "test" authentication type makes the identity authenticated.
    /// </summary>
    public RalratecHost SignIn(string id, string? name = null, bool admin = false, string? org = null)
    {
        var claims = new List<Claim> { new(ClaimTypes.NameIdentifier, id) };
        if (name is not null) claims.Add(new Claim(ClaimTypes.Name, name));
        if (admin) claims.Add(new Claim(ClaimTypes.Role, "admin"));
        if (org is not null) claims.Add(new Claim("org", org));
        User = new ClaimsPrincipal(new ClaimsIdentity(claims, "test"));
        return this;
    }

    public Task<HttpResponseMessage> SendAsync(
        HttpMethod method, string path, HttpContent? content = null, bool csrf = true, string? idempotencyKey = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = content };
        if (csrf) request.Headers.Add(Csrf, "1");
        if (idempotencyKey is not null) request.Headers.Add("Idempotency-Key", idempotencyKey);
        return Client.SendAsync(request);
    }

    /// <summary>
    /// Repeated values are joined with commas. An absent header gives null, which tests assert for
    /// headers that must not be sent.
    /// </summary>
    public static string? Header(HttpRequestMessage request, string name) =>
        request.Headers.TryGetValues(name, out var values) ? string.Join(",", values) : null;

    public static StringContent JsonBody(string json) => new(json, Encoding.UTF8, "application/json");

    public static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>Waits for the detached failure report.</summary>
    public async Task<(HttpRequestMessage Request, byte[] Body)?> ReportAsync()
    {
        // Polls up to 100 times at 20 ms intervals, about two seconds in all, before giving up
        // with null.
        for (var i = 0; i < 100; i++)
        {
            lock (Sent)
            {
                // Only event posts whose body names the customer_backend source count. An events
                // call relayed from the browser, such as the "{}" bodies in the budget test, is
                // ignored.
                var report = Sent.FirstOrDefault(s => s.Request.RequestUri!.AbsolutePath == "/v1/events" &&
                                                      Encoding.UTF8.GetString(s.Body).Contains("\"source\":\"customer_backend\""));
                // When nothing matches, FirstOrDefault yields a default tuple whose Request is
                // null.
                if (report.Request is not null) return report;
            }

            await Task.Delay(20);
        }

        return null;
    }

    public async ValueTask DisposeAsync() => await _app.DisposeAsync();

    private sealed class Upstream(RalratecHost host) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The whole body is read before answering, so streamed uploads are captured in full
            // and can be compared byte for byte.
            var body = request.Content is null ? Array.Empty<byte>() : await request.Content.ReadAsByteArrayAsync(cancellationToken);
            lock (host.Sent) host.Sent.Add((request, body));
            return host.Answer(request);
        }
    }
}

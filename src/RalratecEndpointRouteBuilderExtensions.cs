/*
 * Maps a fixed set of HTTP endpoints under a normalized prefix, each forwarding to one shared
 * RalratecProxy, and files each endpoint into the Runtime or Authoring group of the returned
 * RalratecEndpoints. AddRalratec must have run first: the options and the proxy are resolved here
 * at mapping time, and a missing proxy throws straight away. Every handler is wrapped so it runs
 * inside a RalratecCorrelation scope started from the x-correlation-id request header. Each Route
 * descriptor pairs a local pattern with a function that builds the upstream relative path from
 * escaped route values. The optional configure callback runs only after every endpoint is mapped
 * and tracked, so group conventions applied there reach all of them.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Ralratec.Sdk;

namespace Ralratec.AspNetCore;

/// <summary>
/// <c>app.MapRalratec(...)</c> — serves the integration surface by proxying to the
/// Ralratec API.
/// </summary>
public static class RalratecEndpointRouteBuilderExtensions
{
    /// <summary>
    /// Maps the full Ralratec integration surface under <paramref name="prefix"/> (default
    /// <c>/ralratec</c>), split into <see cref="RalratecEndpoints.Runtime"/> and
    /// <see cref="RalratecEndpoints.Authoring"/> endpoint groups for per-group auth:
    /// <code>
    /// var ralratec = app.MapRalratec();
    /// ralratec.Runtime.RequireAuthorization(); // learner minting/sessions
    /// ralratec.Authoring.RequireAuthorization("RalratecAdmin"); // org data, admin-gated
    /// </code>
    /// Session minting wires the signed-in user automatically; each call runs in a
    /// <see cref="RalratecCorrelation"/> scope taken from the <c>x-correlation-id</c> header.
    /// </summary>
    public static RalratecEndpoints MapRalratec(
        this IEndpointRouteBuilder endpoints,
        string prefix = "/ralratec",
        Action<RalratecEndpoints>? configure = null)
    {
        if (endpoints is null)
        {
            throw new ArgumentNullException(nameof(endpoints));
        }

        // A null prefix throws, but an empty or slash-only prefix is accepted and maps the
        // endpoints at the application root.
        if (prefix is null)
        {
            throw new ArgumentNullException(nameof(prefix));
        }

        // Eagerly resolve both so a half-registered setup fails at startup, not per-request.
        _ = endpoints.ServiceProvider.GetRequiredService<IOptions<RalratecServerOptions>>().Value;
        // GetService is used instead of GetRequiredService so the error can say which registration
        // call is missing. Every handler closes over this one proxy instance for the app's
        // lifetime.
        var proxy = endpoints.ServiceProvider.GetService<RalratecProxy>()
                    ?? throw new InvalidOperationException(
                        "Call services.AddRalratec(…) before app.MapRalratec(…).");

        // Leading and trailing slashes are dropped and one is added back, e.g. "ralratec/" or
        // "/ralratec/" both become "/ralratec".
        var root = "/" + prefix.Trim('/');
        // Empty, "/" or "//" all trim to "", so root becomes "/". It is cleared so that patterns
        // join as "/me" rather than "//me".
        if (root == "/")
        {
            root = string.Empty;
        }

        // The public Prefix reports "/" for a root mapping, while the internal root stays empty so
        // pattern concatenation stays correct.
        var result = new RalratecEndpoints(root.Length == 0 ? "/" : root);
        var runtime = result.Runtime;
        var authoring = result.Authoring;

        // Maps an endpoint, runs it in a correlation scope, and files it in a group. Each
        // endpoint gets the display name "Ralratec " + name.
        void AddEndpoint(RalratecEndpointGroup group, string method, string pattern, string name, RequestDelegate handler)
        {
            // The wrapper is built once per endpoint at mapping time and runs per request. It
            // keeps the correlation scope open across the awaited handler.
            RequestDelegate correlated = async ctx =>
            {
                // A missing header gives StringValues.Empty, whose ToString is the empty string,
                // so Begin always gets a non-null value. The using disposes the scope even if the
                // handler throws.
                using (RalratecCorrelation.Begin(ctx.Request.Headers["x-correlation-id"].ToString()))
                {
                    await handler(ctx).ConfigureAwait(false);
                }
            };
            // One method per endpoint, e.g. root "/ralratec", pattern "sessions/{id}" and name
            // "get session" give "/ralratec/sessions/{id}" with display name "Ralratec get
            // session".
            var builder = endpoints.MapMethods(root + "/" + pattern, new[] { method }, correlated).WithDisplayName("Ralratec " + name);
            // Tracking here lets later conventions on the group, or on RalratecEndpoints, fan out
            // to this endpoint. Conventions applied before this call would not reach it.
            group.Track(builder);
        }

        // Wraps AddEndpoint for proxied routes. The Route descriptor is created once at mapping
        // time and shared by every request to that endpoint.
        void Route(
            RalratecEndpointGroup group,
            string method,
            string pattern,
            string name,
            RalratecProxy.Route route)
        {
            // The handler passes the per-route descriptor into the shared proxy's HandleAsync.
            AddEndpoint(group, method, pattern, name, ctx => proxy.HandleAsync(ctx, route));
        }

        // Local alias so the many JSON-bodied routes below stay short.
        var json = RalratecProxy.BodyKind.Json;

        // ---- Runtime channel -------------------------------------------------------------
        AddEndpoint(
            runtime,
            "GET",
            "me",
            "me",
            proxy.HandleMeAsync);

        // Every runtime route passes authoring: false and every authoring route authoring: true; keep
        // that split when adding routes. Session start is the only route marked IsSessionStart.
        Route(
            runtime,
            "POST",
            "sessions",
            "start session",
            new RalratecProxy.Route("POST", _ => "sessions", authoring: false)
            {
                Body = json,
                InjectEndUser = true,
                IsSessionStart = true,
            });

        // The path function escapes the id route value, e.g. id "a/b" gives "sessions/a%2Fb", so a
        // value cannot add upstream path segments.
        Route(
            runtime,
            "GET",
            "sessions/{id}",
            "get session",
            new RalratecProxy.Route("GET", c => "sessions/" + Escape(c), authoring: false) { SessionScoped = true });

        // Session-scoped with a JSON body, the same flag pair used by the message and event routes
        // below.
        Route(
            runtime,
            "POST",
            "sessions/{id}/end",
            "end session",
            new RalratecProxy.Route("POST", c => "sessions/" + Escape(c) + "/end", authoring: false)
            {
                SessionScoped = true,
                Body = json,
            });

        Route(
            runtime,
            "POST",
            "sessions/{id}/messages",
            "send message",
            new RalratecProxy.Route("POST", c => "sessions/" + Escape(c) + "/messages", authoring: false)
            {
                SessionScoped = true,
                Body = json,
            });

        // Same upstream shape as the plain message route plus "/stream", and the only route that
        // sets Stream.
        Route(
            runtime,
            "POST",
            "sessions/{id}/messages/stream",
            "stream message",
            new RalratecProxy.Route("POST", c => "sessions/" + Escape(c) + "/messages/stream", authoring: false)
            {
                SessionScoped = true,
                Body = json,
                Stream = true,
            });

        // Per-session events. Unlike the top-level "events" route below, this one carries
        // SessionScoped.
        Route(
            runtime,
            "POST",
            "sessions/{id}/events",
            "session events",
            new RalratecProxy.Route("POST", c => "sessions/" + Escape(c) + "/events", authoring: false)
            {
                SessionScoped = true,
                Body = json,
            });

        // Has no id in its pattern, so its path function ignores the context and it is not marked
        // SessionScoped.
        Route(
            runtime,
            "POST",
            "events",
            "events",
            new RalratecProxy.Route("POST", _ => "events", authoring: false) { Body = json });

        // ForwardQuery is set here but not on the scorecard route that follows, even though both
        // are session-scoped GETs.
        Route(
            runtime,
            "GET",
            "sessions/{id}/report",
            "session report",
            new RalratecProxy.Route("GET", c => "sessions/" + Escape(c) + "/report", authoring: false)
            {
                SessionScoped = true,
                ForwardQuery = true,
            });

        Route(
            runtime,
            "GET",
            "sessions/{id}/scorecard",
            "get scorecard",
            new RalratecProxy.Route("GET", c => "sessions/" + Escape(c) + "/scorecard", authoring: false)
            {
                SessionScoped = true,
            });

        // The only runtime route that sets ForwardIdempotencyKey, alongside its JSON body.
        Route(
            runtime,
            "POST",
            "sessions/{id}/recordings",
            "start recording",
            new RalratecProxy.Route("POST", c => "sessions/" + Escape(c) + "/recordings", authoring: false)
            {
                SessionScoped = true,
                Body = json,
                ForwardIdempotencyKey = true,
            });

        Route(
            runtime,
            "GET",
            "sessions/{id}/recordings",
            "list recordings",
            new RalratecProxy.Route("GET", c => "sessions/" + Escape(c) + "/recordings", authoring: false)
            {
                SessionScoped = true,
            });

        // RecordingPath combines the escaped id and rid, e.g. id "s1" and rid "r 2" give
        // "sessions/s1/recordings/r%202".
        Route(
            runtime,
            "GET",
            "sessions/{id}/recordings/{rid}",
            "get recording",
            new RalratecProxy.Route("GET", c => RecordingPath(c), authoring: false) { SessionScoped = true });

        // Appends "/parts" to the recording path and sends a JSON body.
        Route(
            runtime,
            "POST",
            "sessions/{id}/recordings/{rid}/parts",
            "sign recording parts",
            new RalratecProxy.Route("POST", c => RecordingPath(c) + "/parts", authoring: false)
            {
                SessionScoped = true,
                Body = json,
            });

        // Same recording path with "/complete", also session-scoped with a JSON body.
        Route(
            runtime,
            "POST",
            "sessions/{id}/recordings/{rid}/complete",
            "complete recording",
            new RalratecProxy.Route("POST", c => RecordingPath(c) + "/complete", authoring: false)
            {
                SessionScoped = true,
                Body = json,
            });

        // Uses the same upstream path as the get-recording route, with DELETE as the method.
        Route(
            runtime,
            "DELETE",
            "sessions/{id}/recordings/{rid}",
            "delete recording",
            new RalratecProxy.Route("DELETE", c => RecordingPath(c), authoring: false) { SessionScoped = true });

        // Gated by the AllowLearnerRecordingPlayback option through the Enabled delegate.
        // DisabledCode and DisabledMessage go to the proxy with the route for when that gate is
        // off.
        Route(
            runtime,
            "GET",
            "sessions/{id}/recordings/{rid}/playback",
            "recording playback",
            new RalratecProxy.Route("GET", c => RecordingPath(c) + "/playback", authoring: false)
            {
                SessionScoped = true,
                Enabled = o => o.AllowLearnerRecordingPlayback,
                DisabledCode = "RECORDING_PLAYBACK_FORBIDDEN",
                DisabledMessage = "Learners cannot play recordings here.",
            });

        // Escapes the id like the session routes but sets no SessionScoped flag.
        Route(
            runtime,
            "GET",
            "placements/{id}",
            "get placement",
            new RalratecProxy.Route("GET", c => "placements/" + Escape(c), authoring: false));

        // Lists avatars and forwards the query string. The POST "avatars" upload of the same path
        // is mapped separately in the Authoring group.
        Route(
            runtime,
            "GET",
            "avatars",
            "list avatars",
            new RalratecProxy.Route("GET", _ => "avatars", authoring: false) { ForwardQuery = true });

        // Runtime read of a single avatar. DELETE and preview routes on the same path live in the
        // Authoring group.
        Route(
            runtime,
            "GET",
            "avatars/{id}",
            "get avatar",
            new RalratecProxy.Route("GET", c => "avatars/" + Escape(c), authoring: false));

        // ---- Authoring channel -----------------------------------------------------------
        Route(
            authoring,
            "GET",
            "reports/sessions",
            "report sessions",
            new RalratecProxy.Route("GET", _ => "reports/sessions", authoring: true) { ForwardQuery = true });

        // Reuses Escape for the id, so "reports/sessions/{id}" upstream mirrors the local pattern,
        // and forwards the query.
        Route(
            authoring,
            "GET",
            "reports/sessions/{id}",
            "report session",
            new RalratecProxy.Route("GET", c => "reports/sessions/" + Escape(c), authoring: true) { ForwardQuery = true });

        // Learner report listing with query forwarding, mirroring the sessions report routes.
        Route(
            authoring,
            "GET",
            "reports/learners",
            "report learners",
            new RalratecProxy.Route("GET", _ => "reports/learners", authoring: true) { ForwardQuery = true });

        // Single learner report, with the id escaped through the same Escape helper.
        Route(
            authoring,
            "GET",
            "reports/learners/{id}",
            "learner report",
            new RalratecProxy.Route("GET", c => "reports/learners/" + Escape(c), authoring: true) { ForwardQuery = true });

        // Unlike the other report routes it sets no ForwardQuery.
        Route(
            authoring,
            "GET",
            "reports/sessions/{id}/recordings",
            "report session recordings",
            new RalratecProxy.Route("GET", c => "reports/sessions/" + Escape(c) + "/recordings", authoring: true));

        // Builds its path inline rather than with RecordingPath because the upstream prefix is
        // "reports/sessions/", not "sessions/".
        Route(
            authoring,
            "GET",
            "reports/sessions/{id}/recordings/{rid}/playback",
            "report recording playback",
            new RalratecProxy.Route(
                "GET",
                c => "reports/sessions/" + Escape(c) + "/recordings/" + RId(c) + "/playback",
                authoring: true));

        // Erase all recordings for an end user identity.
        Route(
            authoring,
            "DELETE",
            "end-users/{ref}/recordings",
            "erase learner recordings",
            new RalratecProxy.Route(
                "DELETE",
                c => "end-users/" + Uri.EscapeDataString(c.Request.RouteValues["ref"]?.ToString() ?? string.Empty) + "/recordings",
                authoring: true));

        // Agent listing with query forwarding. The agent routes below share the "agents/" prefix
        // and differ by method.
        Route(
            authoring,
            "GET",
            "agents",
            "list agents",
            new RalratecProxy.Route("GET", _ => "agents", authoring: true) { ForwardQuery = true });

        // Creates an agent from a JSON body. The literal "agents/generate-rubric" pattern is
        // mapped as its own route.
        Route(
            authoring,
            "POST",
            "agents",
            "create agent",
            new RalratecProxy.Route("POST", _ => "agents", authoring: true) { Body = json });

        // The literal segment "generate-rubric" sits beside the "agents/{id}" patterns. ASP.NET
        // Core routing prefers literal segments over parameters, so this path does not reach the
        // get-agent handler.
        Route(
            authoring,
            "POST",
            "agents/generate-rubric",
            "generate rubric",
            new RalratecProxy.Route("POST", _ => "agents/generate-rubric", authoring: true) { Body = json });

        // GET, PATCH and DELETE on "agents/{id}" share one pattern and are told apart only by the
        // HTTP method passed to MapMethods.
        Route(
            authoring,
            "GET",
            "agents/{id}",
            "get agent",
            new RalratecProxy.Route("GET", c => "agents/" + Escape(c), authoring: true));

        Route(
            authoring,
            "PATCH",
            "agents/{id}",
            "update agent",
            new RalratecProxy.Route("PATCH", c => "agents/" + Escape(c), authoring: true) { Body = json });

        Route(
            authoring,
            "DELETE",
            "agents/{id}",
            "delete agent",
            new RalratecProxy.Route("DELETE", c => "agents/" + Escape(c), authoring: true));

        // Publishing sends a JSON body to the agent-specific "/publish" path.
        Route(
            authoring,
            "POST",
            "agents/{id}/publish",
            "publish agent",
            new RalratecProxy.Route("POST", c => "agents/" + Escape(c) + "/publish", authoring: true) { Body = json });

        // Sets InjectEndUser like session start, but is not marked IsSessionStart.
        Route(
            authoring,
            "POST",
            "agents/{id}/test-session",
            "test session",
            new RalratecProxy.Route("POST", c => "agents/" + Escape(c) + "/test-session", authoring: true)
            {
                Body = json,
                InjectEndUser = true,
            });

        // PUT replaces agent knowledge from a JSON body.
        Route(
            authoring,
            "PUT",
            "agents/{id}/knowledge",
            "set agent knowledge",
            new RalratecProxy.Route("PUT", c => "agents/" + Escape(c) + "/knowledge", authoring: true) { Body = json });

        // Voice listing with query forwarding, authoring only.
        Route(
            authoring,
            "GET",
            "voices",
            "list voices",
            new RalratecProxy.Route("GET", _ => "voices", authoring: true) { ForwardQuery = true });

        // GET and PUT on "pronunciation" share the pattern and differ by method and body.
        Route(
            authoring,
            "GET",
            "pronunciation",
            "list pronunciation",
            new RalratecProxy.Route("GET", _ => "pronunciation", authoring: true) { ForwardQuery = true });

        Route(
            authoring,
            "PUT",
            "pronunciation",
            "upsert pronunciation",
            new RalratecProxy.Route("PUT", _ => "pronunciation", authoring: true) { Body = json });

        Route(
            authoring,
            "DELETE",
            "pronunciation/{id}",
            "delete pronunciation",
            new RalratecProxy.Route("DELETE", c => "pronunciation/" + Escape(c), authoring: true));

        // Document listing with query forwarding.
        Route(
            authoring,
            "GET",
            "knowledge/documents",
            "list documents",
            new RalratecProxy.Route("GET", _ => "knowledge/documents", authoring: true) { ForwardQuery = true });

        // Multipart body, unlike the JSON authoring routes, for file uploads.
        Route(
            authoring,
            "POST",
            "knowledge/documents",
            "upload document",
            new RalratecProxy.Route("POST", _ => "knowledge/documents", authoring: true) { Body = RalratecProxy.BodyKind.Multipart });

        Route(
            authoring,
            "DELETE",
            "knowledge/documents/{id}",
            "delete document",
            new RalratecProxy.Route("DELETE", c => "knowledge/documents/" + Escape(c), authoring: true));

        // MaxBytes is given as a delegate over the options, so the limit comes from
        // MaxAvatarUploadBytes. TooLargeMessage is passed along with it.
        Route(
            authoring,
            "POST",
            "avatars",
            "upload avatar",
            new RalratecProxy.Route("POST", _ => "avatars", authoring: true)
            {
                Body = RalratecProxy.BodyKind.Multipart,
                MaxBytes = o => o.MaxAvatarUploadBytes,
                TooLargeMessage = "This avatar is too large for one request. Upload it with the Ralratec SDK, which sends files over 95 MB in parts.",
            });

        // Starts a multipart-in-parts upload with a JSON body. The parts, complete and cancel
        // routes below use the returned upload id.
        Route(
            authoring,
            "POST",
            "avatars/uploads",
            "start avatar upload",
            new RalratecProxy.Route("POST", _ => "avatars/uploads", authoring: true) { Body = json });

        Route(
            authoring,
            "GET",
            "avatars/uploads/{id}",
            "get avatar upload",
            new RalratecProxy.Route("GET", c => "avatars/uploads/" + Escape(c), authoring: true));

        // The {n:int} constraint means only integer segments match this route. The value is still
        // escaped when building the upstream path.
        Route(
            authoring,
            "PUT",
            "avatars/uploads/{id}/parts/{n:int}",
            "upload avatar part",
            new RalratecProxy.Route(
                "PUT",
                c => "avatars/uploads/" + Escape(c) + "/parts/" + Uri.EscapeDataString(c.Request.RouteValues["n"]?.ToString() ?? string.Empty),
                authoring: true)
            {
                // Raw body accepted only as application/octet-stream, bounded by
                // MaxAvatarPartBytes.
                Body = RalratecProxy.BodyKind.Raw,
                RawContentTypes = new[] { "application/octet-stream" },
                MaxBytes = o => o.MaxAvatarPartBytes,
            });

        // Completes a parts upload with a JSON body.
        Route(
            authoring,
            "POST",
            "avatars/uploads/{id}/complete",
            "complete avatar upload",
            new RalratecProxy.Route("POST", c => "avatars/uploads/" + Escape(c) + "/complete", authoring: true) { Body = json });

        Route(
            authoring,
            "DELETE",
            "avatars/uploads/{id}",
            "cancel avatar upload",
            new RalratecProxy.Route("DELETE", c => "avatars/uploads/" + Escape(c), authoring: true));

        // Raw preview image limited to PNG or WebP content types and to MaxAvatarPreviewBytes.
        Route(
            authoring,
            "PUT",
            "avatars/{id}/preview",
            "set avatar preview",
            new RalratecProxy.Route("PUT", c => "avatars/" + Escape(c) + "/preview", authoring: true)
            {
                Body = RalratecProxy.BodyKind.Raw,
                RawContentTypes = new[] { "image/png", "image/webp" },
                MaxBytes = o => o.MaxAvatarPreviewBytes,
            });

        Route(
            authoring,
            "DELETE",
            "avatars/{id}",
            "delete avatar",
            new RalratecProxy.Route("DELETE", c => "avatars/" + Escape(c), authoring: true));

        // The last mapped route. Everything above is tracked before configure runs.
        Route(
            authoring,
            "GET",
            "usage",
            "usage",
            new RalratecProxy.Route("GET", _ => "usage", authoring: true) { ForwardQuery = true });

        // Runs after every endpoint is tracked, so RequireAuthorization and similar calls on
        // either group, or on result itself, reach all mapped endpoints.
        configure?.Invoke(result);
        return result;
    }

    /// <summary>
    /// A missing "id" route value becomes the empty string, giving paths such as "agents/". Every
    /// reserved character is percent-encoded.
    /// </summary>
    internal static string Escape(HttpContext ctx) =>
        Uri.EscapeDataString(ctx.Request.RouteValues["id"]?.ToString() ?? string.Empty);

    /// <summary>
    /// Same escaping for the "rid" route value used by recording routes.
    /// </summary>
    internal static string RId(HttpContext ctx) =>
        Uri.EscapeDataString(ctx.Request.RouteValues["rid"]?.ToString() ?? string.Empty);

    /// <summary>
    /// Shared by the runtime recording routes. Callers append "/parts", "/complete" or "/playback"
    /// as needed.
    /// </summary>
    internal static string RecordingPath(HttpContext ctx) =>
        "sessions/" + Escape(ctx) + "/recordings/" + RId(ctx);
}

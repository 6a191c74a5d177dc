namespace Ralratec.AspNetCore;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Ralratec.Sdk;
using Ralratec.Sdk.Models;

/// <summary>Relays the widget's requests to Ralratec. The SDK key never leaves this process, and
/// the end user is identified by a reference derived from the signed-in user.</summary>
internal sealed class RalratecProxy
{
    /// <summary>
    /// The code the widget receives in place of any upstream failure detail, whether the upstream
    /// was unreachable, answered 5xx or refused this server's credentials.
    /// </summary>
    internal const string UnavailableCode = "RALRATEC_UNAVAILABLE";
    private const string UnavailableMessage = "Ralratec is temporarily unavailable.";

    private readonly RalratecServerOptions _options;
    private readonly ILogger<RalratecProxy> _logger;

    public RalratecProxy(IOptions<RalratecServerOptions> options, ILogger<RalratecProxy> logger)
    {
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>How one relayed route is forwarded to Ralratec.</summary>
    internal sealed class Route
    {
        public Route(string method, Func<HttpContext, string> upstreamPath, bool authoring)
        {
            Method = method;
            UpstreamPath = upstreamPath;
            Authoring = authoring;
        }

        public string Method { get; }
        public Func<HttpContext, string> UpstreamPath { get; }
        public bool Authoring { get; }

        /// <summary>
        /// Session-scoped routes carry an "id" route value and are the only ones sent with the
        /// end-user reference.
        /// </summary>
        public bool SessionScoped { get; init; }
        public BodyKind Body { get; init; }

        /// <summary>Stamp the signed end-user onto a JSON body.</summary>
        public bool InjectEndUser { get; init; }

        /// <summary>Session creation: fills in an Idempotency-Key when the caller did not send one
        /// (a retried create never opens a second session or meters twice) and may veto the call
        /// entirely.</summary>
        public bool IsSessionStart { get; init; }

        /// <summary>End-user event: derive the Idempotency-Key from the caller's own key when sent,
        /// and mint one when the caller sends none.</summary>
        public bool ForwardIdempotencyKey { get; init; }
        /// <summary>
        /// Null means the route is always enabled. Otherwise it is checked against the options on
        /// every call, after sign-in and sub-org checks.
        /// </summary>
        public Func<RalratecServerOptions, bool>? Enabled { get; init; }
        public bool Stream { get; init; }

        /// <summary>Append the caller's own query string to the upstream path.</summary>
        public bool ForwardQuery { get; init; }

        /// <summary>Per-route upload cap. null = MaxUploadBytes.</summary>
        public Func<RalratecServerOptions, long?>? MaxBytes { get; init; }

        public string DisabledMessage { get; init; } = "This is not available.";
        public int DisabledStatus { get; init; } = StatusCodes.Status403Forbidden;
        public string DisabledCode { get; init; } = "FORBIDDEN";
        public string? TooLargeMessage { get; init; }

        /// <summary>The media types a Raw route accepts.</summary>
        public string[]? RawContentTypes { get; init; }
    }

    /// <summary>
    /// None forwards no body at all, whatever the caller sent.
    /// </summary>
    internal enum BodyKind { None, Json, Multipart, Raw }

    /// <summary>A shared cap: a lock-guarded concurrency cap plus a fixed-window request cap, so a
    /// failing server cannot fan out and the reporter cannot amplify the failure it reports.</summary>
    internal static class ReportBudget
    {
        /// <summary>
        /// Example: at most 4 reports in flight at once and at most 20 started in any 10-second
        /// window, so the 21st failure within a window is dropped, not queued.
        /// </summary>
        internal const int MaxInFlight = 4;
        internal const int MaxPerWindow = 20;
        private static readonly long WindowTicks = TimeSpan.FromSeconds(10).Ticks;
        private static readonly object Gate = new();

        private static int _inFlight;
        private static int _inWindow;
        private static long _windowStart;

        /// <summary>Claims a slot. The caller must call <see cref="Done"/> when the work finishes.</summary>
        internal static bool TryTake() => TryTake(DateTime.UtcNow.Ticks);

        internal static bool TryTake(long nowTicks)
        {
            lock (Gate)
            {
                // The window is fixed, not sliding. It restarts at the first call 10 seconds or
                // more after the last restart. Because _windowStart starts at 0, the first call
                // always opens a new window.
                if (nowTicks - _windowStart >= WindowTicks)
                {
                    _windowStart = nowTicks;
                    _inWindow = 0;
                }

                // A refused claim changes no counter, so the caller must not call Done for it.
                if (_inFlight >= MaxInFlight || _inWindow >= MaxPerWindow)
                {
                    return false;
                }

                _inFlight++;
                _inWindow++;
                return true;
            }
        }

        internal static void Done()
        {
            lock (Gate)
            {
                // Clamped at zero so a Done that arrives after Reset cannot drive the count
                // negative.
                _inFlight = Math.Max(0, _inFlight - 1);
            }
        }

        internal static void Reset()
        {
            lock (Gate)
            {
                _inFlight = 0;
                _inWindow = 0;
                _windowStart = 0;
            }
        }
    }

    /// <summary>Tells Ralratec the customer backend is failing. This server's own failures are
    /// invisible to Ralratec otherwise, so a bad key or an unreachable upstream would look like
    /// silence. Posts to the events route in the same sub-org. Best-effort only: it must never
    /// raise, stall or double the failure it reports.</summary>
    private void Report(HttpContext ctx, Route route, IRalratecClient client, string? subOrgId, string kind, string message, JsonObject data)
    {
        if (!_options.ReportFailuresToRalratec) return;

        var path = route.UpstreamPath(ctx);
        // Never reported for the events route itself: its own failure would report itself.
        if (path.EndsWith("/events", StringComparison.Ordinal) || path == "events") return;

        // A slot is claimed only after the opt-out and events checks, so a disabled reporter and
        // an events route never consume the budget.
        if (!ReportBudget.TryTake()) return;

        var sessionId = route.SessionScoped ? ctx.Request.RouteValues["id"]?.ToString() : null;
        // The session id is replaced by a placeholder. For example, "sessions/3f2a.../messages" is
        // labelled "sessions/{id}/messages", so the label never carries the id. The id goes into
        // sessionId only when it parses as a Guid.
        data["route"] = route.Method + " " + (route.SessionScoped
            ? Regex.Replace(path, "^sessions/[^/]+", "sessions/{id}")
            : path);

        // Tied to the session when the route carries a valid session id.
        var payload = new JsonObject
        {
            ["source"] = "customer_backend",
            ["events"] = new JsonArray(new JsonObject
            {
                ["kind"] = kind,
                ["level"] = "error",
                ["message"] = message,
                ["data"] = data,
                ["at"] = DateTimeOffset.UtcNow.ToString("O"),
            }),
        };
        // TryParse returns false for null, so routes without an id send no sessionId.
        if (Guid.TryParse(sessionId, out _)) payload["sessionId"] = sessionId;

        // Serialized before the detached task runs, so the task reads nothing from the request.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload, RalratecJson.Options);

        // Detached: work tied to the HttpContext would be cancelled with the request that failed.
        _ = Task.Run(async () =>
        {
            try
            {
                var request = new RalratecRequest(HttpMethod.Post, "events")
                {
                    SubOrgId = subOrgId,
                    Timeout = TimeSpan.FromSeconds(5),
                };
                request.Content = new ByteArrayContent(bytes);
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
                {
                    CharSet = "utf-8",
                };
                // Only delivery matters. The response is disposed unread, and any status counts as
                // done.
                using var response = await client
                    .SendAsync(request, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception e)
            {
                _logger.LogDebug(e, "Could not report a proxy failure to Ralratec");
            }
            finally
            {
                // In finally, so the slot is released even when the send throws or times out.
                ReportBudget.Done();
            }
        });
    }

    /// <summary>
    /// The checks run in a fixed order: CSRF header, sign-in, authoring right, sub-org, route flag,
    /// then the body. A request refused early never reaches the body reader or Ralratec.
    /// </summary>
    public async Task HandleAsync(HttpContext ctx, Route route)
    {
        // State-changing calls need a header a cross-origin form post cannot send. GET, HEAD and
        // OPTIONS stay open.
        if (IsStateChanging(route.Method) && !string.IsNullOrEmpty(_options.CsrfHeaderName))
        {
            var headerValue = ctx.Request.Headers[_options.CsrfHeaderName];
            // An absent header and a whitespace-only value are both refused.
            if (string.IsNullOrWhiteSpace(headerValue))
            {
                await WriteErrorAsync(ctx, StatusCodes.Status403Forbidden,
                    $"Missing the {_options.CsrfHeaderName} header required on state-changing Ralratec requests.",
                    "CSRF_HEADER_REQUIRED").ConfigureAwait(false);
                return;
            }
        }

        var user = await ResolveAsync(ctx).ConfigureAwait(false);
        if (user is null)
        {
            await WriteErrorAsync(ctx, StatusCodes.Status401Unauthorized,
                "Sign in to use Ralratec.", "UNAUTHENTICATED").ConfigureAwait(false);
            return;
        }

        // The authoring right is checked on every call, whatever HandleMeAsync told the UI.
        if (route.Authoring && !user.IsAdmin)
        {
            await WriteErrorAsync(ctx, StatusCodes.Status403Forbidden,
                "Authoring Ralratec agents requires a user who may author.", "FORBIDDEN").ConfigureAwait(false);
            return;
        }

        // When a sub-org is required, a user without one is refused, and the refusal is logged so
        // the misconfiguration is visible at the moment it happens.
        if (_options.RequireSubOrg && string.IsNullOrEmpty(user.SubOrgId))
        {
            _logger.LogWarning("Ralratec request refused: RequireSubOrg is set and the signed-in user has no sub-org");
            await WriteErrorAsync(ctx, StatusCodes.Status403Forbidden,
                "Your account is not linked to an organisation.", "SUB_ORG_REQUIRED").ConfigureAwait(false);
            return;
        }

        if (route.Enabled is { } flagPredicate && !flagPredicate(_options))
        {
            await WriteErrorAsync(ctx, route.DisabledStatus, route.DisabledMessage, route.DisabledCode).ConfigureAwait(false);
            return;
        }

        // Computed for every route, because the idempotency key below is scoped to it even on
        // routes that do not send it.
        var endUserRef = RalratecEndUserRef.Compute(_options.EndUserSalt, user.UserId);
        var path = route.UpstreamPath(ctx);
        // QueryString.Value already starts with "?", so it is appended as is.
        if (route.ForwardQuery && ctx.Request.QueryString.HasValue) path += ctx.Request.QueryString.Value;

        var request = new RalratecRequest(new HttpMethod(route.Method), path)
        {
            SubOrgId = user.SubOrgId,
            EndUserRef = route.SessionScoped ? endUserRef : null,
        };

        switch (route.Body)
        {
            case BodyKind.Json:
                {
                    var raw = await ReadJsonBodyAsync(ctx).ConfigureAwait(false);
                    if (raw is null) return; // already answered

                    // An empty body without a Content-Type is forwarded as empty rather than
                    // turned into a 415.
                    var contentType = ctx.Request.ContentType?.Split(';')[0].Trim();
                    if ((raw.Length > 0 || contentType is not null) &&
                        !string.Equals(contentType, "application/json", StringComparison.OrdinalIgnoreCase))
                    {
                        await WriteErrorAsync(ctx, StatusCodes.Status415UnsupportedMediaType,
                            "Send the body as application/json.", "UNSUPPORTED_MEDIA_TYPE").ConfigureAwait(false);
                        return;
                    }

                    if (route.InjectEndUser)
                    {
                        // A JSON node tree keeps the LAST of a duplicated key, while ASP.NET model
                        // binding binds the FIRST, so a body like
                        // `{"endUser":{...},"endUser":{"ref":"victim"}}` would be stamped as the
                        // caller while the agent session is bound to the victim. Refuse the body
                        // outright instead: no legitimate client ever repeats a JSON key.
                        var body = ParseObjectWithoutDuplicates(raw, out var problem);
                        if (body is null)
                        {
                            await WriteErrorAsync(ctx, StatusCodes.Status400BadRequest,
                                problem!, "INVALID_BODY").ConfigureAwait(false);
                            return;
                        }

                        // Case variants of the known fields are dropped: model binding ignores
                        // case and would bind them to the same properties.
                        foreach (var name in body.Select(p => p.Key).ToList())
                        {
                            // For example, a lone "EndUser" or "AGENTID" is removed, while
                            // "agentId" stays. Fields that are not session fields are forwarded
                            // untouched.
                            if (KnownSessionFields.Contains(name) && !KnownSessionFieldsExact.Contains(name))
                            {
                                body.Remove(name);
                            }
                        }

                        var endUser = new JsonObject { ["ref"] = endUserRef };
                        if (!string.IsNullOrEmpty(user.DisplayName)) endUser["displayName"] = user.DisplayName;
                        // Any caller-supplied endUser is discarded. Only the reference derived
                        // from the signed-in user reaches Ralratec.
                        body.Remove("endUser");
                        body["endUser"] = endUser;

                        if (route.IsSessionStart && _options.OnBeforeSessionStart is { } hook)
                        {
                            // The hook sees the body after the end user is stamped, so it judges
                            // the identity Ralratec will receive.
                            var hookRequest = HookRequest(body, endUserRef, user.DisplayName, out var hookProblem);
                            if (hookRequest is null)
                            {
                                await WriteErrorAsync(ctx, StatusCodes.Status400BadRequest,
                                    hookProblem!, "INVALID_BODY").ConfigureAwait(false);
                                return;
                            }

                            if (!await hook(ctx, user, hookRequest).ConfigureAwait(false))
                            {
                                await WriteErrorAsync(ctx, StatusCodes.Status403Forbidden,
                                    "This session cannot be started.", "SESSION_REFUSED").ConfigureAwait(false);
                                return;
                            }
                        }

                        // Re-serialized from the checked tree, so the bytes forwarded are the ones
                        // the checks and the hook saw.
                        raw = JsonSerializer.SerializeToUtf8Bytes(body, RalratecJson.Options);
                    }

                    // An injecting route always sends a body. An empty request becomes an object
                    // holding only endUser. A non-injecting route with an empty body sends no
                    // content.
                    if (raw.Length > 0 || route.InjectEndUser)
                    {
                        var content = new ByteArrayContent(raw);
                        content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
                        {
                            CharSet = "utf-8",
                        };
                        request.Content = content;
                    }

                    break;
                }

            case BodyKind.Multipart:
            case BodyKind.Raw:
                {
                    // The request body is streamed upstream unbuffered. Both kinds are matched on
                    // the media type alone, ignoring its parameters.
                    var mediaType = ctx.Request.ContentType?.Split(';')[0].Trim();
                    bool typeMatches = route.Body == BodyKind.Multipart
                        ? string.Equals(mediaType, "multipart/form-data", StringComparison.OrdinalIgnoreCase)
                        : mediaType is not null && route.RawContentTypes is not null && route.RawContentTypes.Contains(mediaType, StringComparer.OrdinalIgnoreCase);
                    if (!typeMatches)
                    {
                        // Say what was expected.
                        var wanted = route.Body == BodyKind.Multipart
                            ? "multipart/form-data (field \"file\")"
                            : string.Join(" or ", route.RawContentTypes ?? Array.Empty<string>());
                        // The body is never read, so close the connection rather than leave the
                        // unread upload to be taken as the next request.
                        ctx.Response.Headers["Connection"] = "close";
                        await WriteErrorAsync(ctx, StatusCodes.Status415UnsupportedMediaType,
                            $"Send the body as {wanted}.",
                            "UNSUPPORTED_MEDIA_TYPE").ConfigureAwait(false);
                        return;
                    }

                    // Raise the server's own body limit for this request to the route's cap, so a
                    // large upload is not cut off at the server default.
                    var maxBytes = route.MaxBytes is { } cap
                        ? cap(_options)
                        : _options.MaxUploadBytes;
                    // The feature is read-only once the body has started to be read. In that case
                    // the server's existing limit stays in force.
                    if (ctx.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } sizeFeature)
                    {
                        sizeFeature.MaxRequestBodySize = maxBytes;
                    }

                    // Without a Content-Length, as with a chunked upload, only the raised server
                    // limit above bounds the body.
                    if (ctx.Request.ContentLength is { } declared && declared > maxBytes)
                    {
                        // Refused without reading the body, so close the connection: on keep-alive
                        // the abandoned upload would become the next request line.
                        ctx.Response.Headers["Connection"] = "close";
                        await WriteErrorAsync(ctx, StatusCodes.Status413PayloadTooLarge,
                            route.TooLargeMessage ?? "The file is too large.", "FILE_TOO_LARGE").ConfigureAwait(false);
                        return;
                    }

                    var uploadContent = new StreamContent(ctx.Request.Body, 65536);
                    uploadContent.Headers.TryAddWithoutValidation(
                        "Content-Type", ctx.Request.ContentType);
                    // The declared length is passed on so the upstream request is not re-chunked;
                    // the stream must then supply exactly that many bytes.
                    if (ctx.Request.ContentLength is { } declaredContentLength)
                    {
                        uploadContent.Headers.ContentLength = declaredContentLength;
                    }

                    request.Content = uploadContent;

                    // Uploads get their own, longer deadline.
                    request.Timeout = _options.UploadTimeout;
                    break;
                }
        }

        if (route.IsSessionStart || route.ForwardIdempotencyKey)
        {
            // The caller's key is scoped to the end user and hashed, so it cannot collide with
            // another user's; a fresh one is minted when none was sent.
            var inbound = ctx.Request.Headers["Idempotency-Key"].ToString();
            // SHA-256 gives 64 hex characters, of which the first 48 are kept. The same inbound
            // key sent by two end users yields two different keys, because the reference is hashed
            // in.
            request.IdempotencyKey = string.IsNullOrEmpty(inbound)
                ? Guid.NewGuid().ToString("N")
                : Sha256Hex(endUserRef + ":" + inbound)[..48];
        }

        if (route.Stream) request.Accept = "text/event-stream";

        // Authoring routes and runtime routes send through different clients resolved from the
        // request's services.
        var client = route.Authoring
            ? ctx.RequestServices.GetRequiredService<IRalratecClient>()
            : ctx.RequestServices.GetRequiredService<RalratecRuntimeClient>().Client;

        HttpResponseMessage response;
        try
        {
            // RequestAborted bounds the call, including a long-running stream.
            response = await client.SendAsync(request, ctx.RequestAborted).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested)
        {
            return; // the browser went away; there is nobody to answer
        }
        catch (RalratecApiException e)
        {
            _logger.LogWarning(e, "Ralratec upstream {Method} {Path} failed: {Code}", route.Method, path, e.Code);
            Report(ctx, route, client, request.SubOrgId, "proxy_unreachable",
                "This server could not reach Ralratec",
                new JsonObject { ["code"] = e.Code });
            await WriteUnavailableAsync(ctx).ConfigureAwait(false);
            return;
        }

        // The upstream response and its stream are disposed only after the relay finishes, so a
        // streamed reply stays open for the whole copy.
        using (response)
        {
            await RelayAsync(ctx, response, route, client, request.SubOrgId).ConfigureAwait(false);
        }
    }

    /// <summary>Who the widget is signed in as, and whether to show the authoring UI. IsAdmin is
    /// only a hint for the UI; authoring routes still check it on every call.</summary>
    public async Task HandleMeAsync(HttpContext ctx)
    {
        var user = await ResolveAsync(ctx).ConfigureAwait(false);
        if (user is null)
        {
            await WriteErrorAsync(ctx, StatusCodes.Status401Unauthorized,
                "Sign in to use Ralratec.", "UNAUTHENTICATED").ConfigureAwait(false);
            return;
        }

        ctx.Response.StatusCode = StatusCodes.Status200OK;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await JsonSerializer.SerializeAsync(ctx.Response.Body, new MeResponse(user.DisplayName, user.IsAdmin), RalratecJson.Options, ctx.RequestAborted).ConfigureAwait(false);
    }

    private sealed record MeResponse(string? DisplayName, bool IsAdmin);

    private async Task<RalratecUser?> ResolveAsync(HttpContext ctx)
    {
        var user = await ctx.RequestServices
            .GetRequiredService<IRalratecUserResolver>()
            .ResolveAsync(ctx)
            .ConfigureAwait(false);
        // A resolved user with an empty UserId is treated as not signed in, because the end-user
        // reference is derived from that id.
        return user is null || string.IsNullOrEmpty(user.UserId) ? null : user;
    }

    /// <summary>
    /// Structured variants such as "application/problem+json" count as JSON.
    /// </summary>
    private static bool IsJson(HttpResponseMessage response) =>
        response.Content.Headers.ContentType?.MediaType is { } media &&
        (media.Equals("application/json", StringComparison.OrdinalIgnoreCase) ||
         media.EndsWith("+json", StringComparison.OrdinalIgnoreCase));

    private async Task WriteNonJsonClientErrorAsync(
        HttpContext ctx, HttpResponseMessage response, Route route, int status)
    {
        _logger.LogWarning(
            "Ralratec upstream {Method} answered {Status} with a non-JSON body ({ContentType}); " +
            "something between this server and Ralratec refused the request",
            route.Method, status, response.Content.Headers.ContentType?.MediaType ?? "none");

        var (code, message) = status switch
        {
            StatusCodes.Status413PayloadTooLarge => (
                "FILE_TOO_LARGE",
                route.TooLargeMessage ?? "The file is larger than the server accepts."),
            StatusCodes.Status429TooManyRequests => (
                "RATE_LIMITED",
                "Too many requests. Please wait a moment and try again."),
            _ => ("REQUEST_REFUSED", "The request could not be completed."),
        };

        ctx.Response.StatusCode = status;
        if (response.Headers.RetryAfter is { } retryAfter)
        {
            // Retry-After is carried over so the widget can honour the upstream back-off.
            ctx.Response.Headers["Retry-After"] = retryAfter.ToString();
        }

        await WriteErrorAsync(ctx, status, message, code).ConfigureAwait(false);
    }

    private async Task RelayAsync(
        HttpContext ctx, HttpResponseMessage response, Route route, IRalratecClient client, string? subOrgId)
    {
        var status = (int)response.StatusCode;

        // A 5xx is never relayed as it is: it is reported, logged and replaced by a safe 502
        // unless its body carries a deliberate error code. The body is diagnostic only, so a read
        // that throws must not abort the relay or turn into a 500.
        if (status >= 500)
        {
            string? bodyText = null;
            try
            {
                // If the browser aborts during this read, the exception is not caught here and
                // ends the relay.
                bodyText = await response.Content.ReadAsStringAsync(ctx.RequestAborted).ConfigureAwait(false);
            }
            catch (Exception) when (!ctx.RequestAborted.IsCancellationRequested)
            {
                // The response is discarded; a body that cannot be read is not an outcome.
            }

            var reference = RalratecErrors.ReferenceOf(bodyText);
            Report(ctx, route, client, subOrgId, "proxy_upstream_error",
                "Ralratec answered " + status,
                new JsonObject
                {
                    ["status"] = status,
                    ["reference"] = reference,
                    ["code"] = RalratecErrors.DeliberateCode(bodyText),
                });

            if (reference is null)
            {
                _logger.LogWarning("Ralratec upstream {Method} answered {Status}", route.Method, status);
            }
            else
            {
                _logger.LogWarning(
                    "Ralratec upstream {Method} answered {Status} (reference {Reference})",
                    route.Method, status, reference);
            }

            // Only a deliberate error code from Ralratec passes through; anything else is replaced.
            if (RalratecErrors.DeliberateCode(bodyText) is not null && !ctx.Response.HasStarted)
            {
                ctx.Response.StatusCode = status;
                if (response.Headers.RetryAfter is { } retryAfter)
                {
                    ctx.Response.Headers["Retry-After"] = retryAfter.ToString();
                }
                ctx.Response.ContentType = "application/json; charset=utf-8";
                await ctx.Response.WriteAsync(bodyText!, ctx.RequestAborted).ConfigureAwait(false);
                return;
            }

            await WriteUnavailableAsync(ctx, reference).ConfigureAwait(false);
            return;
        }

        // A 401/403/409 carrying an integration code means Ralratec refused this server's own
        // credentials, not the caller: end users never hold them. Reporting it is the point, as
        // it would otherwise show only in server logs while every widget call just fails.
        if (status is StatusCodes.Status401Unauthorized or StatusCodes.Status403Forbidden or StatusCodes.Status409Conflict)
        {
            string? bodyText = null;
            try
            {
                bodyText = await response.Content.ReadAsStringAsync(ctx.RequestAborted).ConfigureAwait(false);
            }
            catch (Exception) when (!ctx.RequestAborted.IsCancellationRequested)
            {
                // The response is discarded; a body that cannot be read is not an outcome.
            }
            var errorCode = RalratecErrors.CodeOf(bodyText);
            // In this case the caller gets the generic 502. The upstream body and status are not
            // relayed, because they describe this server's credentials.
            if (RalratecErrors.IsIntegrationCode(errorCode))
            {
                _logger.LogError(
                    "Ralratec rejected this server's credentials on {Method} {Route}: {Status} {Code}. " +
                    "Check the SDK key, signing secret, IP allowlist, sub-org and scopes.",
                    route.Method, route.Authoring ? "authoring" : "runtime", status, errorCode);
                Report(ctx, route, client, subOrgId, "proxy_credentials_rejected",
                    "Ralratec refused this server's credentials",
                    new JsonObject { ["status"] = status, ["code"] = errorCode });
                await WriteUnavailableAsync(ctx).ConfigureAwait(false);
                return;
            }

            // A 401/403/409 without an integration code belongs to the caller and is relayed,
            // unless its body is not JSON.
            if (!IsJson(response))
            {
                await WriteNonJsonClientErrorAsync(ctx, response, route, status).ConfigureAwait(false);
                return;
            }

            ctx.Response.StatusCode = status;
            if (response.Headers.RetryAfter is { } retryAfter)
            {
                ctx.Response.Headers["Retry-After"] = retryAfter.ToString();
            }
            ctx.Response.ContentType = response.Content.Headers.ContentType?.ToString()
                ?? "application/json; charset=utf-8";

            // An empty upstream body is relayed as the status and headers alone.
            if (!string.IsNullOrEmpty(bodyText))
            {
                await ctx.Response.WriteAsync(bodyText, ctx.RequestAborted).ConfigureAwait(false);
            }
            return;
        }

        // A non-JSON client error came from something between this server and Ralratec; answer it
        // in the widget's own error shape.
        if (status >= 400 && !IsJson(response))
        {
            await WriteNonJsonClientErrorAsync(ctx, response, route, status).ConfigureAwait(false);
            return;
        }

        ctx.Response.StatusCode = status;

        if (response.Headers.RetryAfter is { } upstreamRetryAfter)
        {
            ctx.Response.Headers["Retry-After"] = upstreamRetryAfter.ToString();
        }

        if (response.Content.Headers.ContentType?.ToString() is { } contentType)
        {
            ctx.Response.ContentType = contentType;
        }

        if (response.Content.Headers.ContentDisposition is { } disposition)
        {
            ctx.Response.Headers["Content-Disposition"] = disposition.ToString();
        }

        // These statuses carry no body, so the upstream stream is not opened.
        if (status is StatusCodes.Status204NoContent or StatusCodes.Status304NotModified)
        {
            return;
        }

        // The reply is copied 8KB at a time and flushed per read, so an SSE comment frame
        // crosses this process before the next read. Only for an event stream: a flush per read
        // would split an ordinary JSON or file reply into one HTTP chunk per 8KB source read.
        var isEventStream = route.Stream && response.IsSuccessStatusCode &&
            string.Equals(response.Content.Headers.ContentType?.MediaType,
                "text/event-stream", StringComparison.OrdinalIgnoreCase);

        await using var upstream = await response.Content.ReadAsStreamAsync(ctx.RequestAborted).ConfigureAwait(false);

        if (!isEventStream)
        {
            // Content-Length is copied only here. An event stream is left chunked because its
            // length is unknown.
            if (response.Content.Headers.ContentLength is { } length)
            {
                ctx.Response.ContentLength = length;
            }

            try
            {
                await upstream.CopyToAsync(ctx.Response.Body, ctx.RequestAborted).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested)
            {
                // The browser went away; there is nobody left to answer.
            }

            return;
        }

        // Buffering is disabled, proxies are told not to transform or buffer (X-Accel-Buffering is
        // read by nginx), and headers are sent at once, so the client sees the stream open before
        // the first event.
        ctx.Features.Get<IHttpResponseBodyFeature>()?.DisableBuffering();
        ctx.Response.Headers["Cache-Control"] = "no-cache, no-transform";
        ctx.Response.Headers["X-Accel-Buffering"] = "no";
        await ctx.Response.StartAsync(ctx.RequestAborted).ConfigureAwait(false);

        var buffer = new byte[8192];

        try
        {
            int read;
            while ((read = await upstream.ReadAsync(buffer.AsMemory(0, buffer.Length), ctx.RequestAborted).ConfigureAwait(false)) > 0)
            {
                await ctx.Response.Body.WriteAsync(buffer.AsMemory(0, read), ctx.RequestAborted).ConfigureAwait(false);
                await ctx.Response.Body.FlushAsync(ctx.RequestAborted).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (ctx.RequestAborted.IsCancellationRequested)
        {
            // The browser went away mid-stream; nothing to do.
        }
        catch (IOException e)
        {
            // The upstream connection dropped mid-stream.
            _logger.LogInformation(e, "Ralratec stream ended early");
        }
    }

    private static async Task WriteUnavailableAsync(HttpContext ctx, string? reference = null)
    {
        if (ctx.Response.HasStarted)
        {
            return; // headers already left: a second status line would corrupt the response
        }

        var safeBody = new JsonObject
        {
            ["error"] = UnavailableMessage,
            ["code"] = UnavailableCode,
        };

        // Only a reference that IsSafeReference accepts is echoed to the browser.
        if (RalratecErrors.IsSafeReference(reference))
        {
            safeBody["reference"] = reference;
        }

        ctx.Response.StatusCode = StatusCodes.Status502BadGateway;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(safeBody.ToJsonString(), ctx.RequestAborted).ConfigureAwait(false);
    }

    internal static async Task WriteErrorAsync(HttpContext ctx, int status, string message, string code)
    {
        // After headers have left, the error is dropped silently rather than corrupting the
        // response.
        if (ctx.Response.HasStarted)
        {
            return;
        }

        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";

        var body = new JsonObject { ["error"] = message, ["code"] = code };
        await ctx.Response.WriteAsync(body.ToJsonString(), ctx.RequestAborted).ConfigureAwait(false);
    }

    private async Task<byte[]?> ReadJsonBodyAsync(HttpContext ctx)
    {
        // The declared length is checked first, so an oversized body is refused without reading
        // it. The counted read below still covers chunked bodies and a Content-Length that
        // understates the size.
        if (ctx.Request.ContentLength is { } declared && declared > _options.MaxJsonBodyBytes)
        {
            await WriteErrorAsync(ctx, StatusCodes.Status413PayloadTooLarge,
                "The request body is too large.", "BODY_TOO_LARGE").ConfigureAwait(false);
            return null;
        }

        using var ms = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int read;
        while ((read = await ctx.Request.Body.ReadAsync(buffer.AsMemory(0, buffer.Length), ctx.RequestAborted).ConfigureAwait(false)) > 0)
        {
            // The cap is checked before each write, so the buffer never holds more than
            // MaxJsonBodyBytes. For example, with a cap of 1,048,576, the read that would reach
            // 1,048,577 bytes ends the request with a 413.
            if (ms.Length + read > _options.MaxJsonBodyBytes)
            {
                await WriteErrorAsync(ctx, StatusCodes.Status413PayloadTooLarge,
                    "The request body is too large.", "BODY_TOO_LARGE").ConfigureAwait(false);
                return null;
            }

            ms.Write(buffer, 0, read);
        }

        return ms.ToArray();
    }

    /// <summary>
    /// Any method other than GET, HEAD or OPTIONS counts as state-changing, including custom
    /// methods.
    /// </summary>
    private static bool IsStateChanging(string method) =>
        !HttpMethods.IsGet(method) && !HttpMethods.IsHead(method) && !HttpMethods.IsOptions(method);

    /// <summary>The session fields as Ralratec spells them. A case variant of any of them is
    /// dropped from the body, because model binding, which ignores case, would bind it to the
    /// same property.</summary>
    private static readonly HashSet<string> KnownSessionFieldsExact = new(StringComparer.Ordinal)
    {
        "agentId", "placement", "mode", "locale", "context", "endUser",
    };

    private static readonly HashSet<string> KnownSessionFields = new(KnownSessionFieldsExact, StringComparer.OrdinalIgnoreCase);

    /// <summary>A JSON node tree keeps the LAST of a duplicated key; ASP.NET model binding binds
    /// the FIRST. So `{"endUser":{…},"endUser":{"ref":"victim"}}` would validate as the caller
    /// while the agent session is bound to the victim. No legitimate client repeats a JSON key, so
    /// any duplicate refuses the body outright, before anything is minted.</summary>
    internal static JsonObject? ParseObjectWithoutDuplicates(byte[] bytes, out string? problem)
    {
        // The default message covers both a non-object root and JSON that fails to parse. It is
        // set to null only on success.
        problem = "The request body must be a JSON object.";
        // An empty body parses as an empty object, so an injecting route still gets a body holding
        // only endUser.
        if (bytes.Length == 0)
        {
            problem = null;
            return new JsonObject();
        }

        try
        {
            using var document = JsonDocument.Parse(bytes);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Case-insensitive, like model binding: "endUser" and "EndUser" are the same
            // property to it.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var property in document.RootElement.EnumerateObject())
            {
                if (!seen.Add(property.Name))
                {
                    problem = $"The request body repeats the property \"{property.Name}\".";
                    return null;
                }
            }

            problem = null;
            // Cloned so the node tree outlives the document disposed at the end of this block.
            return JsonObject.Create(document.RootElement.Clone());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The wire body read back for the host's OnBeforeSessionStart, so the hook judges
    /// exactly what Ralratec will receive rather than trusting model binding to agree. Null when the
    /// shape does not parse into the SDK model.</summary>
    internal static StartSessionRequest? HookRequest(
        JsonObject body, string endUserRef, string? displayName, out string? problem)
    {
        problem = null;
        string? error = null;
        // Returns null for a missing property or a JSON null. Only the first non-string property
        // is recorded, because of the ??= assignment.
        string? Text(string name)
        {
            var node = body[name];
            if (node is null) return null;
            if (node is JsonValue value && value.TryGetValue<string>(out var text)) return text;
            error ??= $"\"{name}\" must be a string.";
            return null;
        }

        var agentId = Text("agentId");
        var placement = Text("placement");
        var mode = Text("mode");
        var locale = Text("locale");

        // All four fields are read first, so the reported error names the first bad one in the
        // order agentId, placement, mode, locale.
        if (error is not null)
        {
            problem = error;
            return null;
        }

        // Round-tripped through text so the element does not depend on the node tree, which is
        // still mutable.
        JsonElement? context = body["context"] is { } node
            ? JsonSerializer.Deserialize<JsonElement>(node.ToJsonString())
            : null;
        return new StartSessionRequest(
            agentId,
            mode ?? string.Empty,
            new EndUser(endUserRef, string.IsNullOrEmpty(displayName) ? null : displayName),
            locale,
            context,
            placement);
    }

    /// <summary>
    /// Lower-case hex, 64 characters long.
    /// </summary>
    private static string Sha256Hex(string value) =>
        Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
}

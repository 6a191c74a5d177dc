/*
 * Sends a request down each proxied route through RalratecHost and checks both the browser's
 * answer and what the upstream received: path, query, headers and body. The expected end-user
 * reference comes from the same salt and user id that the host configures and signs in. Errors are
 * checked through the JSON code field. Assert.Empty(host.Sent) shows that a refused request never
 * left the host.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Ralratec.Sdk;
using static Ralratec.AspNetCore.Tests.RalratecHost;

namespace Ralratec.AspNetCore.Tests;

/// <summary>Jobs 4-10: each route relayed through the host as the library joins it.</summary>
public class RouteTests
{
    /// <summary>
    /// Uses "salt" because that is the EndUserSalt set by StartAsync, and "u1" because it is the
    /// user most tests sign in.
    /// </summary>
    private static readonly string U1 = RalratecEndUserRef.Compute("salt", "u1");

    /// <summary>
    /// The code field is read through null-forgiving access, so a body without it fails the test
    /// with an exception instead of a false match.
    /// </summary>
    private static async Task AssertErrorAsync(HttpResponseMessage response, HttpStatusCode status, string code)
    {
        Assert.Equal(status, response.StatusCode);
        Assert.Equal(code, JsonNode.Parse(await response.Content.ReadAsStringAsync())!["code"]!.GetValue<string>());
    }

    [Fact]
    public async Task Start_session_stamps_the_signed_in_user_and_drops_the_callers_end_user()
    {
        await using var host = await StartAsync();
        host.SignIn("u1", "Ann");

        // The body tries to supply its own end user under a differently cased key. The upstream
        // body has that removed and an endUser with the computed ref and the claim's display name
        // written in its place.
        var response = await host.SendAsync(HttpMethod.Post, "/ralratec/sessions",
            JsonBody("{\"agentId\":\"a1\",\"EndUser\":{\"ref\":\"victim\"}}"));

        Assert.Equal("{\"ok\":true}", await response.Content.ReadAsStringAsync());
        var (request, body) = host.Sent.Single();
        Assert.Equal("/v1/sessions", request.RequestUri!.PathAndQuery);
        Assert.Equal($"{{\"agentId\":\"a1\",\"endUser\":{{\"ref\":\"{U1}\",\"displayName\":\"Ann\"}}}}", Encoding.UTF8.GetString(body));
        // On this route the end user travels in the body, so the header is absent.
        Assert.Null(Header(request, "X-Ralratec-End-User"));
        // When the caller sends no key, a 32-character hex key is generated for the upstream.
        Assert.Matches("^[0-9a-f]{32}$", Header(request, "Idempotency-Key"));
    }

    [Fact]
    public async Task Start_session_scopes_the_callers_Idempotency_Key_to_the_end_user()
    {
        await using var host = await StartAsync();
        foreach (var user in new[] { "u1", "u2" })
        {
            host.SignIn(user);
            // Both users send the same caller key "same".
            await host.SendAsync(HttpMethod.Post, "/ralratec/sessions", JsonBody("{}"), idempotencyKey: "same");
        }

        var keys = host.Sent.Select(s => Header(s.Request, "Idempotency-Key")!).ToList();
        // A caller key is turned into a 48-character hex key that depends on the user, so
        // identical caller keys from two users reach the upstream as different keys.
        Assert.All(keys, k => Assert.Matches("^[0-9a-f]{48}$", k));
        Assert.NotEqual(keys[0], keys[1]);
    }

    [Fact]
    public async Task Start_session_refuses_repeated_keys_other_media_types_and_the_hosts_veto()
    {
        // The veto allows only a non-blocked agent, an end-user ref equal to U1 and user u1. This
        // also proves the request it receives already carries the stamped end user.
        await using var host = await StartAsync(o => o.OnBeforeSessionStart =
            (_, user, request) => Task.FromResult(request.AgentId != "blocked" && request.EndUser.Ref == U1 && user.UserId == "u1"));
        host.SignIn("u1");

        // A body carrying both endUser and EndUser is rejected as INVALID_BODY rather than having
        // one of them picked.
        await AssertErrorAsync(await host.SendAsync(HttpMethod.Post, "/ralratec/sessions",
            JsonBody("{\"endUser\":{},\"EndUser\":{\"ref\":\"victim\"}}")), HttpStatusCode.BadRequest, "INVALID_BODY");
        await AssertErrorAsync(await host.SendAsync(HttpMethod.Post, "/ralratec/sessions",
            new StringContent("{}", Encoding.UTF8, "text/plain")), HttpStatusCode.UnsupportedMediaType, "UNSUPPORTED_MEDIA_TYPE");
        // The veto returns false for the agent "blocked", which gives 403 SESSION_REFUSED.
        await AssertErrorAsync(await host.SendAsync(HttpMethod.Post, "/ralratec/sessions",
            JsonBody("{\"agentId\":\"blocked\"}")), HttpStatusCode.Forbidden, "SESSION_REFUSED");
        Assert.Empty(host.Sent);

        // The same user with an allowed agent gets past the veto and reaches the upstream.
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, "/ralratec/sessions", JsonBody("{\"agentId\":\"a1\"}"))).StatusCode);
    }

    [Fact]
    public async Task Session_calls_escape_the_id_and_send_the_reference_and_query_only_where_the_route_says()
    {
        await using var host = await StartAsync();
        host.SignIn("u1", org: "acme");

        // The session report route keeps the query from=1. The placement route below drops it.
        Assert.Equal("{\"ok\":true}", await host.Client.GetStringAsync("/ralratec/sessions/a%2Fb/report?from=1"));
        await host.Client.GetStringAsync("/ralratec/placements/p1?from=1");

        var (report, placement) = (host.Sent[0].Request, host.Sent[1].Request);
        // Routing leaves %2F undecoded, so the id "a%2Fb" is escaped whole and stays one segment.
        Assert.Equal("/v1/sessions/a%252Fb/report?from=1", report.RequestUri!.PathAndQuery);
        // Session routes carry the end-user ref, the sub-org from the org claim and the SDK key as
        // a bearer token.
        Assert.Equal((U1, "acme", "Bearer sdk-key"), (Header(report, "X-Ralratec-End-User"), Header(report, "X-Ralratec-Sub-Org"), Header(report, "Authorization")));
        Assert.Equal("/v1/placements/p1", placement.RequestUri!.PathAndQuery);
        // Placement calls go out with neither the query nor the end-user header.
        Assert.Null(Header(placement, "X-Ralratec-End-User"));
    }

    [Fact]
    public async Task Stream_message_relays_the_event_stream_unbuffered()
    {
        await using var host = await StartAsync();
        host.SignIn("u1");
        // The upstream answers with two server-sent events in one body.
        host.Answer = _ => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("data: one\n\ndata: two\n\n", Encoding.UTF8, "text/event-stream"),
        };

        var response = await host.SendAsync(HttpMethod.Post, "/ralratec/sessions/s1/messages/stream", JsonBody("{\"text\":\"hi\"}"));

        Assert.Equal("text/event-stream", response.Content.Headers.ContentType!.MediaType);
        // The relayed response turns off proxy buffering, and the upstream request asks for an
        // event stream through Accept.
        Assert.Equal("no", response.Headers.GetValues("X-Accel-Buffering").Single());
        Assert.Equal("data: one\n\ndata: two\n\n", await response.Content.ReadAsStringAsync());
        Assert.Equal("text/event-stream", Header(host.Sent.Single().Request, "Accept"));
    }

    [Fact]
    public async Task Recordings_relay_the_scoped_key_and_learner_playback_only_when_allowed()
    {
        // Two hosts are needed because learner playback is an option fixed when the host starts.
        await using (var host = await StartAsync())
        {
            host.SignIn("u1");
            await host.SendAsync(HttpMethod.Post, "/ralratec/sessions/s1/recordings", JsonBody("{}"), idempotencyKey: "k1");
            // Playback is refused by default before any upstream call. Sent.Single below shows
            // that only the recording start went out.
            await AssertErrorAsync(await host.Client.GetAsync("/ralratec/sessions/s1/recordings/r1/playback"),
                HttpStatusCode.Forbidden, "RECORDING_PLAYBACK_FORBIDDEN");

            // The caller key "k1" reaches the upstream in the user-scoped 48-character form.
            Assert.Matches("^[0-9a-f]{48}$", Header(host.Sent.Single().Request, "Idempotency-Key"));
        }

        await using (var host = await StartAsync(o => o.AllowLearnerRecordingPlayback = true))
        {
            host.SignIn("u1");
            Assert.Equal("{\"ok\":true}", await host.Client.GetStringAsync("/ralratec/sessions/s1/recordings/r1/playback"));
            Assert.Equal("/v1/sessions/s1/recordings/r1/playback", host.Sent.Single().Request.RequestUri!.AbsolutePath);
        }
    }

    [Fact]
    public async Task Authoring_is_for_admins_only()
    {
        await using var host = await StartAsync();
        host.SignIn("u1");
        // The fixture adds no authorization policy, so this 403 comes from the library's own admin
        // check against the "admin" role.
        await AssertErrorAsync(await host.SendAsync(HttpMethod.Patch, "/ralratec/agents/a1", JsonBody("{\"name\":\"x\"}")),
            HttpStatusCode.Forbidden, "FORBIDDEN");
        Assert.Empty(host.Sent);

        // Once signed in as admin, the PATCH is relayed with its method, path and body unchanged.
        host.SignIn("u1", admin: true);
        host.Answer = _ => Json(HttpStatusCode.OK, "{\"id\":\"a1\",\"name\":\"x\"}");
        var response = await host.SendAsync(HttpMethod.Patch, "/ralratec/agents/a1", JsonBody("{\"name\":\"x\"}"));

        Assert.Equal("{\"id\":\"a1\",\"name\":\"x\"}", await response.Content.ReadAsStringAsync());
        var (request, body) = host.Sent.Single();
        Assert.Equal((HttpMethod.Patch, "/v1/agents/a1", "{\"name\":\"x\"}"), (request.Method, request.RequestUri!.AbsolutePath, Encoding.UTF8.GetString(body)));
    }

    [Fact]
    public async Task Uploads_stream_upstream_within_their_caps_and_types()
    {
        // An avatar cap of 10 bytes lets the 64-byte avatar below trip FILE_TOO_LARGE.
        await using var host = await StartAsync(o => o.MaxAvatarUploadBytes = 10);
        host.SignIn("u1", admin: true);

        // The multipart form is relayed unparsed: the upstream gets the same content type,
        // boundary included, and identical bytes.
        var document = new MultipartFormDataContent { { new ByteArrayContent(new byte[] { 1, 2, 3 }), "file", "a.pdf" } };
        var sentBytes = await document.ReadAsByteArrayAsync();
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Post, "/ralratec/knowledge/documents", document)).StatusCode);
        var (upload, uploaded) = host.Sent.Single();
        Assert.Equal(document.Headers.ContentType!.ToString(), upload.Content!.Headers.ContentType!.ToString());
        Assert.Equal(sentBytes, uploaded);

        var avatar = new MultipartFormDataContent { { new ByteArrayContent(new byte[64]), "file", "a.mp4" } };
        var tooLarge = await host.SendAsync(HttpMethod.Post, "/ralratec/avatars", avatar);
        await AssertErrorAsync(tooLarge, HttpStatusCode.RequestEntityTooLarge, "FILE_TOO_LARGE");
        // The message mentions 95 MB even though the cap here is 10 bytes, so that text does not
        // follow the configured cap.
        Assert.Contains("over 95 MB in parts", await tooLarge.Content.ReadAsStringAsync());

        // An avatar part upload labelled text/plain is refused with 415 before it is sent
        // anywhere.
        await AssertErrorAsync(await host.SendAsync(HttpMethod.Put, "/ralratec/avatars/uploads/u9/parts/1",
            new StringContent("part", Encoding.UTF8, "text/plain")), HttpStatusCode.UnsupportedMediaType, "UNSUPPORTED_MEDIA_TYPE");

        // A raw four-byte body labelled image/png is accepted on the preview route. It is the
        // second upstream request, after the document.
        var png = new ByteArrayContent(new byte[] { 0x89, 0x50, 0x4E, 0x47 });
        png.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        Assert.Equal(HttpStatusCode.OK, (await host.SendAsync(HttpMethod.Put, "/ralratec/avatars/av1/preview", png)).StatusCode);
        Assert.Equal("/v1/avatars/av1/preview", host.Sent[1].Request.RequestUri!.AbsolutePath);
    }

    [Fact]
    public async Task Guards_refuse_a_missing_csrf_header_a_user_without_sub_org_and_an_oversized_json_body()
    {
        // Every user must have a sub-org claim, and JSON bodies are capped at 16 bytes.
        await using var host = await StartAsync(o =>
        {
            o.RequireSubOrg = true;
            o.MaxJsonBodyBytes = 16;
        });
        host.SignIn("u1", org: "acme");

        // Without the CSRF header the request is refused with 403 before its size or the user is
        // checked.
        await AssertErrorAsync(await host.SendAsync(HttpMethod.Post, "/ralratec/events", JsonBody("{}"), csrf: false),
            HttpStatusCode.Forbidden, "CSRF_HEADER_REQUIRED");
        // {"text":"far too long"} is 23 bytes, over the 16-byte cap, so it gives 413
        // BODY_TOO_LARGE.
        await AssertErrorAsync(await host.SendAsync(HttpMethod.Post, "/ralratec/events", JsonBody("{\"text\":\"far too long\"}")),
            HttpStatusCode.RequestEntityTooLarge, "BODY_TOO_LARGE");
        // u2 is signed in without an org claim, which the RequireSubOrg setting refuses.
        host.SignIn("u2");
        await AssertErrorAsync(await host.SendAsync(HttpMethod.Post, "/ralratec/events", JsonBody("{}")),
            HttpStatusCode.Forbidden, "SUB_ORG_REQUIRED");
        // None of the three refused requests reached the upstream.
        Assert.Empty(host.Sent);
    }
}

/*
 * Drives the proxy against a scripted upstream to check what reaches the browser when the upstream
 * returns an error or cannot be reached, and checks the detached failure report sent to the events
 * endpoint. Each test starts its own RalratecHost. Answer decides the upstream reply, and Sent and
 * ReportAsync show what went out. ReportBudget holds static counters shared by every host, so
 * tests that depend on it call Reset first, and the assembly-wide ban on parallel tests keeps them
 * from overlapping.
 */
using System.Net;
using System.Text;
using static Ralratec.AspNetCore.Tests.RalratecHost;
using ReportBudget = Ralratec.AspNetCore.RalratecProxy.ReportBudget;

namespace Ralratec.AspNetCore.Tests;

/// <summary>Job 11: upstream failures, the safe answers and the failure reports with their budget.</summary>
public class FailureTests
{
    /// <summary>
    /// The closing brace is left off so each case can append either "}" or a reference field and
    /// then close the object.
    /// </summary>
    private const string Unavailable = "{\"error\":\"Ralratec is temporarily unavailable.\",\"code\":\"RALRATEC_UNAVAILABLE\"";

    /// <summary>
    /// Each row gives the upstream status, content type and body, then the relayed status, the
    /// exact relayed body and whether Retry-After survives. A 503 with a plain reference becomes
    /// 502 with that reference appended. A reference holding markup is dropped. MAINTENANCE and 403
    /// pass through unchanged. A 401 naming the key is masked as 502. An HTML 429 is replaced by a
    /// fixed RATE_LIMITED body.
    /// </summary>
    [Theory]
    [InlineData(503, "application/json", "{\"reference\":\"ref-1\"}", 502, Unavailable + ",\"reference\":\"ref-1\"}", false)]
    [InlineData(500, "application/json", "{\"reference\":\"<b>x</b>\"}", 502, Unavailable + "}", false)]
    [InlineData(503, "application/json", "{\"code\":\"MAINTENANCE\"}", 503, "{\"code\":\"MAINTENANCE\"}", true)]
    [InlineData(401, "application/json", "{\"code\":\"INVALID_SDK_KEY\",\"error\":\"key k-1\"}", 502, Unavailable + "}", false)]
    [InlineData(403, "application/json", "{\"code\":\"NOT_YOURS\"}", 403, "{\"code\":\"NOT_YOURS\"}", true)]
    [InlineData(429, "text/html", "<html>slow down</html>", 429,
        "{\"error\":\"Too many requests. Please wait a moment and try again.\",\"code\":\"RATE_LIMITED\"}", true)]
    public async Task Upstream_errors_get_the_safe_answer(int status, string type, string body, int expected, string answer, bool keepsRetryAfter)
    {
        // With reporting off, the relayed call is the only upstream traffic and the static report
        // budget is left untouched.
        await using var host = await StartAsync(o => o.ReportFailuresToRalratec = false);
        host.SignIn("u1");
        host.Answer = _ =>
        {
            var response = new HttpResponseMessage((HttpStatusCode)status) { Content = new StringContent(body, Encoding.UTF8, type) };
            // Every answer carries Retry-After: 7, so the last assertion shows which statuses keep
            // it.
            response.Headers.Add("Retry-After", "7");
            return response;
        };

        var relayed = await host.Client.GetAsync("/ralratec/sessions/s1");

        Assert.Equal((expected, answer), ((int)relayed.StatusCode, await relayed.Content.ReadAsStringAsync()));
        Assert.Equal(keepsRetryAfter, relayed.Headers.Contains("Retry-After"));
    }

    [Fact]
    public async Task Unreachable_upstream_gives_502_and_is_reported_to_events()
    {
        // The budget counters are static, and an earlier test may have used them up.
        ReportBudget.Reset();
        await using var host = await StartAsync();
        host.SignIn("u1", org: "acme");
        // Only the events path answers. Every other upstream call throws like a refused
        // connection, so the failure report can still be delivered.
        host.Answer = r => r.RequestUri!.AbsolutePath == "/v1/events"
            ? Json(HttpStatusCode.Accepted, "{}")
            : throw new HttpRequestException("Connection refused");

        var response = await host.Client.GetAsync("/ralratec/sessions/s1/scorecard");

        Assert.Equal((HttpStatusCode.BadGateway, Unavailable + "}"), (response.StatusCode, await response.Content.ReadAsStringAsync()));
        // ReportAsync polls because the report is sent apart from the request. A null result fails
        // here through Value.
        var (report, body) = (await host.ReportAsync())!.Value;
        // The report carries the sub-org taken from the signed-in user's org claim.
        Assert.Equal("acme", Header(report, "X-Ralratec-Sub-Org"));
        var text = Encoding.UTF8.GetString(body);
        Assert.Contains("\"kind\":\"proxy_unreachable\"", text);
        // The report names the route by its template, not by the concrete id s1.
        Assert.Contains("\"route\":\"GET sessions/{id}/scorecard\"", text);
    }

    [Fact]
    public async Task Failures_on_the_events_route_are_not_reported_and_leave_the_budget_as_it_was()
    {
        ReportBudget.Reset();
        await using var host = await StartAsync();
        host.SignIn("u1");
        host.Answer = _ => throw new HttpRequestException("Connection refused");
        // The loop runs MaxInFlight + 1 times, one more than the in-flight cap. If failures on
        // /events took from the budget, the report asserted below would be refused.
        for (var i = 0; i <= ReportBudget.MaxInFlight; i++)
        {
            await host.SendAsync(HttpMethod.Post, "/ralratec/events", JsonBody("{}"));
        }

        // A failure on an ordinary route must still produce a report, which shows the events
        // failures left the budget as it was.
        await host.Client.GetAsync("/ralratec/sessions/s1");
        var report = (await host.ReportAsync())!.Value;
        Assert.Contains("\"route\":\"GET sessions/{id}\"", Encoding.UTF8.GetString(report.Body));
    }

    [Fact]
    public void Budget_caps_reports_in_flight_and_per_ten_second_window()
    {
        ReportBudget.Reset();
        // A fixed tick value stands in for the clock, so the window arithmetic does not depend on
        // when the test runs.
        var now = TimeSpan.FromDays(1).Ticks;
        for (var i = 0; i < ReportBudget.MaxInFlight; i++)
        {
            Assert.True(ReportBudget.TryTake(now));
        }

        // At the in-flight cap a take is refused until Done frees one slot.
        Assert.False(ReportBudget.TryTake(now));
        ReportBudget.Done();
        Assert.True(ReportBudget.TryTake(now));
        for (var i = 0; i < ReportBudget.MaxInFlight; i++)
        {
            ReportBudget.Done();
        }

        // MaxInFlight + 1 takes have already happened in this window. Each later take is released
        // at once, so only the per-window cap can stop the loop, and taken ends equal to
        // MaxPerWindow.
        var taken = ReportBudget.MaxInFlight + 1;
        for (; ReportBudget.TryTake(now); taken++)
        {
            ReportBudget.Done();
        }

        Assert.Equal(ReportBudget.MaxPerWindow, taken);
        // One tick short of ten seconds still falls in the same window. Exactly ten seconds later
        // a fresh window opens.
        Assert.False(ReportBudget.TryTake(now + TimeSpan.FromSeconds(10).Ticks - 1));
        Assert.True(ReportBudget.TryTake(now + TimeSpan.FromSeconds(10).Ticks));
    }
}

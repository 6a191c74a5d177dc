/*
 * Checks the registration and mapping extension methods against real service collections and
 * hosts. It covers option binding and validation, the route prefix, group conventions, the
 * required call order and the /me endpoint. Most tests run through RalratecHost, whose SignIn sets
 * the claims. Two tests build a bare WebApplication so that failures at start-up or during mapping
 * surface directly.
 */
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Ralratec.Sdk;

namespace Ralratec.AspNetCore.Tests;

/// <summary>Jobs 1-3: register, map, who am I.</summary>
public class HostingTests
{
    [Fact]
    public void Register_binds_the_section_lets_the_delegate_override_it_and_keeps_the_hosts_resolver()
    {
        // Binding converts the string "10" into the long MaxJsonBodyBytes that is asserted as 10L.
        var section = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["BaseUrl"] = "http://configured.test",
            ["SdkKey"] = "from-section",
            ["EndUserSalt"] = "salt",
            ["MaxJsonBodyBytes"] = "10",
        }).Build();
        var services = new ServiceCollection();
        // This resolver is registered before AddRalratec, and the last assertion shows AddRalratec
        // leaves it in place.
        services.AddScoped<IRalratecUserResolver, NobodyResolver>();

        // The delegate runs after the section is bound, so its SdkKey replaces "from-section"
        // while the other bound values stay.
        services.AddRalratec(section, o => o.SdkKey = "from-delegate");

        using var provider = services.BuildServiceProvider();
        var options = provider.GetRequiredService<IOptions<RalratecServerOptions>>().Value;
        Assert.Equal(("http://configured.test", "from-delegate", 10L), (options.BaseUrl, options.SdkKey, options.MaxJsonBodyBytes));
        // Both option interfaces hand out the very same object, so code that reads RalratecOptions
        // sees the server settings.
        Assert.Same(options, provider.GetRequiredService<IOptions<RalratecOptions>>().Value);
        Assert.IsType<NobodyResolver>(provider.GetRequiredService<IRalratecUserResolver>());
    }

    [Fact]
    public async Task Register_stops_the_host_at_start_with_every_problem()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        // BaseUrl, SdkKey and salt are all missing and the part size is zero. Validation gathers
        // all four failures and throws them together from StartAsync, in the order asserted below.
        builder.Services.AddRalratec(o => o.MaxAvatarPartBytes = 0);
        await using var app = builder.Build();

        var error = await Assert.ThrowsAsync<OptionsValidationException>(() => app.StartAsync());

        Assert.Equal(
            new[] { "BaseUrl must be an absolute http or https URL.", "SdkKey is required.", "EndUserSalt is required.", "MaxAvatarPartBytes must be positive." },
            error.Failures);
    }

    [Fact]
    public async Task Map_normalises_the_prefix_and_a_group_convention_reaches_only_its_endpoints()
    {
        // A prefix with no leading slash and a trailing slash still serves /api/ralratec. The
        // convention adds the string "authoring" as metadata to the Authoring group only.
        await using var host = await RalratecHost.StartAsync(
            prefix: "api/ralratec/", map: e => e.Authoring.Add(b => b.Metadata.Add("authoring")));
        host.SignIn("u1");

        Assert.Equal(HttpStatusCode.OK, (await host.Client.GetAsync("/api/ralratec/me")).StatusCode);
        var endpoints = host.Services.GetRequiredService<EndpointDataSource>().Endpoints;
        // Endpoints are found by display name. List agents belongs to Authoring, while start
        // session does not.
        Assert.Contains("authoring", endpoints.Single(e => e.DisplayName == "Ralratec list agents").Metadata);
        Assert.DoesNotContain("authoring", endpoints.Single(e => e.DisplayName == "Ralratec start session").Metadata);
    }

    [Fact]
    public void Map_without_register_names_the_call_order()
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseTestServer();
        var app = builder.Build();

        // Mapping before registration throws, and its message states which call must come first.
        var error = Assert.Throws<InvalidOperationException>(() => app.MapRalratec());

        Assert.Equal("Call services.AddRalratec(…) before app.MapRalratec(…).", error.Message);
    }

    [Fact]
    public async Task Me_answers_from_the_claims_and_401_for_nobody()
    {
        await using var host = await RalratecHost.StartAsync();

        // Without SignIn the principal has no authenticated identity, so /me answers 401 with a
        // JSON code.
        var anonymous = await host.Client.GetAsync("/ralratec/me");
        Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
        Assert.Contains("\"code\":\"UNAUTHENTICATED\"", await anonymous.Content.ReadAsStringAsync());

        host.SignIn("u1", "Ann", admin: true);
        // The name claim and the admin role produce displayName and isAdmin: true. The user id
        // never appears in the answer.
        Assert.Equal("{\"displayName\":\"Ann\",\"isAdmin\":true}", await host.Client.GetStringAsync("/ralratec/me"));
    }

    [Fact]
    public async Task Me_leaves_out_the_display_name_when_IncludeDisplayName_is_off()
    {
        await using var host = await RalratecHost.StartAsync(o => o.IncludeDisplayName = false);
        host.SignIn("u1", "Ann");

        // The display name is null even though the name claim is present. isAdmin is false because
        // no role claim was added.
        Assert.Equal("{\"displayName\":null,\"isAdmin\":false}", await host.Client.GetStringAsync("/ralratec/me"));
    }

    private sealed class NobodyResolver : IRalratecUserResolver
    {
        /// <summary>
        /// Returning default gives a null user, and the class only needs a distinct type that the
        /// test can find again.
        /// </summary>
        public ValueTask<RalratecUser?> ResolveAsync(HttpContext context) => default;
    }
}

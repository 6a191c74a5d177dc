using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using Ralratec.Sdk;

namespace Ralratec.AspNetCore;

/// <summary>
/// <c>services.AddRalratec(...)</c> registration for ASP.NET Core.
/// </summary>
public static class RalratecAspNetCoreServiceCollectionExtensions
{
    /// <summary>Registers Ralratec with an inline <paramref name="configure"/> delegate.</summary>
    public static IHttpClientBuilder AddRalratec(
        this IServiceCollection services,
        Action<RalratecServerOptions> configure)
        => services.AddRalratec(configuration: null, configure);

    /// <summary>
    /// Registers Ralratec: options (bound from a configuration section and/or a delegate,
    /// validated on start), the default <see cref="IRalratecUserResolver"/>,
    /// <see cref="RalratecProxy"/> and <see cref="RalratecRuntimeClient"/>, and the SDK's
    /// HTTP client registration. Returns the <see cref="IHttpClientBuilder"/> for
    /// further pipeline customization.
    /// </summary>
    public static IHttpClientBuilder AddRalratec(
        this IServiceCollection services,
        IConfiguration? configuration,
        Action<RalratecServerOptions>? configure = null)
    {
        if (services is null)
        {
            throw new ArgumentNullException(nameof(services));
        }

        var optionsBuilder = services.AddOptions<RalratecServerOptions>();
        if (configuration is not null)
        {
            // Binding is registered before the delegate, and options configure actions run in
            // order, so values set in the delegate override the configuration section.
            optionsBuilder.Bind(configuration);
        }

        if (configure is not null)
        {
            optionsBuilder.Configure(configure);
        }

        // The validator turns every message from options.Validate() into one failure, so all
        // problems are reported together.
        services.AddSingleton<IValidateOptions<RalratecServerOptions>, RalratecServerOptionsValidator>();
        // Invalid settings stop the host at startup instead of failing on the first request that
        // reads the options.
        optionsBuilder.ValidateOnStart();

        // The SDK's shared plumbing reads plain RalratecOptions. Expose the server options
        // instance itself rather than a copy, so both see the same object.
        services.Replace(ServiceDescriptor.Singleton<IOptions<RalratecOptions>>(
            sp => Options.Create<RalratecOptions>(sp.GetRequiredService<IOptions<RalratecServerOptions>>().Value)));

        // TryAdd keeps any resolver, proxy or runtime client the host registered before this call.
        services.TryAddScoped<IRalratecUserResolver, ClaimsRalratecUserResolver>();
        services.TryAddSingleton<RalratecProxy>();
        services.TryAddTransient<RalratecRuntimeClient>();

        // Reuse the SDK's registration — because we just overrode IOptions<RalratecOptions>,
        // it reads the server options.
        return services.AddRalratecHttpClient();
    }

    private sealed class RalratecServerOptionsValidator : IValidateOptions<RalratecServerOptions>
    {
        public ValidateOptionsResult Validate(string? name, RalratecServerOptions options)
        {
            // An empty error list is the only success case.
            var errors = options.Validate().ToList();
            return errors.Count == 0
                ? ValidateOptionsResult.Success
                : ValidateOptionsResult.Fail(errors);
        }
    }
}

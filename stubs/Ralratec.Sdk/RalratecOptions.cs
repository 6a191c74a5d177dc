// Stand-in for the Ralratec SDK: only the members this repository calls, written from its callers.
namespace Ralratec.Sdk;

/// <summary>What the client needs to reach the Ralratec API.</summary>
public class RalratecOptions
{
    /// <summary>The API's base URL; request paths are relative to it.</summary>
    public string BaseUrl { get; set; } = string.Empty;

    /// <summary>The server-side SDK key, sent on every request.</summary>
    public string SdkKey { get; set; } = string.Empty;

    /// <summary>Every problem with these settings, one message each; empty when they are valid.</summary>
    public virtual IEnumerable<string> Validate()
    {
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            yield return "BaseUrl must be an absolute http or https URL.";
        }

        if (string.IsNullOrWhiteSpace(SdkKey))
        {
            yield return "SdkKey is required.";
        }
    }
}

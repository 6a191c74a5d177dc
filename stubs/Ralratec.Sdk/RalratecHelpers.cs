// Stand-in for the Ralratec SDK: only the members this repository calls, written from its callers.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ralratec.Sdk;

/// <summary>The JSON settings of every body the SDK writes: web defaults, camelCase names.</summary>
public static class RalratecJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);
}

/// <summary>The one-way reference that identifies an end user to Ralratec.</summary>
public static class RalratecEndUserRef
{
    /// <summary>HMAC-SHA256 of the user id keyed with the salt, as lower-case hex: stable for a user,
    /// and the id cannot be read back from it.</summary>
    public static string Compute(string salt, string userId) =>
        Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(salt), Encoding.UTF8.GetBytes(userId)))
            .ToLowerInvariant();
}

/// <summary>The correlation id that flows with async calls and is sent as x-correlation-id.</summary>
public static class RalratecCorrelation
{
    private static readonly AsyncLocal<string?> CurrentId = new();

    internal static string? Current => CurrentId.Value;

    /// <summary>Sets the id until the returned scope is disposed, then restores the previous one.</summary>
    public static IDisposable Begin(string id)
    {
        var scope = new Scope(CurrentId.Value);
        CurrentId.Value = id;
        return scope;
    }

    private sealed class Scope(string? previous) : IDisposable
    {
        public void Dispose() => CurrentId.Value = previous;
    }
}

/// <summary>Reads Ralratec's JSON error bodies: <c>{"error": …, "code": …, "reference": …}</c>.</summary>
public static class RalratecErrors
{
    /// <summary>The code of Ralratec's generic internal error, which says nothing on purpose.</summary>
    private const string InternalErrorCode = "INTERNAL_ERROR";

    /// <summary>Codes that mean this server's own credentials were refused.</summary>
    private static readonly HashSet<string> IntegrationCodes = new(StringComparer.Ordinal)
    {
        "INVALID_SDK_KEY", "INVALID_SIGNATURE", "IP_NOT_ALLOWED", "SUB_ORG_NOT_FOUND", "INSUFFICIENT_SCOPE",
    };

    public static string? CodeOf(string? body) => StringProperty(body, "code");

    public static string? ReferenceOf(string? body) => StringProperty(body, "reference");

    /// <summary>The code of a 5xx body that Ralratec sent on purpose; null for its generic error.</summary>
    public static string? DeliberateCode(string? body) =>
        CodeOf(body) is { Length: > 0 } code && code != InternalErrorCode ? code : null;

    public static bool IsIntegrationCode(string? code) => code is not null && IntegrationCodes.Contains(code);

    /// <summary>A short token of ASCII letters, digits, '-' and '_', safe to echo to a browser.</summary>
    public static bool IsSafeReference(string? reference) =>
        reference is { Length: > 0 and <= 64 } && reference.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');

    private static string? StringProperty(string? body, string name)
    {
        if (string.IsNullOrEmpty(body))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(body);
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   document.RootElement.TryGetProperty(name, out var value) &&
                   value.ValueKind == JsonValueKind.String
                ? value.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

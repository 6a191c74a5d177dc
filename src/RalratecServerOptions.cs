using Microsoft.AspNetCore.Http;
using Ralratec.Sdk;
using Ralratec.Sdk.Models;

namespace Ralratec.AspNetCore;

/// <summary>
/// Settings of the Ralratec server integration, bindable from a configuration section. The SDK
/// reads the same instance as its <see cref="RalratecOptions"/>.
/// </summary>
public sealed class RalratecServerOptions : RalratecOptions
{
    /// <summary>Send the user's display name to Ralratec and the widget.</summary>
    public bool IncludeDisplayName { get; set; } = true;

    /// <summary>The role that may use the authoring routes; null or empty makes nobody an admin.</summary>
    public string? AdminRole { get; set; }

    /// <summary>The claim that holds the user's sub-organization, if any.</summary>
    public string? SubOrgClaim { get; set; }

    /// <summary>The header every state-changing call must carry; null or empty turns the check off.</summary>
    public string? CsrfHeaderName { get; set; } = "X-Ralratec-Csrf";

    /// <summary>Refuse users without a sub-organization.</summary>
    public bool RequireSubOrg { get; set; }

    /// <summary>The secret the end-user reference is derived with. Required; keep it stable.</summary>
    public string EndUserSalt { get; set; } = string.Empty;

    /// <summary>The largest JSON body accepted, in bytes.</summary>
    public long MaxJsonBodyBytes { get; set; } = 1_048_576;

    /// <summary>The largest knowledge document upload, in bytes.</summary>
    public long MaxUploadBytes { get; set; } = 50 * 1024 * 1024;

    /// <summary>The largest avatar sent in one request, in bytes; larger files go in parts.</summary>
    public long MaxAvatarUploadBytes { get; set; } = 95 * 1024 * 1024;

    /// <summary>The largest avatar upload part, in bytes.</summary>
    public long MaxAvatarPartBytes { get; set; } = 64 * 1024 * 1024;

    /// <summary>The largest avatar preview image, in bytes.</summary>
    public long MaxAvatarPreviewBytes { get; set; } = 5 * 1024 * 1024;

    /// <summary>How long an upload may take to be sent and answered.</summary>
    public TimeSpan UploadTimeout { get; set; } = TimeSpan.FromMinutes(10);

    /// <summary>Let learners play their own session recordings.</summary>
    public bool AllowLearnerRecordingPlayback { get; set; }

    /// <summary>Report this server's failures to reach Ralratec to Ralratec's events (opt-out).</summary>
    public bool ReportFailuresToRalratec { get; set; } = true;

    /// <summary>Called before a session starts with the body Ralratec will receive; false refuses it.</summary>
    public Func<HttpContext, RalratecUser, StartSessionRequest, Task<bool>>? OnBeforeSessionStart { get; set; }

    /// <inheritdoc />
    public override IEnumerable<string> Validate()
    {
        foreach (var error in base.Validate())
        {
            yield return error;
        }

        if (string.IsNullOrWhiteSpace(EndUserSalt))
        {
            yield return "EndUserSalt is required.";
        }

        foreach (var (name, value) in new[]
                 {
                     (nameof(MaxJsonBodyBytes), MaxJsonBodyBytes),
                     (nameof(MaxUploadBytes), MaxUploadBytes),
                     (nameof(MaxAvatarUploadBytes), MaxAvatarUploadBytes),
                     (nameof(MaxAvatarPartBytes), MaxAvatarPartBytes),
                     (nameof(MaxAvatarPreviewBytes), MaxAvatarPreviewBytes),
                     (nameof(UploadTimeout), UploadTimeout.Ticks),
                 })
        {
            if (value <= 0)
            {
                yield return $"{name} must be positive.";
            }
        }
    }
}

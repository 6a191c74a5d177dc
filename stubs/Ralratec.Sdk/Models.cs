// Stand-in for the Ralratec SDK: only the members this repository calls, written from its callers.
using System.Text.Json;

namespace Ralratec.Sdk.Models;

/// <summary>The end user a session is opened for: the one-way reference and an optional display name.</summary>
public sealed record EndUser(string Ref, string? DisplayName);

/// <summary>The body of a session start.</summary>
public sealed record StartSessionRequest(
    string? AgentId,
    string Mode,
    EndUser EndUser,
    string? Locale,
    JsonElement? Context,
    string? Placement);

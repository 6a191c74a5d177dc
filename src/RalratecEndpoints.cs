using Microsoft.AspNetCore.Builder;

namespace Ralratec.AspNetCore;

/// <summary>
/// The route groups returned by <see cref="RalratecEndpointRouteBuilderExtensions.MapRalratec"/>.
/// Apply auth once per channel: <c>Runtime</c> for learner surfaces, <c>Authoring</c>
/// (admin) for org data. Conventions added here apply to both groups.
/// </summary>
public sealed class RalratecEndpoints : IEndpointConventionBuilder
{
    /// <summary>
    /// Receives "/" for a root mapping, otherwise the normalized prefix such as "/ralratec".
    /// </summary>
    internal RalratecEndpoints(string prefix)
    {
        Prefix = prefix;
    }

    /// <summary>The route prefix the endpoints were mapped under (e.g. <c>/ralratec</c>).</summary>
    public string Prefix { get; }

    /// <summary>Learner channel: session minting/runtime, session reports, recordings, placements, avatars.</summary>
    public RalratecEndpointGroup Runtime { get; } = new("Runtime");

    /// <summary>Authoring channel: reports, agents, voices, pronunciation, knowledge documents, avatars, usage.</summary>
    public RalratecEndpointGroup Authoring { get; } = new("Authoring");

    /// <inheritdoc />
    public void Add(Action<EndpointBuilder> convention)
    {
        // Fans out to both groups, so it is the same as calling Add on each; endpoints tracked
        // after this call do not receive the convention.
        Runtime.Add(convention);
        Authoring.Add(convention);
    }
}

using Microsoft.AspNetCore.Builder;

namespace Ralratec.AspNetCore;

/// <summary>
/// A named group of Ralratec endpoints sharing one authorization surface. Convention
/// methods (<c>RequireAuthorization</c>, CORS, …) applied to the group fan out to every
/// endpoint added so far — so call them after <see cref="RalratecEndpointRouteBuilderExtensions.MapRalratec"/>
/// runs.
/// </summary>
public sealed class RalratecEndpointGroup : IEndpointConventionBuilder
{
    /// <summary>
    /// Holds each endpoint's builder in mapping order; conventions are replayed onto these.
    /// </summary>
    private readonly List<IEndpointConventionBuilder> _builders = new();

    internal RalratecEndpointGroup(string name)
    {
        Name = name;
    }

    /// <summary>Display name — <c>Runtime</c> or <c>Authoring</c>.</summary>
    public string Name { get; }

    /// <summary>The endpoints added to this group so far.</summary>
    public IReadOnlyList<IEndpointConventionBuilder> Endpoints => _builders;

    /// <summary>
    /// Internal so only MapRalratec decides which group an endpoint joins.
    /// </summary>
    internal void Track(IEndpointConventionBuilder builder) => _builders.Add(builder);

    /// <inheritdoc />
    public void Add(Action<EndpointBuilder> convention)
    {
        // A convention reaches only endpoints tracked before this call; endpoints tracked later
        // never receive it.
        foreach (var builder in _builders)
        {
            builder.Add(convention);
        }
    }
}

using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Projects;

public sealed class Project : Entity
{
    private Project()
    {
    }

    public required Guid OrganizationId { get; init; }

    public static Project Create(Guid organizationId)
    {
        if (organizationId == Guid.Empty) throw new ArgumentException("OrganizationId is required.", nameof(organizationId));

        return new Project { OrganizationId = organizationId };
    }

    /// <summary>
    /// Creates a project with a caller-assigned id, such as one rebuilt from a claim.
    /// </summary>
    public static Project Register(Guid id, Guid organizationId)
    {
        if (id == Guid.Empty) throw new ArgumentException("Project id is required.", nameof(id));

        var project = Create(organizationId);
        project.Id = id;
        return project;
    }
}

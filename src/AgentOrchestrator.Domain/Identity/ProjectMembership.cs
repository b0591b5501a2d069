using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Identity;

public sealed class ProjectMembership : Entity
{
}

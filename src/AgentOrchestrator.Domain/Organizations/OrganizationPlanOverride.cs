using AgentOrchestrator.Domain.Common;

namespace AgentOrchestrator.Domain.Organizations;

public sealed class OrganizationPlanOverride : Entity
{
}

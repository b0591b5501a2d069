/*
 * Defines three operating-system platforms as a closed set of named values.
 */
namespace AgentOrchestrator.LocalAgent;

public enum LocalAgentPlatform
{
    MacOs,
    Linux,
    Windows
}

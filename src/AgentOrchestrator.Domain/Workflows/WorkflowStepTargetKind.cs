namespace AgentOrchestrator.Domain.Workflows;

/// <summary>
/// Step dispatch is task-first and tolerant of a legacy child-workflow lifecycle encoding;
/// it never blind-transitions on a completion message family the executing family does not
/// understand (ADR-033 §4.5 (b(i)), RFC 005 §4.3).
/// </summary>
public enum WorkflowStepTargetKind
{
    /// <summary>
    /// Explicit values; append new kinds rather than renumber.
    /// </summary>
    Task = 0,
    Workflow = 1,
    Human = 2,
}

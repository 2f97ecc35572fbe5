/*
 * Enums and a variable record describing workflow steps, conditions, failure handling and target
 * strategies; every enum starts at zero, so its first member is its default.
 */
namespace Syravel.Modern.Domain.Workflows;

public enum WorkflowStepKind {
	Action = 0,
	SetVariable = 1,
	If = 2,
	Loop = 3,
	RunFlow = 4,
	Agent = 5,
}

public enum WorkflowConditionOperator {
	Equals = 0,
	NotEquals = 1,
	Contains = 2,
	StartsWith = 3,
	EndsWith = 4,
	IsEmpty = 5,
	IsNotEmpty = 6,
	GreaterThan = 7,
	GreaterThanOrEqual = 8,
	LessThan = 9,
	LessThanOrEqual = 10,
}

public enum WorkflowFailureBehavior {
	Stop = 0,
	Continue = 1,
	RunFlow = 2,
}

public enum WorkflowTargetStrategy {
	Auto = 0,
	UiAutomation = 1,
	Image = 2,
	Coordinates = 3,
}

/// <summary>
/// Only the name is required; the value defaults to empty and the variable is not secret.
/// </summary>
public sealed record WorkflowVariable(string Name, string DefaultValue = "", bool IsSecret = false);

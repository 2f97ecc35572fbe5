/*
 * Condition that compares a named workflow variable using an operator against a comparison value
 * that defaults to empty.
 */
namespace Syravel.Modern.Domain.Workflows;

public sealed record WorkflowCondition(string VariableName, WorkflowConditionOperator Operator, string ComparisonValue = "");

/*
 * Immutable record naming a trigger with its type, optional data and script; repeats default to
 * one.
 */
namespace Syravel.Modern.Domain;

public sealed record TriggerDefinition(string Name, TriggerType Type, string? Data, string? ScriptName, string? ScriptPath = null, int RepeatCount = 1, string? Description = null);

/*
 * Holds a run's variable values by declared name, ignoring case, and expands ${name} placeholders
 * in step text. Only declared variables can be read or written, so an unknown placeholder or
 * override throws instead of passing through. RenderForAi and Snapshot(true) show secret values as
 * [REDACTED], while Render puts in the real values.
 */
using System.Text.RegularExpressions;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Workflows;

/// <summary>
/// Holds run-scoped variables and prevents AI prompts from silently receiving secret values.
/// </summary>
public sealed class WorkflowExecutionContext
{
    /// <summary>
    /// Names start with a letter or underscore and may then hold letters, digits, underscores, dots
    /// and hyphens; ${db.host-1} captures db.host-1, while ${1x} does not match and stays as
    /// written.
    /// </summary>
    private static readonly Regex VariablePattern = new("\\$\\{(?<name>[A-Za-z_][A-Za-z0-9_.-]*)\\}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    private readonly Dictionary<string, string> _values;
    private readonly HashSet<string> _secretNames;

    public WorkflowExecutionContext(
        IReadOnlyList<WorkflowVariable> variables,
        IReadOnlyDictionary<string, string>? overrides = null)
    {
        ArgumentNullException.ThrowIfNull(variables);
        // ToDictionary throws if two declared names differ only in case, and a null default is
        // stored as an empty string.
        _values = variables.ToDictionary(variable => variable.Name, variable => variable.DefaultValue ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        _secretNames = variables.Where(variable => variable.IsSecret).Select(variable => variable.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Overrides go through Set, so each must name a declared variable.
        foreach (var item in overrides ?? new Dictionary<string, string>())
            Set(item.Key, item.Value);
    }

    public string Get(string variableName)
    {
        if (!_values.TryGetValue(variableName, out var value))
            throw new InvalidOperationException($"Workflow variable '{variableName}' is not declared.");
        return value;
    }

    public void Set(string variableName, string? value)
    {
        if (!_values.ContainsKey(variableName))
            throw new InvalidOperationException($"Workflow variable '{variableName}' is not declared.");
        _values[variableName] = value ?? string.Empty;
    }

    public string Render(string? template)
    {
        return VariablePattern.Replace(template ?? string.Empty, match => Get(match.Groups["name"].Value));
    }

    public string RenderForAi(string? template)
    {
        return VariablePattern.Replace(template ?? string.Empty, match => _secretNames.Contains(match.Groups["name"].Value)
            ? "[REDACTED]"
            : Get(match.Groups["name"].Value));
    }

    public IReadOnlyDictionary<string, string> Snapshot(bool redactSecrets)
    {
        return _values.ToDictionary(
            pair => pair.Key,
            pair => redactSecrets && _secretNames.Contains(pair.Key) ? "[REDACTED]" : pair.Value,
            StringComparer.OrdinalIgnoreCase);
    }
}

public sealed class WorkflowExecutionException : Exception
{
    public WorkflowExecutionException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}

/*
 * Resolves each trigger definition to the macro script it runs and returns the pairs as
 * TriggerBinding objects. Scripts passed in up front are indexed by name, ignoring case. One
 * constructor accepts an optional script loader and the other a required binding loader, so at
 * most one loader is ever set. Bind uses only the name index. BindAsync first tries loading from
 * the trigger's script path and falls back to the name index when no loader is set or the path is
 * blank.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public sealed class TriggerBindingService
{
    /// <summary>
    /// Uses an ordinal ignore-case comparer, so "Paste" and "paste" find the same script. Two
    /// scripts whose names differ only by case make ToDictionary throw during construction.
    /// </summary>
    private readonly IReadOnlyDictionary<string, MacroScript> _scriptsByName;
    private readonly ITriggerScriptLoader? _scriptLoader;
    private readonly ITriggerBindingLoader? _bindingLoader;

    /// <summary>
    /// scriptLoader may be null, and then BindAsync resolves every trigger by name, just like Bind.
    /// </summary>
    public TriggerBindingService(
        IEnumerable<MacroScript> scripts,
        ITriggerScriptLoader? scriptLoader = null)
    {
        ArgumentNullException.ThrowIfNull(scripts);
        _scriptsByName = scripts.ToDictionary(
            script => script.Name,
            StringComparer.OrdinalIgnoreCase);
        _scriptLoader = scriptLoader;
    }

    public TriggerBindingService(
        IEnumerable<MacroScript> scripts,
        ITriggerBindingLoader bindingLoader)
    {
        ArgumentNullException.ThrowIfNull(scripts);
        _scriptsByName = scripts.ToDictionary(
            script => script.Name,
            StringComparer.OrdinalIgnoreCase);
        _bindingLoader = bindingLoader ?? throw new ArgumentNullException(nameof(bindingLoader));
    }

    public IReadOnlyList<TriggerBinding> Bind(IEnumerable<TriggerDefinition> triggers)
    {
        ArgumentNullException.ThrowIfNull(triggers);

        var bindings = new List<TriggerBinding>();
        foreach (var trigger in triggers)
        {
            // One missing script name fails the whole call, so no partial list is ever returned.
            if (!_scriptsByName.TryGetValue(trigger.ScriptName, out var script))
            {
                throw new InvalidOperationException(
                    $"Trigger '{trigger.Name}' references missing script '{trigger.ScriptName}'.");
            }

            bindings.Add(new TriggerBinding(trigger, script));
        }

        return bindings;
    }

    public async Task<IReadOnlyList<TriggerBinding>> BindAsync(
        IEnumerable<TriggerDefinition> triggers,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(triggers);

        var bindings = new List<TriggerBinding>();
        foreach (var trigger in triggers)
        {
            // With a script loader and a non-blank ScriptPath, the path decides the script and
            // ScriptName is not consulted for this trigger.
            if (_scriptLoader is not null && !string.IsNullOrWhiteSpace(trigger.ScriptPath))
            {
                var script = await _scriptLoader.LoadAsync(trigger.ScriptPath, cancellationToken);
                bindings.Add(new TriggerBinding(trigger, script));
                continue;
            }

            // The binding loader builds the whole binding itself, not just the script.
            if (_bindingLoader is not null && !string.IsNullOrWhiteSpace(trigger.ScriptPath))
            {
                bindings.Add(await _bindingLoader.LoadAsync(trigger, cancellationToken));
                continue;
            }

            // This is reached when no loader is set or ScriptPath is blank, and then the name
            // lookup works as in Bind.
            if (!_scriptsByName.TryGetValue(trigger.ScriptName, out var namedScript))
            {
                throw new InvalidOperationException(
                    $"Trigger '{trigger.Name}' references missing script '{trigger.ScriptName}'.");
            }

            bindings.Add(new TriggerBinding(trigger, namedScript));
        }

        return bindings;
    }
}

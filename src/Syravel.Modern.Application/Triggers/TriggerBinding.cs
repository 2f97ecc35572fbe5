/*
 * Pairs a trigger definition with exactly one loaded target, either a macro script or a workflow
 * package, depending on which constructor ran. Both constructors reject null. Callers find out
 * which kind they hold through the Try methods. GetScript throws for a package binding, so code
 * that handles only scripts should call TryGetScript first.
 */
using System.Diagnostics.CodeAnalysis;
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Triggers;

public sealed class TriggerBinding
{
    private readonly MacroScript? _script;
    private readonly WorkflowPackage? _workflowPackage;

    public TriggerBinding(TriggerDefinition trigger, MacroScript script)
    {
        Trigger = trigger ?? throw new ArgumentNullException(nameof(trigger));
        _script = script ?? throw new ArgumentNullException(nameof(script));
    }

    public TriggerBinding(TriggerDefinition trigger, WorkflowPackage workflowPackage)
    {
        Trigger = trigger ?? throw new ArgumentNullException(nameof(trigger));
        _workflowPackage = workflowPackage ?? throw new ArgumentNullException(nameof(workflowPackage));
    }

    public TriggerDefinition Trigger { get; }

    public MacroScript GetScript()
    {
        if (_workflowPackage is not null)
        {
            throw new InvalidOperationException("This trigger binding contains a Syravel 3 workflow package.");
        }

        return _script ?? throw new InvalidOperationException("This trigger binding does not contain a macro script.");
    }

    public bool TryGetScript([NotNullWhen(true)] out MacroScript? script)
    {
        // Checking for a package first matches GetScript, so a package binding never yields a
        // script.
        script = _workflowPackage is null ? _script : null;
        return script is not null;
    }

    public bool TryGetWorkflowPackage([NotNullWhen(true)] out WorkflowPackage? workflowPackage)
    {
        workflowPackage = _workflowPackage;
        return workflowPackage is not null;
    }
}

/*
 * Runs workflow action steps by passing the macro action and its effective delay straight to the
 * native input executor. The workflow target is not passed on.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Syravel.Modern.Application.Playback;
using Syravel.Modern.Domain;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Workflows;

/// <summary>
/// Production workflow action executor backed by the existing input primitives.
/// </summary>
public sealed class InputWorkflowActionExecutor : IWorkflowActionExecutor
{
    private readonly IInputActionExecutor _inner;
    public InputWorkflowActionExecutor(IInputActionExecutor inner)
        => _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    public Task ExecuteAsync(
        MacroAction action, WorkflowTarget target, double effectiveDelaySeconds, CancellationToken cancellationToken)
        => _inner.ExecuteAsync(action, effectiveDelaySeconds, cancellationToken);
}

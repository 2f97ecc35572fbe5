/*
 * Resolves a trigger definition to a runnable binding by loading what its script path points to.
 * Paths that the format detector recognizes as workflow packages go to the workflow repository,
 * and all others go to the startup script loader. A trigger without a script path is rejected, and
 * load failures from either loader reach the caller.
 */
using Syravel.Modern.Application.Scripting;
using Syravel.Modern.Application.Workflows;

namespace Syravel.Modern.Application.Triggers;

public sealed class StartupTriggerBindingLoader : ITriggerBindingLoader
{
    private readonly StartupScriptLoader _scriptLoader;
    private readonly WorkflowPackageRepository _workflowRepository;

    public StartupTriggerBindingLoader(StartupScriptLoader scriptLoader, WorkflowPackageRepository? workflowRepository = null)
    {
        _scriptLoader = scriptLoader ?? throw new ArgumentNullException(nameof(scriptLoader));
        // With no repository supplied, a new default repository is created.
        _workflowRepository = workflowRepository ?? new WorkflowPackageRepository();
    }

    public async Task<TriggerBinding> LoadAsync(
        Syravel.Modern.Domain.TriggerDefinition trigger,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(trigger);

        if (string.IsNullOrWhiteSpace(trigger.ScriptPath))
        {
            throw new InvalidOperationException($"Trigger '{trigger.Name}' does not have a script path.");
        }

        // The package check comes first, so a recognized package path never reaches the script
        // loader.
        if (ScriptFileFormatDetector.IsWorkflowPackagePath(trigger.ScriptPath))
        {
            return new TriggerBinding(
                trigger,
                await _workflowRepository.LoadAsync(trigger.ScriptPath, cancellationToken));
        }

        return new TriggerBinding(
            trigger,
            await _scriptLoader.LoadAsync(trigger.ScriptPath, cancellationToken));
    }
}

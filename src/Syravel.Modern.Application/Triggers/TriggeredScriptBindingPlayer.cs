/*
 * Adapts an ITriggeredScriptPlayer to the binding-based ITriggeredBindingPlayer that TriggerEngine
 * calls. It hands the player the binding's script and passes the caller's token through unchanged.
 */
namespace Syravel.Modern.Application.Triggers;

public sealed class TriggeredScriptBindingPlayer : ITriggeredBindingPlayer
{
    private readonly ITriggeredScriptPlayer _scriptPlayer;

    public TriggeredScriptBindingPlayer(ITriggeredScriptPlayer scriptPlayer)
    {
        _scriptPlayer = scriptPlayer ?? throw new ArgumentNullException(nameof(scriptPlayer));
    }

    public Task PlayAsync(
        TriggerBinding binding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(binding);
        return _scriptPlayer.PlayAsync(binding.GetScript(), cancellationToken);
    }
}

/*
 * Turns each desktop-agent action into one or more single native input steps and sends them
 * through the shared input executor. Pointer actions are sent at the action's coordinates, so
 * callers are expected to map them to desktop space first. Typing and key presses first click the
 * target and pause briefly so that input reaches it. Key combinations are validated, pressed in
 * order and always released in reverse. An action kind with no mapping throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Syravel.Modern.Application.Playback;
using Syravel.Modern.Domain;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Workflows;

/// <summary>
/// Translates a typed physical desktop action into the existing native input
/// executor.
/// </summary>
public sealed class InputDesktopAgentActionExecutor : IDesktopAgentActionExecutor
{
    /// <summary>
    /// Near-zero delay, used both as each step's own delay and as the effective delay, so the input
    /// steps run back to back.
    /// </summary>
    private const double ImmediateDelaySeconds = 0.0001;
    private readonly IInputActionExecutor _inputExecutor;
    public InputDesktopAgentActionExecutor(IInputActionExecutor inputExecutor)
        => _inputExecutor = inputExecutor ?? throw new ArgumentNullException(nameof(inputExecutor));

    /// <summary>
    /// Checks for cancellation before sending any input. Each step below also receives the token.
    /// </summary>
    public async Task ExecuteAsync(DesktopAgentAction action, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(action);
        cancellationToken.ThrowIfCancellationRequested();

        switch (action.Kind)
        {
            case DesktopAgentActionKind.Click:
                await ExecuteInputAsync(MacroActionType.Click, action.X, action.Y, string.Empty, cancellationToken);
                break;
            case DesktopAgentActionKind.DoubleClick:
                await ExecuteInputAsync(MacroActionType.DoubleClick, action.X, action.Y, string.Empty, cancellationToken);
                break;
            case DesktopAgentActionKind.RightClick:
                await ExecuteInputAsync(MacroActionType.RightClick, action.X, action.Y, string.Empty, cancellationToken);
                break;
            case DesktopAgentActionKind.Move:
                await ExecuteInputAsync(MacroActionType.MouseMove, action.X, action.Y, string.Empty, cancellationToken);
                break;
            // Moves the pointer first so the wheel acts on the window under the point. A delta of
            // zero or more scrolls up, and a negative delta scrolls down. The delta goes along as
            // invariant-culture text, sign included.
            case DesktopAgentActionKind.Scroll:
                await ExecuteInputAsync(MacroActionType.MouseMove, action.X, action.Y, string.Empty, cancellationToken);
                await ExecuteInputAsync(
                    action.ScrollDelta >= 0 ? MacroActionType.MouseWheelUp : MacroActionType.MouseWheelDown,
                    action.X, action.Y, action.ScrollDelta.ToString(CultureInfo.InvariantCulture), cancellationToken);
                break;
            case DesktopAgentActionKind.TypeText:
                // Click the target first so the typed text reaches it.
                await FocusTargetAsync(action, cancellationToken);
                await ExecuteInputAsync(MacroActionType.TypeText, action.X, action.Y, action.Text, cancellationToken);
                break;
            // Key presses also click at the action's point first, so the keys go to whatever that
            // click focused.
            case DesktopAgentActionKind.KeyPress:
                await FocusTargetAsync(action, cancellationToken);
                await ExecuteKeyCombinationAsync(action.Text, cancellationToken);
                break;
            // Waits for the given time, and cancellation stops the wait early.
            case DesktopAgentActionKind.Wait:
                await Task.Delay(TimeSpan.FromMilliseconds(action.WaitMilliseconds), cancellationToken);
                break;
            default: throw new InvalidOperationException(
                $"Agent action '{action.Kind}' cannot be executed as desktop input.");
        }
    }

    /// <summary>
    /// The 75 ms pause lets the click take effect before any text or keys follow.
    /// </summary>
    private async Task FocusTargetAsync(DesktopAgentAction action, CancellationToken cancellationToken)
    {
        await ExecuteInputAsync(MacroActionType.Click, action.X, action.Y, string.Empty, cancellationToken);
        await Task.Delay(TimeSpan.FromMilliseconds(75), cancellationToken);
    }

    private async Task ExecuteKeyCombinationAsync(string combination, CancellationToken cancellationToken)
    {
        // Empty pieces are dropped, so "Ctrl++A" becomes Ctrl and A. Each piece is trimmed.
        var keys = combination.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Allows one to four keys. Each must be at most 24 characters of letters or digits only,
        // so symbols such as "-" are refused.
        if (keys.Length is < 1 or > 4 ||
            keys.Any(key => key.Length > 24 || !key.All(character => char.IsLetterOrDigit(character))))
            throw new InvalidOperationException(
                "Agent key presses must contain one to four named keys separated by '+'.");

        // Only keys whose KeyDown finished are pushed. If a press fails or is cancelled, just
        // those keys get released.
        var pressedKeys = new Stack<string>();
        try
        {
            foreach (var key in keys)
            {
                await ExecuteInputAsync(MacroActionType.KeyDown, 0, 0, key, cancellationToken);
                pressedKeys.Push(key);
            }
        }
        finally
        {
            // Releases keys in reverse order, so Ctrl+Shift+S releases S, then Shift, then Ctrl.
            // It uses CancellationToken.None so cancellation cannot leave a key held down.
            while (pressedKeys.TryPop(out var key))
                await ExecuteInputAsync(MacroActionType.KeyUp, 0, 0, key, CancellationToken.None);
        }
    }

    /// <summary>
    /// Wraps every step as a MacroAction with a repeat count of 1.
    /// </summary>
    private Task ExecuteInputAsync(
        MacroActionType type, int x, int y, string text, CancellationToken cancellationToken)
        => _inputExecutor.ExecuteAsync(
            new MacroAction(type, x, y, text, ImmediateDelaySeconds, 1),
            ImmediateDelaySeconds, cancellationToken);
}

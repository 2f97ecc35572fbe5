/*
 * Holds one on-screen step: its kind, coordinates, scroll amount, text, wait time and stated
 * reason.
 */
namespace Syravel.Modern.Application.Workflows;

public sealed record DesktopAgentAction(
    DesktopAgentActionKind Kind,
    int X,
    int Y,
    int ScrollDelta,
    string Text,
    int WaitMilliseconds,
    string Reason);

/*
 * One input event captured while recording: the action type, the screen point, its data (such as
 * a wheel delta) and when it happened.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Recording;

public sealed record RecordedInputEvent(MacroActionType Type, int X, int Y, string Data, DateTimeOffset Timestamp);

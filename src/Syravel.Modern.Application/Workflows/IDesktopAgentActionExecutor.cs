/*
 * Carries out one DesktopAgentAction; the enum names the kinds an action can have, from pointer
 * and keyboard input to Wait, Complete and Fail.
 */
namespace Syravel.Modern.Application.Workflows;

public enum DesktopAgentActionKind
{
    Click,
    DoubleClick,
    RightClick,
    Move,
    Scroll,
    TypeText,
    KeyPress,
    Wait,
    Complete,
    Fail
}

public interface IDesktopAgentActionExecutor
{
    Task ExecuteAsync(DesktopAgentAction action, CancellationToken cancellationToken);
}

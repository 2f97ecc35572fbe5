/*
 * Lists who or what started a run: a user, a trigger, a schedule or the AI.
 */
namespace Syravel.Modern.Application.RunHistory;

public enum RunInitiator
{
    User,
    Trigger,
    Schedule,
    Ai,
}

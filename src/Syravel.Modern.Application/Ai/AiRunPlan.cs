/*
 * Holds a titled, ordered list of planned actions.
 */
using Syravel.Modern.Application.Approvals;
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Ai;

public sealed record AiRunPlan(string Title, IReadOnlyList<AiPlannedAction> Actions)
{
    /// <summary>
    /// Trims the title, or uses a default when it is blank, and copies the actions into a list.
    /// </summary>
    public AiRunPlan(string title, IEnumerable<AiPlannedAction> actions)
        : this(string.IsNullOrWhiteSpace(title) ? "Untitled AI Run" : title.Trim(), actions.ToList())
    {
    }
}

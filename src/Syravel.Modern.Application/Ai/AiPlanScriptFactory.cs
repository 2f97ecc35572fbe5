/*
 * Builds a macro script from an already parsed AI plan. The script is named from an explicit name,
 * or else from the plan title. It records in its metadata that it was created by AI, along with
 * that title. The playback timing mode is applied last.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Ai;

public sealed class AiPlanScriptFactory
{
    public MacroScript CreateScript(
        AiRunPlan plan,
        string? scriptName = null,
        PlaybackTimingMode playbackTimingMode = PlaybackTimingMode.Compatible)
    {
        ArgumentNullException.ThrowIfNull(plan);

        // This check repeats the parser's rule because a plan can also be built directly,
        // bypassing the parser.
        if (plan.Actions.Count == 0)
        {
            throw new ArgumentException("AI plans must contain at least one action.", nameof(plan));
        }

        // A blank title falls back to "AI plan", and the chosen title also feeds the metadata.
        var title = string.IsNullOrWhiteSpace(plan.Title) ? "AI plan" : plan.Title.Trim();
        // For example, scriptName "  Login  " gives "Login", while a null scriptName reuses the
        // title.
        var name = string.IsNullOrWhiteSpace(scriptName) ? title : scriptName.Trim();
        var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["createdBy"] = "ai",
            ["planTitle"] = title
        };

        return new MacroScript(
            name,
            plan.Actions.Select(action => action.Action.Normalize()).ToList(),
            schemaVersion: 2,
            metadata: meta)
            .WithPlaybackTimingMode(playbackTimingMode);
    }
}

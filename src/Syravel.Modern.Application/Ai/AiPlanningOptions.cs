/*
 * Holds whether AI planning is on, which is off by default, and which model to request.
 */
namespace Syravel.Modern.Application.Ai;

public sealed record AiPlanningOptions(
    bool Enabled = false,
    string Model = AiPlanningOptions.DefaultModel)
{
    public const string DefaultModel = "gpt-5.6";

    public AiPlanningOptions Normalize()
    {
        // A blank or whitespace model falls back to DefaultModel; any other value is trimmed, so "
        // m " becomes "m".
        return this with
        {
            Model = string.IsNullOrWhiteSpace(Model) ? DefaultModel : Model.Trim()
        };
    }
}

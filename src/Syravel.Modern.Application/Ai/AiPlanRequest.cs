/*
 * Carries the user's goal, the model name and an optional existing script.
 */
using Syravel.Modern.Domain;

namespace Syravel.Modern.Application.Ai;

public sealed record AiPlanRequest(string Goal, string Model, MacroScript? CurrentScript = null);

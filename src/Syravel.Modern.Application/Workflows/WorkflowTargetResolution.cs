/*
 * A resolved target point with its resolution method, confidence and optional detail.
 */
namespace Syravel.Modern.Application.Workflows;

public sealed record WorkflowTargetResolution(
    int X,
    int Y,
    WorkflowTargetResolutionMethod Method,
    double Confidence,
    string Detail = "");

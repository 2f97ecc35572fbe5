/*
 * Converts a model-image pixel from one desktop screenshot into desktop input coordinates. The
 * screenshot may be scaled, so the edge pixels of the image land on the edge pixels of the
 * desktop.
 */
using System;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Application.Workflows;

/// <summary>
/// One physical screenshot of the virtual desktop plus the exact mapping from
/// model-image coordinates back to input coordinates.
/// </summary>
public sealed record DesktopAgentObservation(
    byte[] ScreenshotPng, int DesktopLeft, int DesktopTop,
    int DesktopWidth, int DesktopHeight,
    int ImageWidth, int ImageHeight)
{
    /// <summary>
    /// Returns the action with its X and Y in desktop space. Task-complete, needs-human and wait
    /// actions carry no point, so they come back unchanged.
    /// </summary>
    public DesktopAgentAction MapToDesktop(DesktopAgentAction action)
    {
        ArgumentNullException.ThrowIfNull(action);
        if (action.Kind is DesktopAgentActionKind.Complete or DesktopAgentActionKind.Fail
            or DesktopAgentActionKind.Wait) return action;
        var (x, y) = MapPointToDesktop(action.X, action.Y);
        return action with { X = x, Y = y };
    }

    /// <summary>
    /// Throws on zero or negative dimensions, and on any point outside the screenshot, instead of
    /// clamping it.
    /// </summary>
    public (int X, int Y) MapPointToDesktop(int imageX, int imageY)
    {
        if (ImageWidth <= 0 || ImageHeight <= 0 || DesktopWidth <= 0 || DesktopHeight <= 0)
            throw new InvalidOperationException("Desktop observation dimensions are invalid.");
        if (imageX < 0 || imageX >= ImageWidth || imageY < 0 || imageY >= ImageHeight)
            throw new InvalidOperationException(
                $"Agent coordinates ({imageX}, {imageY}) are outside the screenshot ({ImageWidth} x {ImageHeight}).");

        // Scales by (size - 1) so both edges are kept. With a 1280-wide image on a 2560-wide
        // desktop, X 0 gives DesktopLeft and X 1279 gives DesktopLeft + 2559. X 640 gives
        // 1280.5004, which rounds to 1281. Math.Max guards a 1-pixel-wide image against division
        // by zero.
        var x = DesktopLeft + (int)Math.Round(imageX * (DesktopWidth - 1.0) / Math.Max(ImageWidth - 1, 1),
            MidpointRounding.AwayFromZero);
        var y = DesktopTop + (int)Math.Round(imageY * (DesktopHeight - 1.0) / Math.Max(ImageHeight - 1, 1),
            MidpointRounding.AwayFromZero);
        return (x, y);
    }
}

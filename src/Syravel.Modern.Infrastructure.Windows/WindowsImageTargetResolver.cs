using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Syravel.Modern.Application.Workflows;
using Syravel.Modern.Domain.Workflows;

namespace Syravel.Modern.Infrastructure.Windows;

internal sealed class WindowsImageTargetResolver
{
    public WorkflowTargetResolution? TryResolve(
        WorkflowTarget target,
        IReadOnlyDictionary<string, byte[]> assets,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(assets);
        if (string.IsNullOrWhiteSpace(target.ImageAssetPath))
        {
            return null;
        }

        var assetPath = WorkflowAssetPath.Normalize(target.ImageAssetPath);
        if (!assets.TryGetValue(assetPath, out var bytes))
        {
            throw new InvalidOperationException($"Workflow image asset '{assetPath}' was not found in the package.");
        }

        using var stream = new MemoryStream(bytes, writable: false);
        using var image = new Bitmap(stream);
        var point = FindOnScreen(image, cancellationToken);
        return point is null
            ? null
            : new WorkflowTargetResolution(
                point.Value.X,
                point.Value.Y,
                WorkflowTargetResolutionMethod.Image,
                1,
                $"Image '{assetPath}'");
    }

    /// <summary>
    /// Captures the virtual screen and returns the screen centre of the first exact match of the
    /// image, or null when it is not on screen.
    /// </summary>
    public static Point? FindOnScreen(Bitmap image, CancellationToken cancellationToken)
    {
        var bounds = SystemInformation.VirtualScreen;
        using var screen = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(screen))
        {
            graphics.CopyFromScreen(bounds.Left, bounds.Top, 0, 0, bounds.Size);
        }

        var haystack = ReadPixels(screen);
        var needle = ReadPixels(image);
        for (var y = 0; y <= screen.Height - image.Height; y++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            for (var x = 0; x <= screen.Width - image.Width; x++)
            {
                if (Matches(haystack, screen.Width, needle, image.Width, image.Height, x, y))
                {
                    return new Point(bounds.Left + x + (image.Width / 2), bounds.Top + y + (image.Height / 2));
                }
            }
        }

        return null;
    }

    private static bool Matches(int[] haystack, int haystackWidth, int[] needle, int width, int height, int left, int top)
    {
        for (var y = 0; y < height; y++)
        {
            var row = ((top + y) * haystackWidth) + left;
            for (var x = 0; x < width; x++)
            {
                if ((haystack[row + x] & 0xFFFFFF) != (needle[(y * width) + x] & 0xFFFFFF))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static int[] ReadPixels(Bitmap bitmap)
    {
        using var copy = bitmap.Clone(new Rectangle(0, 0, bitmap.Width, bitmap.Height), PixelFormat.Format32bppArgb);
        var data = copy.LockBits(new Rectangle(0, 0, copy.Width, copy.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            var pixels = new int[copy.Width * copy.Height];
            for (var y = 0; y < copy.Height; y++)
            {
                Marshal.Copy(data.Scan0 + (y * data.Stride), pixels, y * copy.Width, copy.Width);
            }

            return pixels;
        }
        finally
        {
            copy.UnlockBits(data);
        }
    }
}

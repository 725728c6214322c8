/*
 * Builds a frozen vector icon for a known link id from path data on a 24-by-24 grid, drawn with a
 * single light brush and shown at 22 by 22 device-independent pixels. An unknown id throws
 * ArgumentOutOfRangeException.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace KorhanLauncher;

internal static class SocialLinkIcon
{
    internal static Image Create(string id)
    {
        (string Geometry, double Stroke)[] paths = id switch
        {
            "whatsapp" => new[]
            {
                ("M12 2a10 10 0 0 0-8.6 15.1L2 22l5-1.3A10 10 0 1 0 12 2z", 1.8),
                ("M8 6c-.7 0-2 1.3-2 2.6 0 3.6 5 8.2 8.4 8.2 1.5 0 3-1.2 3-2.1 0-.5-2.9-2-3.3-1.6l-1 1c-1.8-.7-3.4-2.1-4.1-3.9l1-1c.4-.4-1.3-3.2-2-3.2z", 0d)
            },
            "facebook" => new[] { ("M14 24V13h4l1-5h-5V6c0-1 1-2 2-2h3V0h-4C10 0 9 3 9 6v2H5v5h4v11z", 0d) },
            "discord" => new[] { ("M19 4a18 18 0 0 0-4-1l-.5 1.3a16 16 0 0 0-5 0L9 3a18 18 0 0 0-4 1C2 8 1 12 1 17a18 18 0 0 0 6 3l1-2-2-1 1-1a14 14 0 0 0 10 0l1 1-2 1 1 2a18 18 0 0 0 6-3c0-5-1-9-4-13M8 14c-2 0-2-4 0-4s2 4 0 4m8 0c-2 0-2-4 0-4s2 4 0 4", 0d) },
            "telegram" => new[] { ("M2 11 22 3l-4 18-6-5-4 3 1-6 9-7-11 6z", 0d) },
            _ => throw new ArgumentOutOfRangeException(nameof(id))
        };
        SolidColorBrush brush = new(Color.FromRgb(233, 217, 181));
        DrawingGroup group = new();
        // A transparent 24-unit square fixes the drawing bounds to the full grid. Without it,
        // Uniform stretch would scale each icon to its own path extents instead of keeping its
        // padding and proportions.
        group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 24, 24))));
        foreach ((string path, double stroke) in paths)
        {
            // A positive stroke draws the path as an outline with rounded caps and joins. A stroke
            // of 0 fills the path instead, as with the inner whatsapp shape.
            Pen? pen = stroke > 0 ? new Pen(brush, stroke)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            } : null;
            group.Children.Add(new GeometryDrawing(pen is null ? brush : null, pen, Geometry.Parse(path)));
        }
        // Freezing makes the drawing and the image read-only, which also lets them be used from
        // threads other than the one that built them.
        group.Freeze();
        DrawingImage image = new(group);
        image.Freeze();
        return new()
        {
            Source = image,
            Width = 22,
            Height = 22,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
    }
}

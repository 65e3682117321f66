/*
 * Builds small Avalonia visuals that share one look. The brand image and the window icon load the
 * same packaged PNG. Named glyphs are stroked outlines made from path strings, and Tool places one
 * inside a square button with a tooltip and an accessible name. The theme glyph is a custom
 * control that draws a filled crescent or an outlined sun with the brush in its Ink property.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Path = Avalonia.Controls.Shapes.Path;

namespace SoldeLin.Linux;

public static class Icons
{
    /// <summary>Draws the compact light or dark appearance glyph.</summary>
    public static Control ThemeGlyph(bool dark)
        => new ThemeMark(dark) { Width = 15, Height = 15,
            VerticalAlignment = VerticalAlignment.Center };

    /// <summary>Shows the shared application logo.</summary>
    public static Image Brand(double size = 42) => new Image
    {
        Source = new Bitmap(AssetLoader.Open(
            new Uri("avares://soldelin/packaging/soldelin.png"))),
        Width = size, Height = size
    };

    /// <summary>Supplies the same identity to the window system.</summary>
    public static WindowIcon WindowIcon() => new WindowIcon(AssetLoader.Open(
        new Uri("avares://soldelin/packaging/soldelin.png")));

    /// <summary>Creates a small vector control icon without platform emoji fallbacks.</summary>
    public static Control Glyph(string name, IBrush color = null)
    {
        string data;
        // An unknown name does not throw; it falls through to a plain square outline.
        switch (name)
        {
            case "shield":  data = "M12 2L21 6V12C21 17 16 21 12 23C8 21 3 17 3 12V6Z M8 12L11 15L16 9"; break;
            case "audio":  data = "M3 9H7L12 5V19L7 15H3Z M16 8C19 10 19 14 16 16 M19 5C24 9 24 15 19 19"; break;
            case "actions":  data = "M4 5H20 M4 12H20 M4 19H20 M8 2V8 M16 9V15 M10 16V22"; break;
            case "keyboard":  data = "M2 5H22V19H2Z M5 9H7 M10 9H12 M15 9H17 M19 9H20 M5 13H7 M10 13H12 M15 13H19 M6 16H18"; break;
            case "record":  data = "M20 12A8 8 0 1 1 4 12A8 8 0 0 1 20 12Z M16 12A4 4 0 1 1 8 12A4 4 0 0 1 16 12Z"; break;
            case "highlight":  data = "M3 8V3H8 M16 3H21V8 M3 16V21H8 M16 21H21V16 M8 8H16V16H8Z"; break;
            case "sun":  data = "M16 12A4 4 0 1 1 8 12A4 4 0 0 1 16 12Z M12 1V4 M12 20V23 M1 12H4 M20 12H23 M4 4L6 6 M18 18L20 20 M4 20L6 18 M18 6L20 4"; break;
            case "moon":  data = "M18 16A9 9 0 0 1 8 3A9 9 0 1 0 21 16Z"; break;
            case "chat":  data = "M4 3H20V16H10L4 21Z M8 7H16 M8 11H14"; break;
            case "files":  data = "M3 5H10L12 8H21V20H3Z M12 10V17 M9 14L12 17L15 14"; break;
            case "full": data = "M8 3H3V8 M16 3H21V8 M3 16V21H8 M16 21H21V16"; break;
            case "close": data = "M6 6L18 18 M18 6L6 18"; break;
            case "key": data = "M14 8A5 5 0 1 1 9 3A5 5 0 0 1 14 8Z M12 12L21 21 M16 16L19 13 M18 18L21 15"; break;
            case "settings": data = "M10 2H14L15 5L18 6L21 5L23 9L20 12L21 15L18 19L15 18L14 22H10L9 18L6 17L3 18L1 14L4 11L3 8L6 4L9 5Z M16 12A4 4 0 1 1 8 12A4 4 0 0 1 16 12Z"; break;
            case "account":  data = "M16 7A4 4 0 1 1 8 7A4 4 0 0 1 16 7Z M4 21V18C4 12 20 12 20 18V21Z"; break;
            case "monitor":  data = "M3 4H21V17H3Z M12 17V21 M7 21H17"; break;
            case "screen":  data = "M3 4H21V17H3Z M12 17V21 M7 21H17 M8 10L11 13L17 7"; break;
            case "refresh":  data = "M20 11A8 8 0 1 0 19 16 M20 4V11H13"; break;
            case "grid":  data = "M3 3H9V9H3Z M15 3H21V9H15Z M3 15H9V21H3Z M15 15H21V21H15Z"; break;
            case "list":  data = "M3 5H5 M9 5H21 M3 12H5 M9 12H21 M3 19H5 M9 19H21"; break;
            default: data = "M4 4H20V20H4Z"; break;
        }
        // Uniform stretch scales the path's own bounds to fit 22×22 while keeping the aspect
        // ratio, so "close", which spans 6 to 18, is enlarged to fill the box. There is no fill,
        // so closed shapes appear only as outlines.
        return new Path
        {
            Data = Geometry.Parse(data), Width = 22, Height = 22,
            Stretch = Stretch.Uniform, Stroke = color ?? Ui.Ink, StrokeThickness = 1.8
        };
    }

    /// <summary>Creates an accessible toolbar control.</summary>
    public static Button Tool(string name, string title, Action action, bool accent = false)
    {
        var button = Ui.Button("", action, accent);
        // Accent buttons get a white glyph. All others use Ui.Ink, which is also Glyph's default
        // when no color is passed.
        button.Content = Glyph(name, accent ? Brushes.White : (IBrush)Ui.Ink);
        // A 44-pixel button with 11 pixels of padding on each side leaves 44 − 2×11 = 22 pixels,
        // the exact size Glyph gives its path.
        button.Width = button.Height = 44;
        button.Padding = new Thickness(11);
        ToolTip.SetTip(button, title);
        AutomationProperties.SetName(button, title);
        return button;
    }

    /// <summary>Draws the platform appearance control with a real vector shape.</summary>
    private sealed class ThemeMark : Control
    {
        /// <summary>
        /// Ink defaults to Ui.Ink. The static constructor registers it with AffectsRender, so
        /// assigning a new brush causes a redraw.
        /// </summary>
        public static readonly StyledProperty<IBrush> InkProperty =
            AvaloniaProperty.Register<ThemeMark, IBrush>("Ink", Ui.Ink);
        private readonly bool dark;
        /// <summary>
        /// The first circle has centre (7.5, 7.5) and radius 6. Removing the circle with centre
        /// (11, 5) and radius 5.5 leaves a crescent that opens toward the upper right.
        /// </summary>
        private static readonly Geometry crescent = new CombinedGeometry(
            GeometryCombineMode.Exclude,
            new EllipseGeometry(new Rect(1.5, 1.5, 12, 12)),
            new EllipseGeometry(new Rect(5.5, -0.5, 11, 11)));

        public IBrush Ink
        {
            get => GetValue(InkProperty);
            set => SetValue(InkProperty, value);
        }

        static ThemeMark() => AffectsRender<ThemeMark>(InkProperty);

        internal ThemeMark(bool dark) => this.dark = dark;

        public override void Render(DrawingContext context)
        {
            base.Render(context);
            if (dark)
            {
                // The crescent is filled with Ink and drawn with no pen.
                context.DrawGeometry(Ink, null, crescent);
                return;
            }
            // The light mark is stroked only: a ring of radius 3 around the centre of the 15×15
            // box, plus eight rays.
            var pen = new Pen(Ink, 1.35, lineCap: PenLineCap.Round, miterLimit: 10);
            context.DrawEllipse(null, pen, new Point(7.5, 7.5), 3, 3);
            for (var i = 0; i < 8; i++)
            {
                // Rays are spaced π/4 apart and run from radius 5 to radius 7, with x taken from
                // the cosine and y from the sine. For i = 2, a = π/2, and the ray runs from (7.5,
                // 12.5) to (7.5, 14.5), still inside the 15-pixel bounds.
                double a = i * Math.PI / 4, s = Math.Cos(a), c = Math.Sin(a);
                context.DrawLine(pen, new Point(7.5 + s * 5, 7.5 + c * 5),
                    new Point(7.5 + s * 7, 7.5 + c * 7));
            }
        }
    }
}

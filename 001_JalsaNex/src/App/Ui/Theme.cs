/*
 * Builds the app's dark visual theme in code: fixed colours and frozen solid brushes held in
 * static fields, plus factory methods that return ready-styled WPF text blocks, cards, buttons,
 * dividers, a triangle-mark overlay and a tiled triangle background. Init must run once before
 * TriPattern is read, because that field stays null until BuildPattern assigns it; Init also swaps
 * Font for the bundled typeface when it can be found. The factories read Font when they are
 * called, so elements built before Init keep Arial. Btn chooses brushes by kind and bakes them
 * into ButtonTemplate, whose triggers restyle named template parts on hover, keyboard focus and
 * disable.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace JalsaNex;

// BRAND.md design system: near-black with a subtle chroma bias, desaturated
// accents, hairline borders. No gradients, glossy fills, or shouting colour.
// Every brush constructed here is Freeze()d.
internal static class Theme
{
    /// <summary>
    /// Static readonly fields initialise in textual order, so these colours must stay above the
    /// brushes built from them; moved below, Frozen would read an all-default colour instead. Hex
    /// example: "#24272A" gives R 36, G 39, B 42.
    /// </summary>
    public static readonly System.Windows.Media.Color BgColor = Hex("#24272A"); // Dark/BG
    public static readonly System.Windows.Media.Color Bg2Color = Hex("#2A2F33"); // Dark/BG-2
    public static readonly System.Windows.Media.Color Bg3Color = Hex("#33383C"); // Dark/BG-3
    public static readonly System.Windows.Media.Color InkColor = Hex("#F2F3F1"); // Dark/Ink
    public static readonly System.Windows.Media.Color MutedColor = Hex("#B1B3B2"); // Dark/Text-muted
    public static readonly System.Windows.Media.Color DimColor = Hex("#76787C"); // Dark/Text-dim
    public static readonly System.Windows.Media.Color MintColor = Hex("#9DFFC4"); // Dark/Mint
    public static readonly System.Windows.Media.Color LimeColor = Hex("#BDF771"); // Dark/Lime
    public static readonly System.Windows.Media.Color CyanColor = Hex("#99FFFF"); // Dark/Cyan
    public static readonly System.Windows.Media.Color PeachColor = Hex("#FFC799"); // Dark/Peach
    public static readonly System.Windows.Media.Color CoralColor = Hex("#FF7878"); // Dark/Coral (homepage Ixrivia Coral)
    public static readonly System.Windows.Media.Color OrangeColor = Hex("#FF8838"); // Dark/Orange (homepage Ixrivia Orange)
    public static readonly System.Windows.Media.Color LavColor = Hex("#CCC2F1"); // Dark/Lav
    public static readonly System.Windows.Media.Color BlueColor = Hex("#0574D3"); // Dark/Blue
    public static readonly System.Windows.Media.Color DangerColor = Hex("#E5484D");
    public static readonly System.Windows.Media.Color WarnColor = Hex("#E0B040");

    public static readonly Brush Bg = Frozen(BgColor);
    public static readonly Brush Bg2 = Frozen(Bg2Color);
    public static readonly Brush Bg3 = Frozen(Bg3Color);
    public static readonly Brush Ink = Frozen(InkColor);
    public static readonly Brush Muted = Frozen(MutedColor);
    public static readonly Brush Dim = Frozen(DimColor);
    public static readonly Brush Mint = Frozen(MintColor);
    public static readonly Brush Lime = Frozen(LimeColor);
    public static readonly Brush Cyan = Frozen(CyanColor);
    public static readonly Brush Peach = Frozen(PeachColor);
    public static readonly Brush Coral = Frozen(CoralColor);
    public static readonly Brush Orange = Frozen(OrangeColor);
    public static readonly Brush Lav = Frozen(LavColor);
    public static readonly Brush Blue = Frozen(BlueColor);
    public static readonly Brush Danger = Frozen(DangerColor);
    public static readonly Brush Warn = Frozen(WarnColor);
    /// <summary>
    /// Hairlines are white at alpha 36 and 90 out of 255 (about 14% and 35%), so they pick up the
    /// tint of whatever surface lies beneath them.
    /// </summary>
    public static readonly Brush Line = Frozen(Color.FromArgb(36, 255, 255, 255));
    public static readonly Brush LineStrong = Frozen(Color.FromArgb(90, 255, 255, 255));
    /// <summary>
    /// Accent shares the Coral brush instance, so it must stay below Coral or it would be
    /// initialised to null.
    /// </summary>
    public static readonly Color AccentColor = CoralColor; // default accent (Ixrivia Coral)
    public static readonly Brush Accent = Coral;

    /// <summary>
    /// Mutable on purpose: LoadFont replaces it, and every factory below reads it at call time.
    /// </summary>
    public static FontFamily Font = new("Arial");
    /// <summary>
    /// When set before Init, this folder is searched instead of assets/fonts under the app's base
    /// directory.
    /// </summary>
    public static string? FontDir;

    // The Ixrivia colour-triangle mark: eight triangles placed around the
    // edges of the host, each in its own size x size cell, inset by off.
    // All are filled snow grey; the top triangle can carry an accent.
    public static FrameworkElement Frame(double size = 12, double off = 24, Brush? accentTop = null)
    {
        // Not hit-testable, so the overlay can sit on top of content without taking mouse input
        // from it.
        var host = new Grid { IsHitTestVisible = false };
        // Built and frozen on each call rather than shared as a static field.
        var snow = new SolidColorBrush(Color.FromRgb(0x97, 0x99, 0x9B)); // --snow
        snow.Freeze();
        // path data, placement, and whether it is the top triangle
        (string d, HorizontalAlignment h, VerticalAlignment v, bool top)[] tris =
        [
            ("M0.48,10.83 L6.0,1.17 L11.52,10.67 Z", HorizontalAlignment.Center, VerticalAlignment.Top, true),
            ("M0.48,3.55 L11.52,0.54 L8.63,11.46 Z", HorizontalAlignment.Right, VerticalAlignment.Top, false),
            ("M1.17,0.48 L10.83,6.0 L1.33,11.52 Z", HorizontalAlignment.Right, VerticalAlignment.Center, false),
            ("M8.45,0.48 L11.46,11.52 L0.54,8.63 Z", HorizontalAlignment.Right, VerticalAlignment.Bottom, false),
            ("M11.52,1.17 L6.0,10.83 L0.48,1.33 Z", HorizontalAlignment.Center, VerticalAlignment.Bottom, false),
            ("M11.52,8.45 L0.48,11.46 L3.37,0.54 Z", HorizontalAlignment.Left, VerticalAlignment.Bottom, false),
            ("M10.83,11.52 L1.17,6.0 L10.67,0.48 Z", HorizontalAlignment.Left, VerticalAlignment.Center, false),
            ("M3.55,11.52 L0.54,0.48 L11.46,3.37 Z", HorizontalAlignment.Left, VerticalAlignment.Top, false),
        ];
        // Places each cell's centre off units from the edges it is anchored to: with the defaults
        // 12 and 24, c = 24 - 6 = 18, so the centre lands at 18 + 6 = 24.
        var c = off - size / 2;
        foreach (var t in tris)
        {
            // Margin is applied only on the sides the cell is aligned to; a centred axis gets 0 on
            // both sides so it stays centred.
            var box = new Canvas { Width = size, Height = size, HorizontalAlignment = t.h, VerticalAlignment = t.v, Margin = new Thickness(t.h == HorizontalAlignment.Left ? c : 0, t.v == VerticalAlignment.Top ? c : 0, t.h == HorizontalAlignment.Right ? c : 0, t.v == VerticalAlignment.Bottom ? c : 0) };
            // The path data is laid out in a 12-unit box, so the scale size / 12 fits it to the
            // cell; size 18 gives a factor of 1.5.
            box.Children.Add(new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse(t.d),
                Fill = t.top && accentTop != null ? accentTop : snow, // user accent goes on the top triangle only
                RenderTransform = new ScaleTransform(size / 12.0, size / 12.0),
            });
            host.Children.Add(box);
        }
        return host;
    }

    /// <summary>
    /// Both steps catch their own exceptions, so a missing font folder or a bad pattern does not
    /// stop start-up.
    /// </summary>
    public static void Init()
    {
        LoadFont();
        BuildPattern();
    }

    // Neue Machina from assets/fonts -- the actual brand typeface (BRAND.md).
    // Arial stays when it can't be loaded.
    private static void LoadFont()
    {
        try
        {
            var dir = FontDir ?? System.IO.Path.Combine(AppContext.BaseDirectory, "assets", "fonts");
            if (System.IO.Directory.Exists(dir))
            {
                // The trailing separator makes the Uri a folder base, and the "./#name" form asks
                // WPF to look up the family by name among the font files in that folder.
                var f = new FontFamily(new Uri(dir + System.IO.Path.DirectorySeparatorChar), "./#Neue Machina");
                // Font is replaced only when the new family reports at least one name; otherwise
                // Arial stays.
                if (f.FamilyNames.Count > 0) Font = f;
            }
        }
        catch { }
    }

    // Tri-Pack (BRAND.md #pattern, 2026-05-21): isosceles white triangles
    // (0/60/120) on a 96px-pitch cell grid as the empty-state background.
    // Low-opacity white, not Ink: on dark theme inverted Ink drops to
    // too-faint/brown hues at this density. Frozen + TileBrush.
    private static void BuildPattern()
    {
        // On any failure the plain Bg brush becomes the pattern, so TriPattern is not null once
        // Init has run.
        try
        {
            const string tri =
                "M32.32,15.45 L36.0,9.01 L39.68,15.34 Z "
              + "M15.45,39.68 L9.01,36.0 L15.34,32.32 Z "
              + "M87.68,8.55 L84.0,14.99 L80.32,8.66 Z "
              + "M56.55,32.32 L62.99,36.0 L56.66,39.68 Z "
              + "M39.68,56.55 L36.0,62.99 L32.32,56.66 Z "
              + "M8.55,80.32 L14.99,84.0 L8.66,87.68 Z "
              + "M80.32,63.45 L84.0,57.01 L87.68,63.34 Z "
              + "M63.45,87.68 L57.01,84.0 L63.34,80.32 Z";
            var geo = System.Windows.Media.Geometry.Parse(tri);
            // The fill is white at alpha 18 (about 7%) with no pen, so the triangles have no
            // outline.
            var db = new DrawingBrush(new GeometryDrawing(new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)), null, geo));
            db.TileMode = TileMode.Tile;
            // Viewport and Viewbox are both the same absolute 96 by 96 square and Stretch is None,
            // so the geometry draws at 1:1 and repeats every 96 device-independent pixels whatever
            // size the target has.
            db.Viewport = new Rect(0, 0, 96, 96);
            db.ViewportUnits = BrushMappingMode.Absolute;
            db.Viewbox = new Rect(0, 0, 96, 96);
            db.ViewboxUnits = BrushMappingMode.Absolute;
            db.Stretch = Stretch.None;
            // Frozen like the solid brushes, so the one tile brush can be shared by every element
            // that uses it.
            db.Freeze();
            TriPattern = db;
        }
        catch { TriPattern = Bg; }
    }

    // Tri-Pack empty-state background geometry, built in Init.
    public static Brush TriPattern = null!;

    /// <summary>
    /// Expects at least six hex digits after the leading '#' characters, which TrimStart removes in
    /// any number. Digits after the sixth are ignored, fewer than six throws, and a non-hex pair
    /// throws FormatException. The result is always fully opaque.
    /// </summary>
    public static Color Hex(string s)
    {
        s = s.TrimStart('#');
        var r = System.Convert.ToByte(s[..2], 16);
        var g = System.Convert.ToByte(s.Substring(2, 2), 16);
        var b = System.Convert.ToByte(s.Substring(4, 2), 16);
        return Color.FromRgb(r, g, b);
    }

    /// <summary>
    /// Freezing makes the brush immutable, which lets one instance be shared by many elements.
    /// </summary>
    private static Brush Frozen(Color c)
    {
        var sb = new SolidColorBrush(c);
        sb.Freeze();
        return sb;
    }

    /// <summary>
    /// Returns a new frozen brush on each call with only the alpha changed; Alpha(DangerColor, 30)
    /// gives the danger red at about 12% opacity.
    /// </summary>
    public static Brush Alpha(Color c, byte a)
    {
        var sb = new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B));
        sb.Freeze();
        return sb;
    }

    /// <summary>
    /// Text wraps by default; FontWeight keeps the TextBlock default unless a weight is passed.
    /// </summary>
    public static TextBlock T(string text, double size = 14, Brush? brush = null, FontWeight? weight = null, double letterSpacing = 0)
    {
        var w = new TextBlock
        {
            Text = text, FontFamily = Font, FontSize = size,
            Foreground = brush ?? Ink, TextWrapping = TextWrapping.Wrap,
            // WPF has no letter-spacing; callers approximate tracking with padding if needed.
        };
        if (weight.HasValue) w.FontWeight = weight.Value;
        return w;
    }

    /// <summary>
    /// Upper-cases with the invariant culture so the result does not depend on the user's locale;
    /// unlike T, the text does not wrap.
    /// </summary>
    public static TextBlock Display(string text, double size)
        => new()
        {
            Text = text.ToUpperInvariant(), FontFamily = Font, FontSize = size,
            FontWeight = FontWeights.Medium, Foreground = Ink,
        };

    /// <summary>
    /// Small fixed-size upper-case label, muted unless a brush is given.
    /// </summary>
    public static TextBlock Spec(string text, Brush? brush = null)
        => new()
        {
            Text = text.ToUpperInvariant(), FontFamily = Font, FontSize = 11,
            FontWeight = FontWeights.Medium, Foreground = brush ?? Muted,
        };

    /// <summary>
    /// Rounded surface on Bg2 with a one-pixel Line border; padding defaults to 12 on every side.
    /// </summary>
    public static Border Card(UIElement child, Thickness? pad = null)
        => new()
        {
            Background = Bg2, BorderBrush = Line, BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14), Padding = pad ?? new Thickness(12),
            Child = child,
        };

    public static Button Btn(string text, string kind = "ghost", Brush? accent = null)
    {
        accent ??= Accent;
        // Any kind other than "primary" or "danger" gets the transparent ghost colours. The cast
        // to Brush gives all three arms the same tuple type.
        var (face, fore, border) = kind switch
        {
            "primary" => (accent, Bg, accent),
            "danger" => (Alpha(DangerColor, 30), Danger, Alpha(DangerColor, 120)),
            _ => ((Brush)Brushes.Transparent, Ink, LineStrong),
        };

        // The label is passed through Lang.T and then upper-cased; MinHeight keeps a 44 px target
        // however short the text.
        var btn = new Button
        {
            Content = Lang.T(text).ToUpperInvariant(),
            FontFamily = Font,
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            Cursor = System.Windows.Input.Cursors.Hand,
            MinHeight = 44,
            BorderThickness = new Thickness(1),
            SnapsToDevicePixels = true,
        };
        // A fresh template is built for each button with its brushes fixed inside it, so changing
        // Background or Foreground on the button later has no effect on the look.
        btn.Template = ButtonTemplate(face, fore, border, accent, kind);
        // Code that reads Tag back depends on this index order: face, fore, border, kind, accent.
        btn.Tag = new object[] { face, fore, border, kind, accent };
        return btn;
    }

    // Ixrivia homepage CTA: padding 9px 16px, inside-right arrow
    // (shifted 4px right on hover; ghost buttons also take the accent colour).
    // The template reacts to the button's IsMouseOver/IsKeyboardFocused natively,
    // so no MouseEnter wiring. Parts are named arr/txt/bd.
    private static ControlTemplate ButtonTemplate(Brush face, Brush fore, Brush border, Brush accent, string kind)
    {
        var tpl = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border));
        bd.Name = "bd";
        bd.SetValue(Border.BackgroundProperty, face);
        bd.SetValue(Border.BorderBrushProperty, border);
        bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        // Sixteen pixels left and right, nine top and bottom, around the label and arrow.
        bd.SetValue(Border.PaddingProperty, new Thickness(16, 9, 16, 9));
        var sp = new FrameworkElementFactory(typeof(StackPanel));
        sp.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        sp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        sp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var txt = new FrameworkElementFactory(typeof(ContentPresenter));
        txt.Name = "txt";
        txt.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Set on the ContentPresenter so the text generated for string content inherits this
        // foreground.
        txt.SetValue(TextElement.ForegroundProperty, fore);
        var arr = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
        arr.Name = "arr";
        arr.SetValue(System.Windows.Shapes.Path.DataProperty,
            System.Windows.Media.Geometry.Parse("M1.21,0 L11,7.2 L0,12 Z"));
        arr.SetValue(System.Windows.Shapes.Path.FillProperty, fore);
        arr.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 1, 0, 0));
        arr.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        sp.AppendChild(txt);
        sp.AppendChild(arr);
        bd.AppendChild(sp);
        tpl.VisualTree = bd;

        var hot = new System.Windows.Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // The left margin grows from 10 to 14 while the right goes from 0 to -4, shifting the
        // arrow 4 px right without changing the space it takes in the row.
        hot.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(14, 1, -4, 0), "arr")); // translateX(4px)
        // Only the exact string "ghost" gets the accent hover; other unknown kinds were given
        // ghost colours in Btn but get the opacity hover instead.
        if (kind == "ghost")
        {
            hot.Setters.Add(new Setter(Border.BorderBrushProperty, accent, "bd"));
            hot.Setters.Add(new Setter(TextElement.ForegroundProperty, accent, "txt"));
            hot.Setters.Add(new Setter(System.Windows.Shapes.Shape.FillProperty, accent, "arr"));
        }
        else
        {
            hot.Setters.Add(new Setter(UIElement.OpacityProperty, 0.9, "bd"));
        }
        tpl.Triggers.Add(hot);
        // Added after the hover trigger; when both are active and set the same property on bd, the
        // later trigger's value wins.
        var focus = new System.Windows.Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, accent, "bd"));
        tpl.Triggers.Add(focus);
        // Added last, so its 0.45 opacity overrides the 0.9 from hover when a disabled button is
        // under the mouse.
        var dis = new System.Windows.Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        dis.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "bd"));
        tpl.Triggers.Add(dis);
        return tpl;
    }

    /// <summary>
    /// A one-pixel line with 4 px above and below, taking 9 px of height in a vertical stack.
    /// </summary>
    public static Border Divider()
        => new() { Height = 1, Background = Line, Margin = new Thickness(0, 4, 0, 4) };

    // Card lift only -- the Ixrivia homepage's coloured outer glow is not ported.
    public static DropShadowEffect SoftShadow()
        => new() { Color = Colors.Black, BlurRadius = 24, ShadowDepth = 6, Opacity = 0.35, Direction = 270 };
}

/*
 * Supplies a WPF look from one static class: a fixed palette of colours and frozen brushes, a font
 * and a tiled triangle backdrop loaded by Init, and factory methods that build text blocks, cards,
 * dividers, shadows, a triangle frame overlay and templated buttons. Until Init runs, Font stays
 * Arial and TriPattern is null. The factories read Font when they are called, so elements built
 * before Init keep Arial. Buttons come from Btn, which picks the face, text and border brushes by
 * kind, and ButtonTemplate, which builds the visual tree and the hover, focus and disabled
 * triggers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace JalsaNex;

static class Theme
{
    // Decorative frame: eight small triangles drawn on a 12x12 lattice and placed
    // around the edges and corners of the host, each pointing outward. The top
    // centre triangle can take an accent brush.
    public static FrameworkElement Frame(double size = 12, double off = 24,
                                         Brush accentTop = null)
    {
        // Not hit-testable, so the overlay never takes mouse input from the content beneath it.
        var g = new Grid { IsHitTestVisible = false };
        // One frozen brush is shared by every tile that is not accented.
        var fore = new SolidColorBrush(Color.FromRgb(151, 153, 155)); fore.Freeze();
        (string d, HorizontalAlignment h, VerticalAlignment v, bool acc)[] tiles = {
            ("M0.48,10.83 L6.0,1.17 L11.52,10.67 Z",  HorizontalAlignment.Center, VerticalAlignment.Top, true),
            ("M0.48,3.55 L11.52,0.54 L8.63,11.46 Z",  HorizontalAlignment.Right,  VerticalAlignment.Top, false),
            ("M1.17,0.48 L10.83,6.0 L1.33,11.52 Z",   HorizontalAlignment.Right,  VerticalAlignment.Center, false),
            ("M8.45,0.48 L11.46,11.52 L0.54,8.63 Z",  HorizontalAlignment.Right,  VerticalAlignment.Bottom, false),
            ("M11.52,1.17 L6.0,10.83 L0.48,1.33 Z",   HorizontalAlignment.Center, VerticalAlignment.Bottom, false),
            ("M11.52,8.45 L0.48,11.46 L3.37,0.54 Z",  HorizontalAlignment.Left,   VerticalAlignment.Bottom, false),
            ("M10.83,11.52 L1.17,6.0 L10.67,0.48 Z",  HorizontalAlignment.Left,   VerticalAlignment.Center, false),
            ("M3.55,11.52 L0.54,0.48 L11.46,3.37 Z",  HorizontalAlignment.Left,   VerticalAlignment.Top, false),
        };
        // Puts each tile's centre at distance off from the host edge: with the defaults, 24 - 12/2
        // = 18 px of margin, so the tile spans 18 to 30 and its centre sits at 24.
        double o = off - size / 2;
        foreach (var t in tiles)
        {
            // Margin is set only on the edges a tile is aligned to; centred axes get 0, so side
            // and middle tiles sit halfway along their edge.
            var c = new Canvas { Width = size, Height = size, HorizontalAlignment = t.h, VerticalAlignment = t.v,
                                 Margin = new Thickness(t.h == HorizontalAlignment.Left ? o : 0,
                                                        t.v == VerticalAlignment.Top ? o : 0,
                                                        t.h == HorizontalAlignment.Right ? o : 0,
                                                        t.v == VerticalAlignment.Bottom ? o : 0) };
            // Path coordinates lie on a 12-unit lattice, and the scale of size/12 fits them to the
            // canvas; for example, size 24 gives a scale of 2.
            c.Children.Add(new System.Windows.Shapes.Path {
                Data = Geometry.Parse(t.d),
                Fill = t.acc && accentTop != null ? accentTop : fore,
                RenderTransform = new ScaleTransform(size / 12, size / 12) });
            g.Children.Add(c);
        }
        return g;
    }

    // -- palette ------------------------------------------------------------
    public static readonly Color BgColor     = Hex("#24272A");
    public static readonly Color Bg2Color    = Hex("#2A2F33");
    public static readonly Color Bg3Color    = Hex("#33383C");
    public static readonly Color InkColor    = Hex("#F2F3F1");
    public static readonly Color MutedColor  = Hex("#B1B3B2");
    public static readonly Color DimColor    = Hex("#76787C");
    public static readonly Color MintColor   = Hex("#9DFFC4");
    public static readonly Color LimeColor   = Hex("#BDF771");
    public static readonly Color CyanColor   = Hex("#99FFFF");
    public static readonly Color PeachColor  = Hex("#FFC799");
    public static readonly Color CoralColor  = Hex("#FF7878");
    public static readonly Color OrangeColor = Hex("#FF8838");
    public static readonly Color LavColor    = Hex("#CCC2F1");
    public static readonly Color BlueColor   = Hex("#0574D3");
    public static readonly Color DangerColor = Hex("#E5484D");
    public static readonly Color WarnColor   = Hex("#E0B040");

    /// <summary>
    /// Static readonly initializers run in textual order, so each brush must come after the colour
    /// it freezes, and Accent below must come after Coral.
    /// </summary>
    public static readonly Brush Bg     = Frozen(BgColor);
    public static readonly Brush Bg2    = Frozen(Bg2Color);
    public static readonly Brush Bg3    = Frozen(Bg3Color);
    public static readonly Brush Ink    = Frozen(InkColor);
    public static readonly Brush Muted  = Frozen(MutedColor);
    public static readonly Brush Dim    = Frozen(DimColor);
    public static readonly Brush Mint   = Frozen(MintColor);
    public static readonly Brush Lime   = Frozen(LimeColor);
    public static readonly Brush Cyan   = Frozen(CyanColor);
    public static readonly Brush Peach  = Frozen(PeachColor);
    public static readonly Brush Coral  = Frozen(CoralColor);
    public static readonly Brush Orange = Frozen(OrangeColor);
    public static readonly Brush Lav    = Frozen(LavColor);
    public static readonly Brush Blue   = Frozen(BlueColor);
    public static readonly Brush Danger = Frozen(DangerColor);
    public static readonly Brush Warn   = Frozen(WarnColor);
    /// <summary>
    /// White at alpha 36 and 90 out of 255, giving faint and stronger hairlines over the dark
    /// backgrounds.
    /// </summary>
    public static readonly Brush Line   = Frozen(Color.FromArgb(36, 255, 255, 255));
    public static readonly Brush LineStrong = Frozen(Color.FromArgb(90, 255, 255, 255));

    // Accent used by buttons and highlights.
    public static readonly Color AccentColor = CoralColor;
    /// <summary>
    /// Holds the same frozen brush object as Coral, not a copy.
    /// </summary>
    public static readonly Brush Accent = Coral;

    /// <summary>
    /// Mutable: LoadFont replaces it only when the bundled family resolves.
    /// </summary>
    public static FontFamily Font = new("Arial");
    /// <summary>
    /// An optional folder override, read by LoadFont, so it must be set before Init; null means
    /// assets/fonts under the application base directory.
    /// </summary>
    public static string FontDir;

    // tiled triangle backdrop pattern
    public static Brush TriPattern;

    public static void Init()
    {
        // Font loading runs before the pattern, but neither step depends on the other, and both
        // swallow their own failures.
        LoadFont();
        BuildPattern();
    }

    private static void LoadFont()
    {
        try
        {
            string dir = FontDir ?? System.IO.Path.Combine(AppContext.BaseDirectory, "assets", "fonts");
            // A missing folder leaves Font as Arial without any error.
            if (!System.IO.Directory.Exists(dir)) return;
            // The trailing separator makes the URI name a folder, so "./#Neue Machina" resolves
            // inside that folder and not in its parent.
            var f = new FontFamily(new Uri(dir + System.IO.Path.DirectorySeparatorChar), "./#Neue Machina");
            // Font is swapped only when the family reports at least one name; any exception in
            // this block leaves Arial in place.
            if (f.FamilyNames.Count > 0) Font = f;
        }
        catch { }
    }

    // faint triangles on a 96 px tile; falls back to the plain background
    private static void BuildPattern()
    {
        // On any failure, TriPattern falls back to the solid Bg brush, so callers always get a
        // usable brush once Init has run.
        try
        {
            // Eight small triangles spread across one 96 x 96 cell; the pattern comes from
            // repeating this cell.
            var tri = Geometry.Parse(
                "M32.32,15.45 L36.0,9.01 L39.68,15.34 Z " +
                "M15.45,39.68 L9.01,36.0 L15.34,32.32 Z " +
                "M87.68,8.55 L84.0,14.99 L80.32,8.66 Z " +
                "M56.55,32.32 L62.99,36.0 L56.66,39.68 Z " +
                "M39.68,56.55 L36.0,62.99 L32.32,56.66 Z " +
                "M8.55,80.32 L14.99,84.0 L8.66,87.68 Z " +
                "M80.32,63.45 L84.0,57.01 L87.68,63.34 Z " +
                "M63.45,87.68 L57.01,84.0 L63.34,80.32 Z");
            // Viewbox and Viewport are both absolute 0..96 with Stretch None, so one cell maps 1:1
            // to 96 device-independent pixels and tiles without scaling; the fill is white at
            // alpha 18.
            var tile = new DrawingBrush(new GeometryDrawing(
                new SolidColorBrush(Color.FromArgb(18, 255, 255, 255)), null, tri))
            { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 96, 96),
              ViewportUnits = BrushMappingMode.Absolute,
              Viewbox = new Rect(0, 0, 96, 96), ViewboxUnits = BrushMappingMode.Absolute,
              Stretch = Stretch.None };
            // Freezing makes the brush read-only, so it can be shared across elements and threads.
            tile.Freeze();
            TriPattern = tile;
        }
        catch { TriPattern = Bg; }
    }

    /// <summary>
    /// Expects an optional '#' and then six hex digits: "#24272A" gives r = 0x24 = 36, g = 39, b =
    /// 42. Fewer than six digits throw, and any digits after the sixth are not read.
    /// </summary>
    public static Color Hex(string s)
    {
        s = s.TrimStart('#');
        byte r = Convert.ToByte(s.Substring(0, 2), 16), g = Convert.ToByte(s.Substring(2, 2), 16), b = Convert.ToByte(s.Substring(4, 2), 16);
        return Color.FromRgb(r, g, b);
    }
    private static Brush Frozen(Color c) { var b = new SolidColorBrush(c); b.Freeze(); return b; }
    /// <summary>
    /// Keeps the RGB and replaces only the alpha: Alpha(DangerColor, 30) gives #E5484D at 30/255.
    /// Each call returns a new frozen brush.
    /// </summary>
    public static Brush Alpha(Color c, byte a) { var b = new SolidColorBrush(Color.FromArgb(a, c.R, c.G, c.B)); b.Freeze(); return b; }

    // -- text helpers --------------------------------------------------------
    public static TextBlock T(string text, double size = 14, Brush brush = null, FontWeight? weight = null, double letterSpacing = 0)
    {
        // Wraps text and falls back to Ink when no brush is given.
        var tb = new TextBlock
        {
            Text = text, FontFamily = Font,
            FontSize = size, Foreground = brush ?? Ink,
            TextWrapping = TextWrapping.Wrap
        };
        // Weight is applied only when supplied; otherwise the TextBlock default applies.
        if (weight != null) tb.FontWeight = weight.Value;
        return tb;
    }

    // display heading: uppercase, medium weight
    public static TextBlock Display(string text, double size) =>
        new TextBlock { Text = text.ToUpperInvariant(), FontFamily = Font, FontSize = size,
                        FontWeight = FontWeights.Medium,
                        Foreground = Ink };
    /// <summary>
    /// A fixed 11 px uppercase label, Muted unless another brush is passed.
    /// </summary>
    public static TextBlock Spec(string text, Brush brush = null) =>
        new TextBlock { Text = text.ToUpperInvariant(), FontFamily = Font,
                        FontSize = 11, FontWeight = FontWeights.Medium,
                        Foreground = brush ?? Muted };

    /// <summary>
    /// Padding defaults to 12 on every side.
    /// </summary>
    public static Border Card(UIElement child, Thickness? pad = null) =>
        new Border { Background = Bg2, BorderBrush = Line, BorderThickness = new Thickness(1),
                     CornerRadius = new CornerRadius(14), Padding = pad ?? new Thickness(12), Child = child };

    public static Button Btn(string text, string kind = "ghost", Brush accent = null)
    {
        // A null accent falls back to Accent, which is Coral.
        accent = accent ?? Accent;
        var b = new Button
        {
            Content = Lang.T(text).ToUpperInvariant(), FontFamily = Font, FontSize = 13,
            FontWeight = FontWeights.Medium, Cursor = System.Windows.Input.Cursors.Hand,
            MinHeight = 44,
            BorderThickness = new Thickness(1), SnapsToDevicePixels = true
        };
        Brush face, fore, bord;
        // "primary" fills the face with the accent and uses Bg for text. "danger" uses a
        // translucent danger face. Any other string, including the default "ghost", gets a
        // transparent face with Ink text.
        if (kind == "primary") { face = accent; fore = Bg; bord = accent; }
        else if (kind == "danger") { face = Alpha(DangerColor, 30); fore = Danger; bord = Alpha(DangerColor, 120); }
        else { face = Brushes.Transparent; fore = Ink; bord = LineStrong; }
        b.Template = ButtonTemplate(face, fore, bord, accent, kind);
        // Tag carries the chosen brushes, the kind and the accent as an object array in this
        // order.
        b.Tag = new object[] { face, fore, bord, kind, accent };
        return b;
    }

    // Hairline border with a trailing arrow that shifts on hover; ghost buttons
    // take the accent on hover, the others dim slightly.
    private static ControlTemplate ButtonTemplate(Brush face, Brush fore, Brush border, Brush accent, string kind)
    {
        var t = new ControlTemplate(typeof(Button));
        // The names "bd", "txt" and "arr" are the TargetName values used by the trigger setters
        // below, so renaming one breaks its setters.
        var bd = new FrameworkElementFactory(typeof(Border)); bd.Name = "bd";
        bd.SetValue(Border.BackgroundProperty, face);
        bd.SetValue(Border.BorderBrushProperty, border);
        bd.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        bd.SetValue(Border.PaddingProperty, new Thickness(16, 9, 16, 9));
        var wrap = new FrameworkElementFactory(typeof(StackPanel));
        wrap.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        wrap.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        wrap.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var cp = new FrameworkElementFactory(typeof(ContentPresenter)); cp.Name = "txt";
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // Text foreground is set through the inherited TextElement property, so plain string
        // content picks it up.
        cp.SetValue(TextElement.ForegroundProperty, fore);
        var arr = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path)); arr.Name = "arr";
        arr.SetValue(System.Windows.Shapes.Path.DataProperty, Geometry.Parse("M1.21,0 L11,7.2 L0,12 Z"));
        arr.SetValue(System.Windows.Shapes.Shape.FillProperty, fore);
        arr.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 1, 0, 0));
        arr.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        wrap.AppendChild(cp); wrap.AppendChild(arr);
        bd.AppendChild(wrap);
        t.VisualTree = bd;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        // The left margin grows from 10 to 14 while the right margin becomes -4, so the arrow
        // slides 4 px right and the row width stays the same.
        hover.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(14, 1, -4, 0), "arr"));
        // The test is an exact match on "ghost", so an unknown kind gets ghost colours from Btn
        // but the opacity hover.
        if (kind == "ghost")
        {
            hover.Setters.Add(new Setter(Border.BorderBrushProperty, accent, "bd"));
            hover.Setters.Add(new Setter(TextElement.ForegroundProperty, accent, "txt"));
            hover.Setters.Add(new Setter(System.Windows.Shapes.Shape.FillProperty, accent, "arr"));
        }
        else hover.Setters.Add(new Setter(UIElement.OpacityProperty, 0.9, "bd"));
        t.Triggers.Add(hover);
        var focus = new Trigger { Property = UIElement.IsKeyboardFocusedProperty, Value = true };
        // Applies to every kind. Triggers added later win when they set the same property, so
        // focus overrides a hover border.
        focus.Setters.Add(new Setter(Border.BorderBrushProperty, accent, "bd"));
        t.Triggers.Add(focus);
        var dis = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // Added last, so its 0.45 opacity wins over the hover's 0.9 when both apply.
        dis.Setters.Add(new Setter(UIElement.OpacityProperty, 0.45, "bd"));
        t.Triggers.Add(dis);
        return t;
    }

    public static Border Divider() =>
        new Border { Height = 1, Background = Line, Margin = new Thickness(0, 4, 0, 4) };

    /// <summary>
    /// Direction 270 casts the 6 px shadow straight down.
    /// </summary>
    public static DropShadowEffect SoftShadow() =>
        new DropShadowEffect { Color = Colors.Black, BlurRadius = 24, ShadowDepth = 6, Opacity = 0.35, Direction = 270 };
}

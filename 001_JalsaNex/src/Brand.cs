/*
 * Builds the app's branding visuals for WPF windows: a vector mark from embedded path data, a
 * header row that pairs the mark with a two-line wordmark, the window icon from a pack resource,
 * and a dark caption bar requested from the desktop window manager. Each builder catches its own
 * failures and falls back to text, null or no change, so a branding problem does not stop a window
 * from opening. Brushes and font come from Theme, so the visuals follow its colors.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace JalsaNex;

internal static class Brand
{
    // Brand mark embedded as path data, parsed with Geometry.Parse and tinted to any theme brush.
    private const string MarkPath = "M4816 2482c91,0 171,49 213,123 191,330 381,660 572,990 45,79 42,172 -1,246l-570 989c-46,79 -129,123 -214,124 -382,0 -761,-1 -1142,-1 -91,0 -171,-49 -214,-123 -43,-75 -468,-811 -504,-874 -31,-53 -75,-87 -139,-87 -53,0 -99,27 -127,67l-516 895c-46,79 -128,123 -219,123 -75,1 -1045,-1 -1137,-1 -98,0 -172,-51 -219,-133 -58,-98 -521,-902 -566,-980 -45,-77 -43,-169 -2,-242l5 -9c80,-142 1833,-3176 1996,-3458 44,-76 122,-121 204,-123l26 0c131,-2 997,0 1119,0 7,0 14,1 21,1 83,5 156,49 196,116l7 13c48,80 522,905 568,983 45,79 42,173 -1,247 -171,298 -343,596 -514,893 -48,101 25,220 139,220 340,0 679,1 1019,1zm1534 123l-571 989c-42,74 -45,167 0,246 44,77 502,872 564,979 48,82 122,134 221,134 102,0 1061,-2 1137,0 92,3 174,-46 220,-125l517 -895c28,-39 73,-64 125,-64 50,0 96,24 125,64l518 898c45,77 125,121 208,123l15 0c101,1 1009,-1 1127,-1 96,0 174,-44 222,-127 39,-67 523,-906 569,-986 45,-79 42,-172 -1,-246l-570 -989c-44,-75 -85,-136 -19,-220 7,-9 13,-18 19,-28l570 -989c43,-74 46,-168 1,-247 -191,-330 -381,-660 -572,-990 -42,-73 -122,-123 -213,-123l-1135 0c-92,0 -174,42 -221,123l-449 777 -71 122c-28,38 -73,62 -123,62 -49,0 -95,-23 -124,-62l-70 -122c-148,-255 -298,-540 -455,-786 -44,-69 -117,-109 -194,-114 -369,-19 -782,0 -1156,0 -91,0 -171,50 -214,123 -190,330 -381,660 -571,990 -45,79 -42,173 0,247l571 989c6,10 12,19 19,28 66,84 25,145 -19,220zm1770 -124c-127,1 -197,-129 -134,-237l440 -762c28,-50 81,-80 138,-80 49,0 104,23 133,75l440 761c62,108 6,237 -121,243 -292,11 -603,0 -896,0zm6998 -2343c45,78 429,743 466,807 43,73 73,147 173,147 101,0 130,-73 173,-147l467 -807c50,-88 127,-130 228,-130 111,-2 1040,-3 1143,0 91,4 162,54 208,132 196,341 1884,3261 1988,3445 47,83 49,180 1,264 -189,327 -375,662 -569,985 -44,73 -119,115 -199,119 -368,17 -790,6 -1162,0 -79,-2 -156,-43 -201,-114 -161,-253 -314,-532 -459,-795 -45,-79 -83,-175 -190,-175 -106,0 -143,94 -188,174 -142,260 -301,525 -452,782 -45,76 -115,124 -204,128 -368,18 -786,0 -1159,0 -81,-1 -161,-43 -206,-117 -157,-257 -311,-528 -457,-792 -45,-79 -83,-175 -190,-175 -107,0 -144,96 -189,176 -150,264 -295,539 -459,794 -44,69 -117,109 -194,114 -361,21 -780,0 -1148,0 -98,0 -176,-42 -225,-127 -40,-70 -523,-907 -569,-986 -45,-79 -42,-173 1,-246 0,0 4,-7 12,-21 161,-280 1894,-3283 1983,-3436 52,-89 128,-129 230,-129 117,-1 998,-1 1116,0 103,0 179,40 231,130zm2652 2566c54,-106 -24,-223 -142,-223l-2 0c0,0 -819,0 -893,0 -115,3 -184,127 -131,226 140,242 304,567 457,790 61,88 193,87 254,-1 155,-227 316,-546 457,-792zm-3894 -223c302,0 604,0 905,0 114,3 184,123 134,222l-444 769c-68,118 -213,125 -281,6l-445 -770c-54,-99 16,-223 131,-227zm-11194 1004c31,55 83,77 135,75 54,-3 109,-32 136,-78l449 -778c54,-106 -25,-224 -144,-223 0,0 -811,1 -885,0 -125,0 -197,128 -135,234l444 770z";

    /// <summary>The NORRORIO road-sign mark as a tintable vector, at the given height.</summary>
    public static FrameworkElement Mark(double height, Brush? fill = null)
    {
        // A null fill falls back to Theme.Ink, so the mark matches the primary text color unless
        // the caller passes another brush.
        fill ??= Theme.Ink;
        // Any failure while parsing or building lands in the catch below, which returns a text
        // fallback whose font size equals the requested height.
        try
        {
            // The "F0 " prefix sets the even-odd fill rule, so overlapping subpaths in the data
            // alternate between filled and empty instead of all filling solid.
            var geo = Geometry.Parse("F0 " + MarkPath);
            var path = new System.Windows.Shapes.Path { Data = geo, Fill = fill };
            // The Viewbox scales the path's large raw coordinates down uniformly to the requested
            // height, and the width follows from the mark's aspect ratio.
            return new Viewbox { Height = height, Child = path, Stretch = Stretch.Uniform };
        }
        catch
        {
            // Never let a brand glyph crash a window — fall back to brand text.
            return new TextBlock { Text = "NORRORIO", FontFamily = Theme.Font, FontWeight = FontWeights.Bold,
                FontSize = height, Foreground = fill };
        }
    }

    /// <summary>Nested road-sign mark + "PRIVACY" wordmark header block.</summary>
    public static FrameworkElement HeaderBlock()
    {
        // The row holds the mark, a one-unit divider, then the stacked word pair, all centered
        // vertically so the 20-high mark and the 26-high divider line up with the text block.
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(Mark(20, Theme.Ink));
        // hairline divider
        var div = new Border { Width = 1, Height = 26, Background = Theme.Line, Margin = new(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(div);
        var word = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        word.Children.Add(new TextBlock { Text = "PRIVACY", FontFamily = Theme.Font, FontSize = 15, FontWeight = FontWeights.Medium, Foreground = Theme.Accent });
        // The negative top margin pulls the small caption up 2 units under the larger word, which
        // tightens the two-line wordmark.
        word.Children.Add(new TextBlock { Text = "NormeNia", FontFamily = Theme.Font, FontSize = 10, Foreground = Theme.Dim, Margin = new(0, -2, 0, 0) });
        panel.Children.Add(word);
        return panel;
    }

    /// <summary>
    /// PreserveSig returns the native HRESULT as the int result instead of throwing, and
    /// ApplyDarkTitleBar compares that result against zero to decide whether to retry.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>Window icon decoded from the app's embedded icon resource.</summary>
    public static ImageSource? WindowIcon()
    {
        try
        {
            // The pack URI resolves the .ico compiled into the application's resources; if it is
            // missing or cannot be decoded the catch returns null, so callers must tolerate having
            // no icon.
            return System.Windows.Media.Imaging.BitmapFrame.Create(
                new Uri("pack://application:,,,/norrorio-privacy.ico"));
        }
        catch { return null; }
    }

    /// <summary>Asks DWM for a dark caption bar, retrying with the older
    /// attribute id when the first one is rejected.</summary>
    public static void ApplyDarkTitleBar(Window w)
    {
        try
        {
            // EnsureHandle creates the native window handle if the window has not been shown yet,
            // so this call can run before Show.
            var hwnd = new System.Windows.Interop.WindowInteropHelper(w).EnsureHandle();
            int dark = 1;
            // A nonzero HRESULT for attribute 20 triggers exactly one retry with 19, and the
            // retry's result is ignored; dark = 1 is passed as TRUE with size 4, the size of an
            // int.
            if (DwmSetWindowAttribute(hwnd, 20, ref dark, 4) != 0)
                DwmSetWindowAttribute(hwnd, 19, ref dark, 4);
        }
        catch { /* cosmetic only */ }
    }
}

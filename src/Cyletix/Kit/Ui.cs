/*
 * Static WPF helpers that build themed controls and page layouts in code, reading named styles and
 * brushes from the running application's resources. Colour strings go through P, which swaps
 * canonical hex values for the active theme's values held in Palette, before B turns them into
 * frozen brushes. Brushes are made when a view is built, so Palette must be set before views are
 * built; changing it later does not recolour existing elements. Every builder that takes a user
 * callback runs it through Safe, so an exception in a handler is reported through Host.Toast
 * instead of escaping the WPF event. Columns and At share a layout rule in which even grid columns
 * hold content and odd ones are gaps.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Cyletix.Kit
{
    // Shared UI toolkit: builds views from application resources.
    public static class Ui
    {
        /// <summary>
        /// The comma-separated name is a WPF font fallback list: glyphs missing from the first
        /// family are drawn with the next one.
        /// </summary>
        public static FontFamily Display = new FontFamily("Bahnschrift, Segoe UI");
        public static readonly FontFamily Body = new FontFamily("Segoe UI");
        public static readonly FontFamily Mono = new FontFamily("Consolas");
        /// <summary>Text colours by role, as the canonical hex values Palette maps.</summary>
        public const string Text = "#F2F4FA", Muted = "#8A93AD", Faint = "#565F7A", Faint2 = "#7B8499",
            Good = "#2BF5A0", Bad = "#FF6B78", Acc = "#FF2D4B", Warn = "#D9A441";

        // Theme palette: P() translates the canonical hex constants into the active theme's
        // colors; hex values without an entry pass through unchanged.
        public static Dictionary<string, string> Palette;

        /// <summary>
        /// Maps a canonical hex to the active theme's colour. Palette is looked up with the
        /// upper-cased input, so "#ff2d4b" and "#FF2D4B" both match an upper-case key. A null
        /// Palette or null hex returns the input unchanged.
        /// </summary>
        public static string P(string hex)
        {
            if (Palette == null || hex == null) return hex;
            string m;
            return Palette.TryGetValue(hex.ToUpperInvariant(), out m) ? m : hex;
        }

        // -- helpers -------------------------------------------------------
        public static Brush B(string hex)
        {
            // The cast assumes a colour string; an unparsable value makes ConvertFromString throw.
            // Freezing makes the brush read-only, so one instance can be shared across elements
            // and threads.
            var b = (SolidColorBrush)new BrushConverter().ConvertFromString(P(hex));
            b.Freeze();
            return b;
        }
        /// <summary>
        /// FindResource throws if the key is not in the application's resource scope, so these
        /// calls need Application.Current and its resources loaded first.
        /// </summary>
        public static Brush Res(string key) { return (Brush)Application.Current.FindResource(key); }
        public static Style Style(string key) { return (Style)Application.Current.FindResource(key); }

        /// <summary>
        /// The default colour is the Text role, and it goes through B and so through the palette
        /// like any other colour. Wrapping is on, so long text grows taller inside a
        /// width-constrained parent instead of being clipped.
        /// </summary>
        public static TextBlock T(string text, double size = 13, string color = Text, FontWeight? weight = null, FontFamily font = null)
        {
            return new TextBlock { Text = text, FontSize = size, Foreground = B(color), FontWeight = weight ?? FontWeights.Normal, FontFamily = font ?? Body, TextWrapping = TextWrapping.Wrap };
        }
        public static TextBlock Title(string text, double size = 22)
        {
            // Uses a fixed white brush rather than going through B, so Palette does not recolour
            // titles.
            return new TextBlock { Text = text.ToUpperInvariant(), FontSize = size, FontWeight = FontWeights.Bold, FontFamily = Display, Foreground = Brushes.White };
        }
        public static TextBlock Kicker(string text)
        {
            // Produces a monospace label such as "// SETTINGS" from "settings". Its cyan value
            // still passes through P, so a palette entry for it would take effect.
            return new TextBlock { Text = "// " + text.ToUpperInvariant(), FontFamily = Mono, FontSize = 10.5, Foreground = B("#29E3FF"), Opacity = 0.9 };
        }
        public static FrameworkElement Icon(string name, double size = 16, string color = null)
        {
            // A null colour is passed through to Icons.Get as a null brush; otherwise the colour
            // is themed through B. The final 1.8 is passed unchanged with every icon.
            return Icons.Get(name, size, color == null ? null : B(color), 1.8);
        }

        /// <summary>
        /// Background and border come from the "CardGrad" and "Line" resources, so restyling cards
        /// happens in the resource dictionary and not here.
        /// </summary>
        public static Border Card(UIElement child, double pad = 20)
        {
            return new Border
            {
                Background = Res("CardGrad"),
                BorderBrush = Res("Line"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(pad),
                Child = child
            };
        }

        // Buttons ---------------------------------------------------------
        public static Button Btn(string text, string style, Action click, string glyph = null)
        {
            object content = text;
            // With a glyph, the content becomes a horizontal stack of a 14px icon, an 8px gap and
            // the text. Without one, the plain string is the content.
            if (glyph != null)
            {
                var sp = new StackPanel { Orientation = Orientation.Horizontal };
                var ic = Icon(glyph, 14);
                ic.Margin = new Thickness(0, 0, 8, 0);
                sp.Children.Add(ic);
                sp.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
                content = sp;
            }
            var btn = new Button { Content = content, Style = Style(style) };
            // The click goes through Safe, so a throwing action is reported through Host.Toast and
            // does not propagate out of the event.
            if (click != null) btn.Click += (s, e) => Safe(click);
            return btn;
        }
        public static Button IconBtn(string glyph, string tip, Action click, bool danger = false)
        {
            // The danger flag only picks the "IconDanger" style key instead of "Icon". Both keys
            // must exist as application resources.
            var btn = new Button { Content = Icon(glyph, 15), ToolTip = tip, Style = Style(danger ? "IconDanger" : "Icon") };
            if (click != null) btn.Click += (s, e) => Safe(click);
            return btn;
        }

        public static CheckBox Switch(bool on, Action<bool> changed, string label = null)
        {
            var cb = new CheckBox { IsChecked = on, Style = Style("Switch"), VerticalAlignment = VerticalAlignment.Center };
            if (label != null) cb.Content = T(label, 13, "#C9CEDD");
            // Uses Click, which fires on user interaction but not when IsChecked is set in code,
            // so setting the initial state above does not call changed. A null or indeterminate
            // IsChecked is reported as false.
            cb.Click += (s, e) => Safe(() => { if (changed != null) changed(cb.IsChecked == true); });
            return cb;
        }
        public static CheckBox Check(string label, bool on, Action<bool> changed)
        {
            var cb = new CheckBox { IsChecked = on, Style = Style("Check"), Content = label };
            cb.Click += (s, e) => Safe(() => { if (changed != null) changed(cb.IsChecked == true); });
            return cb;
        }

        public static Border Badge(string text, string color, bool filled = false)
        {
            return new Border
            {
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(8, 2, 8, 2),
                BorderThickness = new Thickness(1),
                BorderBrush = B(color),
                Background = filled ? B(color) : B("#14" + P(color).TrimStart('#')),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = text, FontSize = 10.5, FontWeight = FontWeights.SemiBold,
                    Foreground = filled ? Brushes.White : B(color)
                }
            };
        }

        // Labeled form field
        public static FrameworkElement Field(string label, UIElement input, string hint = null)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 14) };
            // The label is upper-cased in the Faint2 role colour. The 14px bottom margin on the
            // stack spaces consecutive fields.
            sp.Children.Add(new TextBlock { Text = label.ToUpperInvariant(), FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = B(Faint2), Margin = new Thickness(0, 0, 0, 6) });
            sp.Children.Add(input);
            if (hint != null) sp.Children.Add(new TextBlock { Text = hint, FontSize = 11.5, Foreground = B(Faint), Margin = new Thickness(0, 5, 0, 0), TextWrapping = TextWrapping.Wrap });
            return sp;
        }

        // Labeled slider + typed value
        public static FrameworkElement Number(string label, int value, int min, int max, string unit, Action<int> changed, string hint = null)
        {
            var root = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The left star column holds the label, slider and hint; the fixed 92px right column
            // holds the typed value and unit.
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
            var left = new StackPanel();
            var head = new DockPanel();
            head.Children.Add(new TextBlock { Text = label, FontSize = 12.5, Foreground = B("#C9CEDD"), FontWeight = FontWeights.SemiBold });
            left.Children.Add(head);
            // LargeChange is a twentieth of the range, with a floor of 1. For 0 to 100 it is 5;
            // for 0 to 10, integer division gives 0, so it becomes 1.
            var slider = new Slider { Minimum = min, Maximum = max, Value = value, Margin = new Thickness(0, 6, 14, 0), SmallChange = 1, LargeChange = Math.Max(1, (max - min) / 20) };
            left.Children.Add(slider);
            if (hint != null) left.Children.Add(new TextBlock { Text = hint, FontSize = 11, Foreground = B(Faint), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 14, 0) });
            root.Children.Add(left);
            var box = new TextBox { Text = value.ToString(), VerticalAlignment = VerticalAlignment.Top, HorizontalContentAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 4, 0, 0) };
            var unitTb = new TextBlock { Text = unit, FontSize = 11, Foreground = B(Faint), HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 3, 4, 0) };
            var right = new StackPanel();
            right.Children.Add(box);
            right.Children.Add(unitTb);
            Grid.SetColumn(right, 1);
            root.Children.Add(right);

            // Guard shared by both handlers. Writing slider.Value inside commit raises
            // ValueChanged, and the flag makes that handler return, so changed fires once per
            // commit and the box and slider do not update each other in a loop.
            bool sync = false;
            slider.ValueChanged += (s, e) => {
                if (sync) return;
                sync = true;
                // Slider values are doubles; the value is rounded to an int before it is shown and
                // reported, so 41.6 becomes 42.
                int v = (int)Math.Round(slider.Value);
                box.Text = v.ToString();
                Safe(() => changed(v));
                sync = false;
            };
            Action commit = () => {
                if (sync) return;
                int v;
                // Text that does not parse falls back to the slider's current rounded value, so
                // bad input reverts the box instead of failing.
                if (!int.TryParse(box.Text.Trim(), out v)) v = (int)Math.Round(slider.Value);
                // Clamps into the allowed range: with min 0 and max 100, typing 250 commits 100
                // and typing -5 commits 0.
                v = Math.Max(min, Math.Min(max, v));
                sync = true; box.Text = v.ToString(); slider.Value = v; sync = false;
                Safe(() => changed(v));
            };
            box.LostFocus += (s, e) => commit();
            // Enter commits without the box losing focus; leaving the box commits as well.
            box.KeyDown += (s, e) => { if (e.Key == System.Windows.Input.Key.Return) commit(); };
            return root;
        }

        // Dropdown
        public static ComboBox Combo<T>(T[] items, T selected, Func<T, string> name, Action<T> changed)
        {
            var cb = new ComboBox();
            // Each item's display text comes from name and the item itself is kept in Tag, so the
            // handler can return the typed value without a lookup.
            foreach (var it in items) cb.Items.Add(new ComboBoxItem { Content = name(it), Tag = it });
            // The loop does not stop at a match, so if several items equal selected the last one
            // is chosen. With no match SelectedIndex keeps its default and nothing is selected.
            for (int k = 0; k < items.Length; k++) if (Object.Equals(items[k], selected)) cb.SelectedIndex = k;
            // Subscribed after the initial selection is set, so building the combo does not call
            // changed.
            cb.SelectionChanged += (s, e) => {
                if (cb.SelectedItem is ComboBoxItem ci) Safe(() => changed((T)ci.Tag));
            };
            return cb;
        }

        // -- animation & decor ----------------------------------------------
        public static bool NoAnimations = false;

        /// <summary>
        /// Overwrites any existing RenderTransform with a fresh translate. The element fades in
        /// over 100ms while sliding up fromY pixels over 130ms, both easing out. When NoAnimations
        /// is set, the element is left as it is.
        /// </summary>
        public static void FadeIn(UIElement el, double fromY = 8)
        {
            if (NoAnimations) return;
            var trans = new TranslateTransform(0, fromY);
            el.RenderTransform = trans;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            el.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(100)) { EasingFunction = ease });
            trans.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(fromY, 0, TimeSpan.FromMilliseconds(130)) { EasingFunction = ease });
        }

        public static FrameworkElement CyletixMark(double size)
        {
            // Draws on a 100×100 canvas that the Viewbox scales uniformly to size, so all
            // coordinates below are in that fixed space.
            var c = new Canvas { Width = 100, Height = 100 };
            // Arc endpoints lie on a circle centred at (46,50) with radius 31, at 40° above and
            // below the positive x axis: 31·cos40° ≈ 23.75 and 31·sin40° ≈ 19.93, giving about
            // (69.75,30.07) and (69.75,69.93).
            var start = new Point(46 + 31 * Math.Cos(40 * Math.PI / 180), 50 - 31 * Math.Sin(40 * Math.PI / 180));
            var end = new Point(46 + 31 * Math.Cos(40 * Math.PI / 180), 50 + 31 * Math.Sin(40 * Math.PI / 180));
            var fig = new PathFigure { StartPoint = start, IsClosed = false };
            // The large-arc flag with counterclockwise sweep (y pointing down) runs from the upper
            // point over the top and left to the lower one. This draws about 280° of ring and
            // leaves a gap on the right.
            fig.Segments.Add(new ArcSegment(end, new Size(31, 31), 0, true, SweepDirection.Counterclockwise, true));
            var grad = new LinearGradientBrush((Color)ColorConverter.ConvertFromString("#FF2D4B"), (Color)ColorConverter.ConvertFromString("#C8102E"), new Point(0.2, 0), new Point(0.8, 1));
            var ring = new System.Windows.Shapes.Path { Data = new PathGeometry(new[] { fig }), Stroke = grad, StrokeThickness = 12, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            c.Children.Add(ring);
            foreach (var p in new[] { start, end })
            {
                // The 15.6 dots are offset by half their diameter (7.8) so each is centred on an
                // arc endpoint, capping both ends of the ring.
                var dot = new System.Windows.Shapes.Ellipse { Width = 15.6, Height = 15.6, Fill = grad };
                Canvas.SetLeft(dot, p.X - 7.8); Canvas.SetTop(dot, p.Y - 7.8);
                c.Children.Add(dot);
            }
            // A diamond centred at (82,50) with a half-width of 10.5 sits in the ring's right-hand
            // gap.
            var star = new System.Windows.Shapes.Polygon { Fill = B("#F2F0F5"), Points = new PointCollection { new Point(82, 39.5), new Point(92.5, 50), new Point(82, 60.5), new Point(71.5, 50) } };
            c.Children.Add(star);
            return new Viewbox { Width = size, Height = size, Child = c, Stretch = Stretch.Uniform };
        }

        public static System.Windows.Media.Effects.Effect Glow(string color, double blur = 18, double opacity = 0.5)
        {
            // A shadow depth of 0 puts the shadow directly under the element, so it reads as an
            // even glow all around; the colour is themed through P.
            return new System.Windows.Media.Effects.DropShadowEffect { Color = (Color)ColorConverter.ConvertFromString(P(color)), BlurRadius = blur, ShadowDepth = 0, Opacity = opacity };
        }

        // -- page scaffolding ------------------------------------------------
        // Standard module header: kicker + title + subtitle + right-side actions
        public static FrameworkElement Header(string kicker, string title, string sub = null, params UIElement[] actions)
        {
            // LastChildFill makes the last child added take the remaining space. The right-hand
            // action panel must therefore be added and docked first, and the title block last.
            var dock = new DockPanel { Margin = new Thickness(0, 6, 0, 22), LastChildFill = true };
            var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom };
            // Each action's margin is replaced with a 10px left gap, discarding any margin the
            // caller set.
            foreach (var a in actions) { if (a is FrameworkElement fa) fa.Margin = new Thickness(10, 0, 0, 0); right.Children.Add(a); }
            DockPanel.SetDock(right, Dock.Right);
            dock.Children.Add(right);
            var left = new StackPanel();
            left.Children.Add(Kicker(kicker));
            var t = Title(title, 30); t.Margin = new Thickness(0, 6, 0, 0);
            left.Children.Add(t);
            if (sub != null) { var st = T(sub, 13.5, Muted); st.Margin = new Thickness(0, 6, 0, 0); left.Children.Add(st); }
            dock.Children.Add(left);
            return dock;
        }

        // Card section title with icon
        public static FrameworkElement SectionTitle(string icon, string title, string sub = null)
        {
            var sp = new StackPanel { Margin = new Thickness(0, 0, 0, 16) };
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // The icon uses the Acc role colour. The subtitle's 26px left indent equals the 16px
            // icon plus its 10px margin, so it lines up under the title text.
            var ic = Icon(icon, 16, Acc); ic.Margin = new Thickness(0, 0, 10, 0);
            row.Children.Add(ic);
            row.Children.Add(new TextBlock { Text = title.ToUpperInvariant(), FontFamily = Display, FontWeight = FontWeights.Bold, FontSize = 14, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
            sp.Children.Add(row);
            if (sub != null) { var st = T(sub, 12, Faint2); st.Margin = new Thickness(26, 4, 0, 0); sp.Children.Add(st); }
            return sp;
        }

        // A setting row inside a card: title/desc on left, control docked right
        public static FrameworkElement Row(string title, string desc, UIElement control, bool divider = true)
        {
            var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 0) };
            // Changes the caller's control in place: it is centred vertically, given an 18px left
            // margin, and docked right before the text block that fills the rest.
            if (control is FrameworkElement fe) { fe.VerticalAlignment = VerticalAlignment.Center; fe.Margin = new Thickness(18, 0, 0, 0); }
            DockPanel.SetDock(control, Dock.Right);
            dock.Children.Add(control);
            var left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            left.Children.Add(T(title, 13.5, Text, FontWeights.SemiBold));
            if (desc != null) { var d = T(desc, 12, Faint2); d.Margin = new Thickness(0, 3, 0, 0); left.Children.Add(d); }
            dock.Children.Add(left);
            // The divider is a 1px top border, so the first row in a card can pass divider false
            // to avoid a line under the card's edge.
            return new Border { Child = dock, Padding = new Thickness(0, 12, 0, 12), BorderBrush = B("#141A2A"), BorderThickness = new Thickness(0, divider ? 1 : 0, 0, 0) };
        }

        // A grid of columns (positive = star width, negative = fixed width) separated by gap columns
        public static Grid Columns(double gap, params double[] stars)
        {
            var g = new Grid();
            for (int i = 0; i < stars.Length; i++)
            {
                if (i > 0) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
                // Example: Columns(16, 2, 1, -120) makes columns 2*, 16px, 1*, 16px, 120px. A zero
                // entry becomes a fixed 0px column.
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = stars[i] > 0 ? new GridLength(stars[i], GridUnitType.Star) : new GridLength(-stars[i]) });
            }
            return g;
        }
        public static T At<T>(Grid g, T el, int col, int row = 0) where T : UIElement
        {
            // The logical column is doubled to skip gap columns: logical column 2 maps to grid
            // column 4. Columns adds no rows, so callers must add RowDefinitions for row to have
            // any effect.
            Grid.SetColumn(el, col * 2); Grid.SetRow(el, row); g.Children.Add(el); return el;
        }

        public static void Safe(Action a)
        {
            // Catches every exception from the action and passes its message, prefixed with
            // "Something went wrong: ", to Host.Toast with true as the second argument, so UI
            // handlers keep running.
            try { a(); }
            catch (Exception ex) { Host.Toast("Something went wrong: " + ex.Message, true); }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Cyletix.Kit
{
    /// <summary>
    /// A small vector chart set with no external library: stat tiles, a line chart,
    /// bars and a ring gauge.
    /// </summary>
    public static class Charts
    {
        /// <summary>
        /// A stat box: a small label, one large number in the given colour, and an
        /// optional line of context, on a card.
        /// </summary>
        public static Border Stat(string label, string value, string sub = null, string color = Ui.Text, string icon = null)
        {
            var stack = new StackPanel();
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            if (icon != null)
            {
                var ic = Ui.Icon(icon, 13, Ui.Faint2);
                ic.Margin = new Thickness(0, 0, 7, 0);
                head.Children.Add(ic);
            }
            head.Children.Add(new TextBlock
            {
                Text = label.ToUpperInvariant(), FontFamily = Ui.Mono, FontSize = 10,
                Foreground = Ui.B(Ui.Faint2), VerticalAlignment = VerticalAlignment.Center
            });
            stack.Children.Add(head);
            stack.Children.Add(new TextBlock
            {
                Text = value, FontFamily = Ui.Display, FontSize = 28, FontWeight = FontWeights.Bold,
                Foreground = Ui.B(color), Margin = new Thickness(0, 6, 0, 0)
            });
            if (sub != null)
                stack.Children.Add(new TextBlock
                {
                    Text = sub, FontSize = 11.5, Foreground = Ui.B(Ui.Faint),
                    Margin = new Thickness(0, 2, 0, 0), TextWrapping = TextWrapping.Wrap
                });
            return Ui.Card(stack, 16);
        }

        /// <summary>
        /// A row of stat tiles at an equal width, joined by a 14px gap.
        /// </summary>
        public static Grid Tiles(params UIElement[] tiles)
        {
            // Each tile gets weight 1.0, so columns share width equally.
            var g = Ui.Columns(14, Enumerable.Repeat(1.0, tiles.Length).ToArray());
            for (int i = 0; i < tiles.Length; i++) Ui.At(g, tiles[i], i, 0);
            return g;
        }

        /// <summary>
        /// A line chart of one series with min/max scaling and evenly spaced points.
        /// <paramref name="fmt"/> formats the y labels; <paramref name="labels"/> holds one
        /// x label per point, thinned to what fits.
        /// </summary>
        public static FrameworkElement Line(IList<double> values, double width, double height,
                                            string color = Ui.Acc, Func<double, string> fmt = null,
                                            IList<string> labels = null)
        {
            var c = new Canvas { Width = width, Height = height, ClipToBounds = false };
            if (fmt == null) fmt = v => Math.Round(v).ToString();

            if (values == null || values.Count == 0)
            {
                var none = Ui.T("No results yet: play a round to see your progress here.", 12.5, Ui.Faint);
                Canvas.SetTop(none, height / 2 - 10);
                c.Children.Add(none);
                return c;
            }

            double padL = 44, padB = labels != null ? 20 : 6, padT = 10;
            double min = values.Min(), max = values.Max();
            // A flat series would give a zero span and a division by zero in Y; it is widened by 1
            // either side, not going below 0. E.g. all 50 gives 49..51.
            if (Math.Abs(max - min) < 1e-9) { max += 1; min = Math.Max(0, min - 1); }
            // 8% padding each side: range 0..100 becomes -8..108, keeping the top and bottom
            // points off the edges.
            double span0 = max - min; min -= span0 * 0.08; max += span0 * 0.08;          // breathing room
            double w = width - padL, h = height - padB - padT;

            // A single point is centred, since i / (Count - 1) would divide by zero.
            Func<int, double> X = i => padL + (values.Count == 1 ? w / 2 : i * w / (values.Count - 1));
            // Canvas y grows downward, so min maps to the bottom (padT + h) and max to padT.
            Func<double, double> Y = v => padT + h - (v - min) / (max - min) * h;

            // Grid lines + y labels.
            for (int g = 0; g <= 3; g++)
            {
                // Four gridlines at 0, 1/3, 2/3 and 3/3 of the padded range.
                double v = min + (max - min) * g / 3.0, y = Y(v);
                c.Children.Add(new Line { X1 = padL, X2 = width, Y1 = y, Y2 = y, Stroke = Ui.B("#141A2A"), StrokeThickness = 1 });
                var t = new TextBlock { Text = fmt(v), FontFamily = Ui.Mono, FontSize = 9.5, Foreground = Ui.B(Ui.Faint),
                    Width = padL - 8, TextAlignment = TextAlignment.Right };
                Canvas.SetLeft(t, 0); Canvas.SetTop(t, y - 7);
                c.Children.Add(t);
            }

            // Ui.P turns the colour string into a form ColorConverter accepts; the parsed colour
            // also feeds the gradient alpha values.
            var col = (Color)ColorConverter.ConvertFromString(Ui.P(color));
            var pl = new Polyline { Stroke = new SolidColorBrush(col), StrokeThickness = 2.2,
                StrokeLineJoin = PenLineJoin.Round, Effect = Ui.Glow(color, 10, 0.5) };
            var fillPts = new Polygon { Fill = new LinearGradientBrush(
                Color.FromArgb(70, col.R, col.G, col.B), Color.FromArgb(0, col.R, col.G, col.B), 90) };
            // The fill polygon is closed by dropping to the baseline at the first and last x.
            fillPts.Points.Add(new Point(X(0), padT + h));
            for (int i = 0; i < values.Count; i++)
            {
                var p = new Point(X(i), Y(values[i]));
                pl.Points.Add(p); fillPts.Points.Add(p);
            }
            fillPts.Points.Add(new Point(X(values.Count - 1), padT + h));
            c.Children.Add(fillPts);
            c.Children.Add(pl);

            // Dots on a modest series only, and always on the best and the latest point.
            int best = values.IndexOf(values.Max());
            for (int i = 0; i < values.Count; i++)
            {
                // Past 40 points only the best and the latest get a dot, so dense series stay
                // readable.
                if (values.Count > 40 && i != best && i != values.Count - 1) continue;
                double r = i == best ? 5 : 3.2;
                var dot = new Ellipse { Width = r * 2, Height = r * 2, Fill = i == best ? Ui.B("#FFFFFF") : new SolidColorBrush(col),
                    Stroke = new SolidColorBrush(col), StrokeThickness = i == best ? 2 : 0,
                    ToolTip = fmt(values[i]) + (labels != null && i < labels.Count ? "  ·  " + labels[i] : "") };
                Canvas.SetLeft(dot, X(i) - r); Canvas.SetTop(dot, Y(values[i]) - r);
                c.Children.Add(dot);
            }

            // X labels are drawn only when there is exactly one per value; otherwise only tooltips
            // use them.
            if (labels != null && labels.Count == values.Count)
            {
                // Roughly six labels: 30 values give step 5, fewer than 12 give step 1 or more
                // labels.
                int step = Math.Max(1, values.Count / 6);
                for (int i = 0; i < values.Count; i += step)
                {
                    var t = new TextBlock { Text = labels[i], FontFamily = Ui.Mono, FontSize = 9.5, Foreground = Ui.B(Ui.Faint) };
                    Canvas.SetLeft(t, X(i) - 14); Canvas.SetTop(t, padT + h + 5);
                    c.Children.Add(t);
                }
            }
            return c;
        }

        /// <summary>
        /// A horizontal bar for a named item against a fixed maximum. The fill takes its
        /// width from the track's actual width whenever the track is laid out.
        /// </summary>
        public static FrameworkElement Bar(string label, double fraction, string valueText, string color = Ui.Acc)
        {
            // Fraction is clamped to 0..1 so the fill never exceeds the track.
            fraction = Math.Max(0, Math.Min(1, fraction));
            var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
            var head = new DockPanel();
            var val = new TextBlock { Text = valueText, FontFamily = Ui.Mono, FontSize = 11, Foreground = Ui.B(color) };
            DockPanel.SetDock(val, Dock.Right);
            head.Children.Add(val);
            head.Children.Add(new TextBlock { Text = label, FontSize = 12.5, Foreground = Ui.B("#C9CEDD"), FontWeight = FontWeights.SemiBold });
            panel.Children.Add(head);
            var track = new Grid { Height = 6, Margin = new Thickness(0, 6, 0, 0) };
            track.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = Ui.B("#141A2A") });
            var fill = new Border { CornerRadius = new CornerRadius(3), Background = Ui.B(color),
                HorizontalAlignment = HorizontalAlignment.Left, Effect = Ui.Glow(color, 8, 0.6) };
            // Width is applied on every resize; a nonzero fraction keeps at least 6px so a small
            // value stays visible as a rounded cap.
            track.SizeChanged += (s, e) => fill.Width = Math.Max(fraction > 0 ? 6 : 0, e.NewSize.Width * fraction);
            track.Children.Add(fill);
            panel.Children.Add(track);
            return panel;
        }

        /// <summary>
        /// A circular gauge: a faint track with a coloured arc of <paramref name="fraction"/>
        /// and big centred text.
        /// </summary>
        public static FrameworkElement Ring(double fraction, string center, string sub, double size = 150,
                                            string color = Ui.Acc)
        {
            // Capped below 1 because an arc whose end equals its start draws nothing; 0.9999 gives
            // a nearly full ring.
            fraction = Math.Max(0, Math.Min(0.9999, fraction));
            var g = new Grid { Width = size, Height = size };
            // The radius runs to the stroke centre so the stroke stays inside size.
            double stroke = size * 0.075, r = (size - stroke) / 2;
            g.Children.Add(new Ellipse { Stroke = Ui.B("#141A2A"), StrokeThickness = stroke });
            if (fraction > 0)
            {
                var arc = new Path { Stroke = Ui.B(color), StrokeThickness = stroke,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    Effect = Ui.Glow(color, 14, 0.6) };
                double ang = fraction * Math.PI * 2;
                var start = new Point(size / 2, stroke / 2);
                // Angle measured clockwise from 12 o'clock: 0.25 gives the 3 o'clock point.
                var end = new Point(size / 2 + r * Math.Sin(ang), size / 2 - r * Math.Cos(ang));
                var fig = new PathFigure { StartPoint = start, IsClosed = false };
                // Past half a turn the large-arc flag must be set or WPF takes the short way
                // round.
                fig.Segments.Add(new ArcSegment(end, new Size(r, r), 0, fraction > 0.5,
                    SweepDirection.Clockwise, true));
                var geo = new PathGeometry();
                geo.Figures.Add(fig);
                arc.Data = geo;
                g.Children.Add(arc);
            }
            var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            inner.Children.Add(new TextBlock { Text = center, FontFamily = Ui.Display, FontWeight = FontWeights.Bold,
                FontSize = size * 0.22, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center });
            if (sub != null)
                inner.Children.Add(new TextBlock { Text = sub, FontFamily = Ui.Mono, FontSize = 10,
                    Foreground = Ui.B(Ui.Faint2), HorizontalAlignment = HorizontalAlignment.Center });
            g.Children.Add(inner);
            return g;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Windows.Threading;

namespace Cyletix.Kit
{
    /// <summary>The navigation shell: left navigation, page area, status, dialogs and toasts.</summary>
    public sealed class Shell : Grid
    {
        /// <summary>The shell on screen; every new shell takes over, so a rebuilt one is the one pages talk to.</summary>
        public static Shell Current;
        /// <summary>Tighter navigation rows; read when a shell is built.</summary>
        public static bool CompactNav;
        /// <summary>Strength of the glows the shell draws; 0 draws none.</summary>
        public static double GlowStrength = 1;
        public Action StatusClick;
        public string Page { get; private set; }
        public bool DialogOpen { get; private set; }

        readonly List<PageDef> pages;
        readonly Dictionary<string, Button> nav = new Dictionary<string, Button>();
        readonly ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(36, 0, 36, 36) };
        readonly TextBlock status = new TextBlock { FontFamily = Ui.Mono, FontSize = 10.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        readonly Ellipse dot = new Ellipse { Width = 7, Height = 7, Margin = new Thickness(0, 0, 9, 0), VerticalAlignment = VerticalAlignment.Center };
        readonly Border statusBox, card;
        readonly Grid layer = new Grid { Background = Ui.B("#B8030408"), Visibility = Visibility.Collapsed };
        readonly Decorator body = new Decorator();
        readonly Button close;
        readonly StackPanel toasts = new StackPanel { HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 24, 24) };

        public Shell(Window w, string brand, List<PageDef> pages, string start)
        {
            this.pages = pages;
            Current = this;
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(CompactNav ? 224 : 256) });
            ColumnDefinitions.Add(new ColumnDefinition());

            // The logo sits in the 48 px caption band, so it drags the window like the rest of the top.
            var logo = new StackPanel { Orientation = Orientation.Horizontal, Height = 48, Margin = new Thickness(22, 6, 0, 6) };
            var mark = Host.LogoIcon == "cyletix" ? Ui.CyletixMark(28) : Ui.Icon(Host.LogoIcon, 24, Ui.Acc);
            mark.Effect = Glow(Ui.Acc, 14);
            mark.Margin = new Thickness(0, 0, 12, 0);
            logo.Children.Add(mark);
            var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            names.Children.Add(new TextBlock { Text = Host.Name.ToUpperInvariant(), FontFamily = Ui.Display, FontWeight = FontWeights.Bold, FontSize = 16, Foreground = Ui.B(Ui.Text) });
            names.Children.Add(new TextBlock { Text = brand, FontFamily = Ui.Mono, FontSize = 9.5, Foreground = Ui.B(Ui.Acc) });
            logo.Children.Add(names);

            var list = new StackPanel { Margin = new Thickness(12, 4, 12, 12) };
            foreach (var p in pages)
            {
                if (p.Section != null)
                    list.Children.Add(new TextBlock { Text = p.Section.ToUpperInvariant(), FontFamily = Ui.Mono, FontSize = 10, Foreground = Ui.B(Ui.Faint), Margin = new Thickness(12, CompactNav ? 12 : 18, 0, 6) });
                var row = new DockPanel();
                // A locked page still opens: its page explains the lock and how to lift it.
                if (p.Locked) { var l = Ui.Icon("lock", 12, Ui.Faint); DockPanel.SetDock(l, Dock.Right); row.Children.Add(l); }
                var ic = Ui.Icon(p.Icon, 16, p.IconColor);
                ic.Margin = new Thickness(0, 0, 12, 0);
                row.Children.Add(ic);
                row.Children.Add(new TextBlock { Text = p.Title, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                var b = new Button { Content = row, Style = Ui.Style("Nav"), Height = CompactNav ? 34 : 40, Margin = new Thickness(0, 1, 0, 1) };
                b.Click += (s, e) => Go(p.Key);
                nav[p.Key] = b;
                list.Children.Add(b);
            }

            var statusRow = new DockPanel();
            statusRow.Children.Add(dot);
            statusRow.Children.Add(status);
            statusBox = new Border { Child = statusRow, Margin = new Thickness(12), Padding = new Thickness(14, 10, 14, 10), CornerRadius = new CornerRadius(8), Background = Ui.B("#990F1320"), BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand };
            statusBox.MouseLeftButtonUp += (s, e) => { if (StatusClick != null) Ui.Safe(StatusClick); };

            var side = new DockPanel();
            DockPanel.SetDock(logo, Dock.Top); side.Children.Add(logo);
            DockPanel.SetDock(statusBox, Dock.Bottom); side.Children.Add(statusBox);
            side.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            Children.Add(new Border { Child = side, Background = Ui.B("#0A0D16"), BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(0, 0, 1, 0) });

            // The page starts below the caption band, where clicks would otherwise drag the window.
            var main = new Grid();
            main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
            main.RowDefinitions.Add(new RowDefinition());
            Grid.SetRow(scroll, 1); main.Children.Add(scroll);
            Grid.SetColumn(main, 1); Children.Add(main);

            // One modal card over the dimmed window; the dim layer takes the clicks meant for the page.
            close = Ui.IconBtn("x", "Close", CloseDialog);
            close.HorizontalAlignment = HorizontalAlignment.Right; close.VerticalAlignment = VerticalAlignment.Top;
            close.Margin = new Thickness(0, -14, -14, 0);
            var inner = new Grid();
            inner.Children.Add(body);
            inner.Children.Add(close);
            card = new Border { Child = inner, Background = Ui.B("#F2111526"), BorderBrush = Ui.Res("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16), Padding = new Thickness(26), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Focusable = true, FocusVisualStyle = null };
            layer.Children.Add(card);
            Grid.SetColumnSpan(layer, 2); Children.Add(layer);
            Grid.SetColumnSpan(toasts, 2); Children.Add(toasts);
            // Only the shell on screen takes Escape; a shell replaced by Pages.Rebuild stays attached to the window.
            w.PreviewKeyDown += (s, e) => { if (Current == this && e.Key == Key.Escape && DialogOpen && close.Visibility == Visibility.Visible) { CloseDialog(); e.Handled = true; } };

            // Caption buttons come last so they stay usable over an open dialog; WindowChrome only
            // passes clicks in the caption band to elements marked hit-testable.
            var caption = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 8, 10, 0) };
            var max = Ui.IconBtn("max", "Maximize", () => w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
            Action maxIcon = () => { bool m = w.WindowState == WindowState.Maximized; max.Content = Ui.Icon(m ? "unmax" : "max", 15); max.ToolTip = m ? "Restore" : "Maximize"; };
            // A maximized window reaches past the screen by its 7 px frame, so the shell keeps that margin itself.
            Action fit = () => { maxIcon(); Margin = new Thickness(w.WindowState == WindowState.Maximized ? 7 : 0); };
            fit();
            w.StateChanged += (s, e) => fit();
            foreach (var b in new[] { Ui.IconBtn("min", "Minimize", () => w.WindowState = WindowState.Minimized), max, Ui.IconBtn("x", "Close", w.Close, true) })
            {
                WindowChrome.SetIsHitTestVisibleInChrome(b, true);
                caption.Children.Add(b);
            }
            Grid.SetColumn(caption, 1); Children.Add(caption);

            Go(start);
        }

        static Effect Glow(string color, double blur) => GlowStrength > 0 ? Ui.Glow(color, blur, 0.6 * GlowStrength) : null;

        /// <summary>Builds the page for key and marks it in the navigation.</summary>
        public void Go(string key)
        {
            // Building the same page again keeps the scroll position, so an apply near the bottom does not jump to the top.
            bool same = key == Page;
            double y = same ? scroll.VerticalOffset : 0;
            Page = key;
            foreach (var kv in nav) kv.Value.Tag = kv.Key == key ? "on" : null;
            FrameworkElement content;
            try { content = pages.Find(p => p.Key == key).Build(this); }
            catch (Exception ex)
            {
                // A failing page is logged and explained in its place; the rest of the window keeps working.
                Host.Log(ex);
                var sp = new StackPanel();
                sp.Children.Add(Ui.Title("This page could not open", 17));
                var m = Ui.T(ex.Message, 13, Ui.Muted); m.Margin = new Thickness(0, 10, 0, 0);
                sp.Children.Add(m);
                var n = Ui.T("The details are in app.log in the data folder (" + Host.DataDir + ").", 12, Ui.Faint); n.Margin = new Thickness(0, 8, 0, 0);
                sp.Children.Add(n);
                content = Ui.Card(sp);
                content.Margin = new Thickness(0, 6, 0, 0);
            }
            scroll.Content = content;
            scroll.ScrollToVerticalOffset(y);
            if (!same) Ui.FadeIn(content);
        }

        /// <summary>Builds the current page again, e.g. after a change it shows.</summary>
        public void Reload() => Go(Page);

        /// <summary>The status line under the navigation (the plan); a click runs StatusClick.</summary>
        public void SetStatus(string text, string color, string tip = null)
        {
            status.Text = text;
            status.Foreground = dot.Fill = Ui.B(color);
            dot.Effect = Glow(color, 8);
            statusBox.ToolTip = tip;
        }

        /// <summary>
        /// Shows content as the one modal card, replacing any card already open. A closable card has
        /// a close button and closes on Escape; Busy opens one that is not.
        /// </summary>
        public void ShowDialog(UIElement content, double width = 460, bool closable = true)
        {
            body.Child = content;
            card.Width = width;
            close.Visibility = closable ? Visibility.Visible : Visibility.Collapsed;
            layer.Visibility = Visibility.Visible;
            DialogOpen = true;
            Ui.FadeIn(card);
            // Focus moves into the card, so Enter cannot press the page button that opened it; a
            // field the content focuses itself keeps the focus.
            Dispatcher.BeginInvoke((Action)(() => { if (DialogOpen && !card.IsKeyboardFocusWithin) card.Focus(); }), DispatcherPriority.Input);
        }

        public void CloseDialog()
        {
            layer.Visibility = Visibility.Collapsed;
            body.Child = null;
            DialogOpen = false;
        }

        /// <summary>A short message at the bottom right that goes away by itself; errors in the red accent.</summary>
        public void ShowToast(string message, bool error)
        {
            var row = new DockPanel();
            var ic = Ui.Icon(error ? "warning" : "check", 16, error ? Ui.Acc : Ui.Good);
            ic.Margin = new Thickness(0, 1, 10, 0); ic.VerticalAlignment = VerticalAlignment.Top;
            row.Children.Add(ic);
            row.Children.Add(Ui.T(message, 12.5, error ? Ui.Bad : Ui.Text));
            var t = new Border { Child = row, MaxWidth = 380, Margin = new Thickness(0, 10, 0, 0), Padding = new Thickness(16, 12, 16, 12), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1), Background = Ui.B(error ? "#E61A0E18" : "#F00B0E18"), BorderBrush = Ui.B(error ? "#7A1A2C" : "#1C2236") };
            toasts.Children.Add(t);
            Ui.FadeIn(t);
            // Errors stay longer, since they usually say what to do next.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(error ? 7 : 4) };
            timer.Tick += (s, e) => { timer.Stop(); toasts.Children.Remove(t); };
            timer.Start();
        }
    }
}

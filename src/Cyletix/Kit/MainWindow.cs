/*
 * Hosts the app's Shell in a borderless, resizable window drawn with WindowChrome, with title,
 * icon and background taken from Host and the theme; CanClose can veto closing, and once closed
 * the window ends the application.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Shell;

namespace Cyletix.Kit
{
    // Borderless window: WindowChrome caption and resize border, themed bg, app icon, margin while maximized
    public sealed class MainWindow : Window
    {
        public Func<bool> CanClose;                // false = veto close (e.g. a task is still running)
        public MainWindow(Func<Window, Shell> makeShell)
        {
            Title = Host.Name; Width = 1240; Height = 800; MinWidth = 1060; MinHeight = 680;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.CanResize; Background = Ui.Res("Bg");
            UseLayoutRounding = true;
            // With no system frame, the top 48 pixels act as the draggable caption and a 6-pixel
            // edge resizes the window.
            WindowChrome.SetWindowChrome(this, new WindowChrome { CaptionHeight = 48, ResizeBorderThickness = new Thickness(6), GlassFrameThickness = new Thickness(0), CornerRadius = new CornerRadius(0), UseAeroCaptionButtons = false });
            var icon = Host.AppIcon();
            if (icon != null) Icon = icon;
            Shell shell = makeShell(this);
            Content = shell;
            StateChanged += (s, e) => shell.Margin = WindowState == WindowState.Maximized ? new Thickness(7) : new Thickness(0);
        }
        protected override void OnClosing(CancelEventArgs e) { if (CanClose != null && !CanClose()) { e.Cancel = true; return; } base.OnClosing(e); }
        /// <summary>
        /// Closing this window shuts down the whole application.
        /// </summary>
        protected override void OnClosed(EventArgs e) { base.OnClosed(e); Application.Current.Shutdown(); }
    }
}

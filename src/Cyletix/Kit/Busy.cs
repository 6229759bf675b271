using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Cyletix.Kit
{
    /// <summary>
    /// Runs work off the UI thread while showing a modal "please wait" card, then hands
    /// the result back on the UI thread, and reports a failure the same way instead of
    /// letting an exception escape the thread.
    ///
    /// An exception on the worker is caught, logged, and shown. A guard makes a second job
    /// a refusal rather than an overlap.
    /// </summary>
    public static class Busy
    {
        public static bool Running { get; private set; }

        public static void Run<T>(string title, Func<Action<string>, T> work, Action<T> done,
                                  Action<Exception> failed = null)
        {
            // Running is only read and set on the UI thread, so Run must be called from it; a
            // second call while busy is refused with a toast.
            if (Running) { Host.Toast("Please wait until the current job is finished.", true); return; }
            Running = true;

            var body = new System.Windows.Controls.StackPanel();
            var head = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            head.Children.Add(Spinner());
            head.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = title.ToUpperInvariant(), FontFamily = Ui.Display, FontWeight = FontWeights.Bold,
                FontSize = 16, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(14, 0, 0, 0)
            });
            body.Children.Add(head);
            var status = Ui.T("Starting...", 13, "#A8AFC4");
            status.Margin = new Thickness(0, 14, 0, 0);
            status.LineHeight = 19;
            body.Children.Add(status);
            var note = Ui.T("You can keep using your PC while this runs. Do not turn it off.", 11.5, Ui.Faint);
            note.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(note);

            Shell.Current.ShowDialog(body, 470, false);

            // The worker calls progress off the UI thread, so the text update is marshalled
            // through Host.OnUi.
            Action<string> progress = msg => Host.OnUi(() => { status.Text = msg; });

            var t = new Thread(() =>
            {
                T result = default(T);
                Exception err = null;
                try { result = work(progress); }
                catch (Exception ex) { err = ex; Host.Log(ex); }
                Host.OnUi(() =>
                {
                    // Cleared before the callbacks, so done or failed may start another Run.
                    Running = false;
                    Shell.Current.CloseDialog();
                    if (err == null) { if (done != null) done(result); return; }
                    if (failed != null) { failed(err); return; }
                    // Shows the innermost exception's message, which is usually the specific cause
                    // rather than a wrapper.
                    Dialogs.Confirm("That did not work", Inner(err).Message, "OK", false, () => { });
                });
            });
            // A background thread does not keep the process alive on exit, so the job is abandoned
            // if the app closes.
            t.IsBackground = true; t.Start();
        }

        static Exception Inner(Exception e)
        {
            while (e.InnerException != null) e = e.InnerException;
            return e;
        }

        static FrameworkElement Spinner()
        {
            var path = new Path
            {
                Width = 26, Height = 26, Stroke = Ui.B(Ui.Acc), StrokeThickness = 3,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M13,2 A11,11 0 1 1 2,13"),
                Effect = Ui.Glow(Ui.Acc, 10, 0.7)
            };
            // Rotates about 13,13, the centre of the 26x26 arc.
            var rot = new RotateTransform(0, 13, 13);
            path.RenderTransform = rot;
            if (!Ui.NoAnimations)
                rot.BeginAnimation(RotateTransform.AngleProperty,
                    new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
                    { RepeatBehavior = RepeatBehavior.Forever });
            return path;
        }
    }
}

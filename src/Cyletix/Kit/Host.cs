/*
 * Boots a Cyletix WPF app and supplies the helpers the rest of the kit calls afterwards. Start
 * must run once, after Name and Id are set and before any window opens. It claims a per-session
 * mutex named from Id; if another process already holds it, Start signals that process to show
 * itself and returns false. Otherwise it installs crash handlers, merges the theme dictionary into
 * the app resources and extracts the display fonts. Toast and OnUi marshal work onto the
 * application dispatcher, Log appends to app.log under DataDir, and SavePng renders an element
 * offscreen for render mode.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media.Imaging;

namespace Cyletix.Kit
{
    // Shared startup for Cyletix apps: single-instance handling (incl. focus-from-a-second-launch), the
    // themed ResourceDictionary, embedded display fonts, app icon and crash logging. render mode skips the
    // instance mutex and logging so the app can render its own window to a png for preview.
    public static class Host
    {
        /// <summary>
        /// These are mutable defaults; Id feeds DataDir and the mutex and event names, so it must
        /// be set before Start or Log runs.
        /// </summary>
        public static string Name = "Cyletix";
        public static string Id = "Cyletix";                  // data folder + mutex/show-event prefix
        public static string Version = "1.0.0";
        /// <summary>
        /// Icons.Get falls back to the info icon for any name missing from its table.
        /// </summary>
        public static string LogoIcon = "bolt";
        public static bool RenderMode;
        /// <summary>
        /// Held in a static field for the process lifetime, so the owned mutex is not collected and
        /// released while the first instance runs.
        /// </summary>
        static Mutex instance;
        public static string DataDir
        {
            get
            {
                string a = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                // Falls back to the temp folder when no roaming profile path is available; for
                // example, Id "Cyletix" gives a folder named Cyletix under that root.
                return Path.Combine(string.IsNullOrEmpty(a) ? Path.GetTempPath() : a, Id);
            }
        }
        // returns false when another instance holds the mutex (it is told to show itself) — caller should bail out
        public static bool Start(Application app, bool render, Action showExisting)
        {
            RenderMode = render;
            if (!render)
            {
                bool created;
                // With initiallyOwned true, the first process owns the mutex, and "Local\" scopes
                // the name to the current login session.
                instance = new Mutex(true, "Local\\" + Id + ".Instance", out created);
                if (!created)
                {
                    // Wakes the first instance; any failure, such as its event not existing yet,
                    // is ignored, and this launch still reports false.
                    try { EventWaitHandle.OpenExisting("Local\\" + Id + ".Show").Set(); } catch { }
                    return false;
                }
                // Auto-reset, so each Set releases exactly one WaitOne and the loop shows the
                // window once per second launch; the thread is background so it never blocks exit,
                // and showExisting runs on the UI thread.
                var signal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\" + Id + ".Show");
                new Thread(() => { while (signal.WaitOne()) app.Dispatcher.BeginInvoke(showExisting); }) { IsBackground = true }.Start();
            }
            // Marking the exception handled keeps the app running after a UI-thread exception, and
            // the user only sees a toast.
            app.DispatcherUnhandledException += (s, e) => { Log(e.Exception); Toast("Something went wrong: " + e.Exception.Message, true); e.Handled = true; };
            // Exceptions from other threads can't be cancelled here, only logged; a non-Exception
            // object arrives as null, and Log(Exception) ignores null.
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log(e.ExceptionObject as Exception);
            using (Stream stream = typeof(Host).Assembly.GetManifestResourceStream("Cyletix.Theme.xaml"))
            {
                if (Ui.Palette == null) app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Load(stream));
                else
                {
                    string text;
                    using (var reader = new StreamReader(stream)) text = reader.ReadToEnd();
                    // The 8-digit alternative is listed first so that #AARRGGBB is replaced whole
                    // rather than as a 6-digit match plus two stray digits; each match is passed
                    // through Ui.P.
                    text = System.Text.RegularExpressions.Regex.Replace(text, "#[0-9A-Fa-f]{8}|#[0-9A-Fa-f]{6}", m => Ui.P(m.Value));
                    app.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse(text));
                }
            }
            LoadFonts();
            return true;
        }
        public static string DisplayFontFile;

        static void LoadFonts()
        {
            try
            {
                // Fonts go to a LocalAppData folder shared by every Cyletix app, not to the
                // per-app DataDir.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CyletixSuite", "fonts");
                Directory.CreateDirectory(dir);
                var asm = typeof(Host).Assembly;
                string[] styles = { "Medium", "Bold", "Black" };
                foreach (string style in styles)
                {
                    string file = Path.Combine(dir, "CyletixDisplay-" + style + ".ttf");
                    using (Stream s = asm.GetManifestResourceStream("Cyletix.Fonts.CyletixDisplay-" + style + ".ttf"))
                    {
                        // A missing resource ends extraction early and leaves Ui.Display as it
                        // was.
                        if (s == null) return;
                        // A file that exists with the same byte length counts as already
                        // extracted, so relaunches skip rewriting it.
                        if (File.Exists(file) && new FileInfo(file).Length == s.Length) continue;
                        using (FileStream fso = File.Create(file)) s.CopyTo(fso);
                    }
                }
                // Family reference points at the font folder URI; Bahnschrift and Segoe UI are
                // fallbacks when Cyletix Display cannot be resolved.
                Ui.Display = new System.Windows.Media.FontFamily(new Uri(dir + Path.DirectorySeparatorChar).AbsoluteUri + "#Cyletix Display, Bahnschrift, Segoe UI");
                DisplayFontFile = Path.Combine(dir, "CyletixDisplay-Bold.ttf");
            }
            catch { }
        }
        public static void Toast(string message, bool error = false)
        {
            Application a = Application.Current; if (a == null) return;
            // Called off the UI thread, it re-queues itself on the dispatcher; with no application
            // or no Shell.Current, the message is dropped.
            if (!a.Dispatcher.CheckAccess()) { a.Dispatcher.BeginInvoke((Action)(() => Toast(message, error))); return; }
            if (Shell.Current != null) Shell.Current.ShowToast(message, error);
        }
        public static void OnUi(Action a)
        {
            Application app = Application.Current; if (app == null) return;
            // Runs inline when already on the UI thread and is queued otherwise; either way the
            // action goes through Ui.Safe.
            if (app.Dispatcher.CheckAccess()) Ui.Safe(a); else app.Dispatcher.BeginInvoke((Action)(() => Ui.Safe(a)));
        }
        public static void Log(Exception e) { if (e != null) Log(e.ToString()); }
        public static void Log(string text)
        {
            if (RenderMode) return;
            try
            {
                Directory.CreateDirectory(DataDir);
                // Each entry is one line prefixed with a local timestamp in yyyy-MM-dd HH:mm:ss
                // form; write failures are swallowed so that logging never throws.
                File.AppendAllText(Path.Combine(DataDir, "app.log"), string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}\r\n", DateTime.Now, text));
            }
            catch { }
        }
        public static BitmapFrame AppIcon()
        {
            try
            {
                // Reads from the entry assembly, so each app supplies its own icon resource; any
                // failure, including a missing resource, yields null.
                using (Stream s = System.Reflection.Assembly.GetEntryAssembly().GetManifestResourceStream("Cyletix.app.ico"))
                {
                    // The icon is copied into a MemoryStream that outlives the using block,
                    // because the frame may still read its source after the resource stream is
                    // disposed.
                    var ms = new MemoryStream(); s.CopyTo(ms); ms.Position = 0;
                    return BitmapFrame.Create(ms);
                }
            }
            catch { return null; }
        }
        public static void SavePng(FrameworkElement el, string file)
        {
            // Width and Height must be set explicitly, because the element is measured and
            // arranged at exactly that size.
            int w = (int)el.Width, h = (int)el.Height;
            el.Measure(new Size(w, h)); el.Arrange(new Rect(0, 0, w, h)); el.UpdateLayout();
            // Pumps the dispatcher, first until idle and then for about 600 ms in 15 ms steps, so
            // that queued binding, loading and layout work finishes before capture.
            System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var end = DateTime.Now.AddMilliseconds(600);
            while (DateTime.Now < end) { System.Windows.Threading.Dispatcher.CurrentDispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background); Thread.Sleep(15); }
            el.UpdateLayout();
            // At 96 DPI the bitmap is w×h pixels; for example, a 1240×800 window gives a 1240×800
            // png.
            var rtb = new RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            rtb.Render(el);
            var png = new PngBitmapEncoder(); png.Frames.Add(BitmapFrame.Create(rtb));
            using (var fso = File.Create(file)) png.Save(fso);
            Console.WriteLine("saved " + file);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Cyletix.Kit
{
    /// <summary>The navigation shell: left navigation, page area, status, dialogs and toasts.</summary>
    public sealed class Shell : Grid
    {
        public static Shell Current;
        public static bool CompactNav;
        public static double GlowStrength = 1;
        public Action StatusClick;
        public string Page { get; private set; }
        public bool DialogOpen { get; private set; }

        public Shell(Window w, string brand, List<PageDef> pages, string start) { throw new NotImplementedException("issue 3: the navigation shell"); }
        public void Go(string key) { throw new NotImplementedException("issue 3: the navigation shell"); }
        public void Reload() { throw new NotImplementedException("issue 3: the navigation shell"); }
        public void SetStatus(string text, string color, string tip = null) { throw new NotImplementedException("issue 3: the navigation shell"); }
        public void ShowDialog(UIElement content, double width = 460, bool closable = true) { throw new NotImplementedException("issue 3: the navigation shell"); }
        public void CloseDialog() { throw new NotImplementedException("issue 3: the navigation shell"); }
        public void ShowToast(string message, bool error) { throw new NotImplementedException("issue 3: the navigation shell"); }
    }
}

/*
 * Describes one navigable page: its key, title and icon, plus a Build callback that creates its
 * content for a given Shell.
 */
using System;
using System.Windows;

namespace Cyletix.Kit
{
    public sealed class PageDef
    {
        public string Key, Title, Icon;
        public Func<Shell, FrameworkElement> Build;
        public bool Locked;
        public string Section;
        public string IconColor;
        public PageDef(string key, string title, string icon, Func<Shell, FrameworkElement> build) { Key = key; Title = title; Icon = icon; Build = build; }
    }
}

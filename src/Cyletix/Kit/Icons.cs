/*
 * Builds small line-art icons from a fixed table of WPF path-markup strings, so callers get a
 * scalable vector element by name instead of an image file. Every path is written in a 24×24
 * coordinate space. Get parses the chosen string into a stroked, unfilled Path, places it on a
 * 24×24 Canvas and wraps that in a Viewbox sized to the requested edge. The colour comes either
 * from the caller or, through a binding, from the Foreground of the enclosing control, so icons
 * inside controls follow their text colour.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Cyletix.Kit
{
    public static class Icons
    {
        /// <summary>
        /// Keys use the default case-sensitive comparer, so "Home" misses "home". Values use the
        /// path-markup commands M, L, H, V, C, A and Z, and Get draws only strokes, so closed
        /// figures appear as outlines. Very short segments, such as V17.4 after M12,17 in warning,
        /// render as dots because of the round caps set in Get.
        /// </summary>
        static readonly Dictionary<string, string> Paths = new Dictionary<string, string>
        {
            { "dashboard", "M4,4 H10 V10 H4 Z M14,4 H20 V10 H14 Z M4,14 H10 V20 H4 Z M14,14 H20 V20 H14 Z" },
            { "tiles", "M3.5,3.5 H20.5 V20.5 H3.5 Z M9.2,3.5 V20.5 M14.8,3.5 V20.5 M3.5,9.2 H20.5 M3.5,14.8 H20.5" },
            { "builder", "M9,6 H20 M9,12 H20 M9,18 H20 M4,6 H5 M4,12 H5 M4,18 H5" },
            { "profiles", "M12,3 L21,7.5 L12,12 L3,7.5 Z M3,12 L12,16.5 L21,12 M3,16.5 L12,21 L21,16.5" },
            { "presets", "M12,2.5 L20.5,7 V17 L12,21.5 L3.5,17 V7 Z M3.5,7 L12,11.5 L20.5,7 M12,11.5 V21.5" },
            { "settings", "M4,6 H13 M17,6 H20 M4,12 H6 M10,12 H20 M4,18 H11 M15,18 H20 M13,4 V8 H17 V4 Z M6,10 V14 H10 V10 Z M11,16 V20 H15 V16 Z" },
            { "keyboard", "M2.5,6 H21.5 V18 H2.5 Z M6,10 H6.5 M10,10 H10.5 M14,10 H14.5 M18,10 H18.5 M7,14 H17" },
            { "mouse", "M12,2.5 C8,2.5 6,5 6,9 V15 C6,19 8.5,21.5 12,21.5 C15.5,21.5 18,19 18,15 V9 C18,5 16,2.5 12,2.5 Z M12,6.5 V10" },
            { "drag", "M5,5 L18,18 M18,9.5 V18 H9.5 M3.5,3.5 H5.5 V5.5 H3.5 Z" },
            { "edit", "M4,20 L4.6,16 L16,4.6 L19.4,8 L8,19.4 Z M13.6,7 L17,10.4" },
            { "plus", "M12,5 V19 M5,12 H19" },
            { "trash", "M4,7 H20 M9,7 V4 H15 V7 M6,7 L7,20 H17 L18,7 M10,11 V16 M14,11 V16" },
            { "copy", "M8,8 H20 V20 H8 Z M16,8 V4 H4 V16 H8" },
            { "up", "M6,15 L12,9 L18,15" },
            { "down", "M6,9 L12,15 L18,9" },
            { "play", "M7,4.5 L19,12 L7,19.5 Z" },
            { "stop", "M6,6 H18 V18 H6 Z" },
            { "x", "M6,6 L18,18 M18,6 L6,18" },
            { "check", "M5,12.5 L10,17.5 L19,7" },
            { "warning", "M12,3.5 L21.5,20 H2.5 Z M12,10 V14 M12,17 V17.4" },
            { "search", "M10.5,17 A6.5,6.5 0 1 1 10.5,4 A6.5,6.5 0 1 1 10.5,17 Z M15.5,15.5 L20.5,20.5" },
            { "export", "M12,15 V4 M7,9 L12,4 L17,9 M4,15 V20 H20 V15" },
            { "import", "M12,4 V15 M7,10 L12,15 L17,10 M4,15 V20 H20 V15" },
            { "folder", "M3,6 V19 H21 V8 H11 L9,5.5 H3 Z" },
            { "restore", "M4,12 A8,8 0 1 0 6.3,6.3 M4,3.5 V8.5 H9" },
            { "power", "M12,3 V11 M7,6 A7.5,7.5 0 1 0 17,6" },
            { "clock", "M12,21 A9,9 0 1 1 12,3 A9,9 0 1 1 12,21 Z M12,7 V12 L15.5,14" },
            { "bolt", "M13,2.5 L4.5,13.5 H11.5 L10.5,21.5 L19.5,10 H12.5 Z" },
            { "arrow", "M5,12 H19 M13,6 L19,12 L13,18" },
            { "star", "M12,3 L14.7,8.6 L20.8,9.3 L16.3,13.5 L17.5,19.6 L12,16.6 L6.5,19.6 L7.7,13.5 L3.2,9.3 L9.3,8.6 Z" },
            { "save", "M5,4 H16 L20,8 V20 H4 V4 Z M8,4 V9 H15 V4 M7,20 V14 H17 V20" },
            { "min", "M6,12 H18" },
            { "max", "M6,6 H18 V18 H6 Z" },
            { "unmax", "M6,9 H15 V18 H6 Z M9,9 V6 H18 V15 H15" },
            { "wait", "M7,3 H17 M7,21 H17 M8,3 C8,8 16,9 16,12 C16,15 8,16 8,21 M16,3 C16,8 8,9 8,12 C8,15 16,16 16,21" },
            { "move", "M12,3 V21 M3,12 H21 M9,6 L12,3 L15,6 M9,18 L12,21 L15,18 M6,9 L3,12 L6,15 M18,9 L21,12 L18,15" },
            { "lock", "M6,11 H18 V20.5 H6 Z M8.5,11 V8 A3.5,3.5 0 0 1 15.5,8 V11 M12,14.5 V17" },
            { "key", "M8,16 A4,4 0 1 1 8,8 A4,4 0 1 1 8,16 Z M12,12 H21 M18,12 V15 M15.5,12 V14" },
            { "home", "M3.5,11 L12,4 L20.5,11 M6,9.5 V20 H18 V9.5 M10,20 V14 H14 V20" },
            { "target", "M12,21 A9,9 0 1 1 12,3 A9,9 0 1 1 12,21 Z M12,16.5 A4.5,4.5 0 1 1 12,7.5 A4.5,4.5 0 1 1 12,16.5 Z M12,12.6 V11.4" },
            { "crosshair", "M12,2.5 V8.5 M12,15.5 V21.5 M2.5,12 H8.5 M15.5,12 H21.5 M12,12.3 V11.7" },
            { "chart", "M4,4 V20 H20 M7.5,15.5 L11,11.5 L14,14 L19.5,7.5" },
            { "trophy", "M8,4 H16 V10 A4,4 0 0 1 8,10 Z M8,6 H4.5 V7.5 A3,3 0 0 0 8,10.5 M16,6 H19.5 V7.5 A3,3 0 0 1 16,10.5 M12,14 V17.5 M8.5,20.5 H15.5 L14.5,17.5 H9.5 Z" },
            { "flame", "M12,21.5 C8,21.5 5.5,18.5 5.5,15 C5.5,11 9,9 9.5,4.5 C12.5,6.5 13.5,9 13,11.5 C14.5,10.5 15.2,9.2 15.4,8 C17.5,10 18.5,12.5 18.5,15 C18.5,18.5 16,21.5 12,21.5 Z" },
            { "gpu", "M2.5,6.5 H21.5 V16.5 H2.5 Z M5.5,16.5 V19.5 M9,16.5 V19.5 M12.5,16.5 V19.5 M15.5,11.5 A2.5,2.5 0 1 1 15.5,11.49 M6,10 H10 M6,13 H10" },
            { "chip", "M6.5,6.5 H17.5 V17.5 H6.5 Z M9.5,9.5 H14.5 V14.5 H9.5 Z M9.5,3 V6.5 M14.5,3 V6.5 M9.5,17.5 V21 M14.5,17.5 V21 M3,9.5 H6.5 M3,14.5 H6.5 M17.5,9.5 H21 M17.5,14.5 H21" },
            { "refresh", "M19.5,12 A7.5,7.5 0 1 1 17.3,6.7 M19.5,3.5 V7.5 H15.5" },
            { "download", "M12,3.5 V15 M7,10 L12,15 L17,10 M4.5,19.5 H19.5" },
            { "shield", "M12,2.5 L20,5.5 V11.5 C20,16.5 16.5,20 12,21.5 C7.5,20 4,16.5 4,11.5 V5.5 Z M8.5,12 L11,14.5 L15.5,9.5" },
            { "list", "M8.5,6 H20 M8.5,12 H20 M8.5,18 H20 M4,6 H4.5 M4,12 H4.5 M4,18 H4.5" },
            { "broom", "M14,3 L10.5,12 M7,12 H14 L16,21 H5 Z M9,16 L8.5,21 M12,16 V21" },
            { "scan", "M4,8 V4 H8 M16,4 H20 V8 M20,16 V20 H16 M8,20 H4 V16 M4,12 H20" },
            { "pause", "M8,5 V19 M16,5 V19" },
            { "sound", "M4,9.5 H8 L13,5 V19 L8,14.5 H4 Z M16.5,9 C17.5,10 17.5,14 16.5,15 M19,6.5 C21.5,9 21.5,15 19,17.5" },
            { "eye", "M2.5,12 C5,7 8.5,5 12,5 C15.5,5 19,7 21.5,12 C19,17 15.5,19 12,19 C8.5,19 5,17 2.5,12 Z M12,15 A3,3 0 1 1 12,9 A3,3 0 1 1 12,15 Z" },
            { "device", "M3.5,5 H20.5 V16 H3.5 Z M9,20 H15 M12,16 V20" },
            { "wifi", "M3,9 C8,4.5 16,4.5 21,9 M6,12.5 C9.5,9.5 14.5,9.5 18,12.5 M9,16 C10.8,14.6 13.2,14.6 15,16 M12,19.5 V19.6" },
            { "speaker", "M6,3.5 H18 V20.5 H6 Z M12,17.5 A3,3 0 1 1 12,11.5 A3,3 0 1 1 12,17.5 Z M12,7 V7.1" },
            { "usb", "M12,2.5 V17 M9,5.5 L12,2.5 L15,5.5 M12,13 L7,10 V7.5 M12,11 L17,8.5 V6.5 M12,21.5 A2,2 0 1 1 12,17.5 A2,2 0 1 1 12,21.5 Z" },
            { "map", "M3,6 L9,3.5 L15,6 L21,3.5 V18 L15,20.5 L9,18 L3,20.5 Z M9,3.5 V18 M15,6 V20.5" },
            { "book", "M4,4.5 H10 A2,2 0 0 1 12,6.5 V20 A1.5,1.5 0 0 0 10.5,18.5 H4 Z M20,4.5 H14 A2,2 0 0 0 12,6.5 V20 A1.5,1.5 0 0 1 13.5,18.5 H20 Z" },
            { "users", "M9,11 A3.5,3.5 0 1 1 9,4 A3.5,3.5 0 1 1 9,11 Z M2.5,20 C2.5,15.5 5.5,13.5 9,13.5 C12.5,13.5 15.5,15.5 15.5,20 M16,4.3 A3.4,3.4 0 0 1 16,10.7 M18,13.8 C20.3,14.5 21.5,16.6 21.5,20" },
            { "info", "M12,21 A9,9 0 1 1 12,3 A9,9 0 1 1 12,21 Z M12,11 V16.5 M12,7.5 V7.9" },
            { "hand", "M8,12.5 V6 A1.5,1.5 0 0 1 11,6 V11 M11,10.5 V4.5 A1.5,1.5 0 0 1 14,4.5 V11 M14,10.5 V5.5 A1.5,1.5 0 0 1 17,5.5 V12 M17,10 A1.5,1.5 0 0 1 20,10 V14 C20,18.5 17.5,21 13.5,21 C10.5,21 8.7,19.6 7.2,17.2 L4.6,12.9 A1.5,1.5 0 0 1 7,11.3 L8,12.5" },
            { "checkbox", "M4.5,4.5 H19.5 V19.5 H4.5 Z M8.5,12 L11,14.5 L15.5,9.5" },
            { "forward", "M3.5,6.5 L11,12 L3.5,17.5 Z M12.5,6.5 L20,12 L12.5,17.5 Z" },
            { "wall", "M3.5,4.5 H20.5 V19.5 H3.5 Z M3.5,9.5 H20.5 M3.5,14.5 H20.5 M12,4.5 V9.5 M7.5,9.5 V14.5 M16.5,9.5 V14.5 M12,14.5 V19.5" },
            { "floor", "M2.5,15.5 L8,8.5 H21.5 L16,15.5 Z M2.5,15.5 V18 H16 V15.5 M16,18 L21.5,11 V8.5" },
            { "stair", "M3,20.5 V16.5 H7.5 V12.5 H12 V8.5 H16.5 V4.5 H21 M3,20.5 H21 V4.5" },
            { "roof", "M2.5,13.5 L12,4.5 L21.5,13.5 M5.5,10.7 V19.5 H18.5 V10.7" },
            { "scroll", "M12,2.5 C8,2.5 6,5 6,9 V15 C6,19 8.5,21.5 12,21.5 C15.5,21.5 18,19 18,15 V9 C18,5 16,2.5 12,2.5 Z M12,5.5 V9.5 M10,7 L12,5.2 L14,7 M10,8 L12,9.8 L14,8" },
            { "chevron", "M9,6 L15,12 L9,18" },
            { "cone", "M12,3.5 L17.8,18.5 H6.2 Z M4,20.5 H20 M8.6,12.5 H15.4" },
            { "gun", "M3,7.5 H21 V11.5 H12.5 L11,18.5 H6.5 L8,11.5 H3 Z M17,7.5 V5.5" },
            { "aim", "M12,21 A9,9 0 1 1 12,3 A9,9 0 1 1 12,21 Z M12,5.5 V9.5 M12,14.5 V18.5 M5.5,12 H9.5 M14.5,12 H18.5" },
            { "shoe", "M3,17.5 V8.5 H7 L9,11 L12,9.5 L14.5,12.5 C18,13 21,14.5 21,17.5 Z M3,20.5 H21 M9.5,14 L11,12.5 M12.5,15 L14,13.5" },
            { "chevrons", "M6,5.5 L12,11.5 L18,5.5 M6,12.5 L12,18.5 L18,12.5" },
            { "xcircle", "M12,21 A9,9 0 1 1 12,3 A9,9 0 1 1 12,21 Z M9,9 L15,15 M15,9 L9,15" }
        };
        /// <summary>
        /// Returns a new element on every call, because a WPF element can have only one parent and
        /// one instance cannot sit in two places. size is the output edge in device-independent
        /// pixels, while stroke is measured in the 24-unit path space and therefore scales with
        /// size.
        /// </summary>
        public static FrameworkElement Get(string name, double size = 16, Brush color = null, double stroke = 1.8)
        {
            string d;
            // A null name is mapped to the empty string first, because Dictionary lookups throw on
            // a null key; any unknown or null name then draws the info icon instead of failing.
            if (!Paths.TryGetValue(name ?? "", out d)) d = Paths["info"];
            // Geometry.Parse runs on every call, so a malformed entry throws here the first time
            // its key is used rather than at startup. Round caps and joins soften corners and make
            // zero-length segments visible, and SnapsToDevicePixels is off so scaled strokes are
            // not pulled to whole pixels.
            var p = new Path { Data = Geometry.Parse(d), StrokeThickness = stroke, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, SnapsToDevicePixels = false };
            // Without an explicit colour, the stroke binds to the Foreground of the nearest
            // ancestor Control once the icon is in the tree; when there is no such control, white
            // is used as the fallback.
            if (color != null) p.Stroke = color;
            else p.SetBinding(Path.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Control), 1), FallbackValue = Brushes.White });
            // The Canvas fixes the full 24×24 box, so the Viewbox scales that whole box, empty
            // margins included, rather than the path's own bounds, which keeps icons of different
            // extents aligned.
            var host = new Canvas { Width = 24, Height = 24 }; host.Children.Add(p);
            // For example, size 16 scales the 24 units by 16/24 ≈ 0.667, so the default stroke of
            // 1.8 renders about 1.2 pixels wide, while size 24 draws it at 1.8. Vertical centring
            // keeps the icon level with neighbouring content.
            return new Viewbox { Width = size, Height = size, Child = host, VerticalAlignment = VerticalAlignment.Center };
        }
    }
}

/*
 * Turns a loaded game settings file into label and value pairs for display. Summary reads keys
 * from the sections selected by Fn through IniFile.Get and maps raw codes to readable text.
 * Missing keys show as "?" or "(default)".
 */
using System.Collections.Generic;

namespace NortaLor.Core
{
    public sealed class FortniteProfile
    {
        public string Name; public System.DateTime Saved; public byte[] Data;

        public static List<(string, string)> Summary(IniFile f)
        {
            var r = new List<(string, string)>();
            var mode = f.Get(Fn.Rhi, "PreferredRHI") ?? "";
            var feat = f.Get(Fn.Rhi, "PreferredFeatureLevel");
            // "Performance" is reported only when dx11 is paired with the es31 feature level. An
            // unrecognised mode passes through as its raw text, so "vulkan" stays "vulkan".
            r.Add(("Rendering mode", mode == "dx11" && feat == "es31" ? "Performance" : mode == "dx12" ? "DirectX 12" : mode == "dx11" ? "DirectX 11" : mode == "" ? "(default)" : mode));
            r.Add(("Resolution", (f.Get(Fn.User, "ResolutionSizeX") ?? "?") + " × " + (f.Get(Fn.User, "ResolutionSizeY") ?? "?")));
            var fps = f.Get(Fn.User, "FrameRateLimit");
            // A cap of zero or below reads as Unlimited. Other values are rounded, so "144.000000"
            // becomes "144 FPS".
            double v; r.Add(("Frame cap", fps == null ? "(default)" : double.TryParse(fps, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v) && v <= 0 ? "Unlimited" : ((int)System.Math.Round(v)) + " FPS"));
            // Only the text before the first dot is kept, so "100.000000" shows as "100%". A
            // missing key shows as "?%".
            r.Add(("3D resolution", (f.Get(Fn.Sg, "sg.ResolutionQuality") ?? "?").Split('.')[0] + "%"));
            r.Add(("View distance", Quality(f.Get(Fn.Sg, "sg.ViewDistanceQuality"))));
            r.Add(("Shadows", Quality(f.Get(Fn.Sg, "sg.ShadowQuality"))));
            r.Add(("V-Sync", f.Get(Fn.User, "bUseVSync") ?? "?"));
            var win = f.Get(Fn.User, "FullscreenMode");
            r.Add(("Window mode", win == "0" ? "Fullscreen" : win == "1" ? "Windowed Fullscreen" : win == "2" ? "Windowed" : "?"));
            return r;
        }
        /// <summary>
        /// Codes 0 to 4 map to Low through Cinematic. Any other code passes through unchanged, and
        /// null becomes "?".
        /// </summary>
        static string Quality(string v) { switch (v) { case "0": return "Low"; case "1": return "Medium"; case "2": return "High"; case "3": return "Epic"; case "4": return "Cinematic"; default: return v ?? "?"; } }
    }
}

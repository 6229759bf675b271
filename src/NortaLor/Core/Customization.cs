/*
 * Defines a fixed catalogue of appearance options and presets. Each option's steps are registry
 * writes, system-parameter changes or refresh actions. Opt wraps a step factory in an Optimization
 * with shared appearance-only defaults. The static Options list is built once at type
 * initialisation, but StepsFor calls the factory each time, so every call gets a new step list.
 * Options that share an exclusive group write the same values. Presets only name option ids, which
 * Get resolves against Options.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NortaLor.Core
{
    // Appearance only: colours, theme, transparency, animations. Nothing here changes FPS, latency or
    // security, so it stays on the Free plan and never claims a performance benefit.
    //
    // Colours are stored the way Windows stores them: DWORD in 0xAABBGGRR order (alpha, blue, green, red).
    public static class Customization
    {
        /// <summary>
        /// Packs alpha 0xFF into the top byte, blue into bits 16–23, green into 8–15 and red into
        /// 0–7. The unchecked cast is needed because 0xFF000000 is above int.MaxValue, so every
        /// result is a negative int. Each channel must be 0–255, or it spills into the neighbouring
        /// byte.
        /// </summary>
        public static int Abgr(int r, int g, int b) => unchecked((int)0xFF000000) | (b << 16) | (g << 8) | r;

        /// <summary>
        /// Abgr(0xB3, 0x12, 0x2E) gives 0xFF2E12B3. AccentOf turns this into ColorizationColor
        /// 0xFFB3122E. It keeps alpha and green (0xFF001200), moves red 0xB3 up to bits 16–23, and
        /// masks blue 0x2E down after the arithmetic shift. The 0xFF mask drops the sign bits that
        /// the negative int carries into the shift.
        /// </summary>
        public static readonly int Cyletix  = Abgr(0xB3, 0x12, 0x2E);
        /// <summary>
        /// Stored as 0xFF443D3A. AccentOf with onTaskbar false sets both ColorPrevalence values to
        /// 0.
        /// </summary>
        public static readonly int Graphite = Abgr(0x3A, 0x3D, 0x44);
        /// <summary>
        /// Stored as 0xFF1A1616. The midnight option uses it with onTaskbar true.
        /// </summary>
        public static readonly int Midnight = Abgr(0x16, 0x16, 0x1A);

        /// <summary>
        /// These are subkey paths under HKCU; every Reg step here passes "HKCU" as the hive. Adv is
        /// shared by the taskbar, Explorer, clock and end-task options, and its
        /// TaskbarDeveloperSettings subkey is built by appending to it.
        /// </summary>
        private const string Pers = @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize";
        private const string Adv  = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        private const string Dwm  = @"Software\Microsoft\Windows\DWM";
        private const string Accent = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Accent";
        /// <summary>
        /// SearchboxTaskbarMode in TaskbarClean is the only step that uses this key.
        /// </summary>
        private const string Search = @"Software\Microsoft\Windows\CurrentVersion\Search";

        /// <summary>
        /// Both the app and system light-theme flags are set to 0, and the refresh-theme action
        /// comes after them in the list. Each call returns a new list, so options never share or
        /// mutate one list.
        /// </summary>
        private static List<Step> Dark() => new List<Step>
        {
            Step.Reg("HKCU", Pers, "AppsUseLightTheme", 0),
            Step.Reg("HKCU", Pers, "SystemUsesLightTheme", 0),
            Step.Act("refresh-theme"),
        };
        /// <summary>
        /// Mirrors Dark with 1 in both values. The two options write the same keys, which is why
        /// both sit in the "theme" exclusive group.
        /// </summary>
        private static List<Step> Light() => new List<Step>
        {
            Step.Reg("HKCU", Pers, "AppsUseLightTheme", 1),
            Step.Reg("HKCU", Pers, "SystemUsesLightTheme", 1),
            Step.Act("refresh-theme"),
        };
        // `onTaskbar`: does the accent also colour the taskbar and Start? Graphite is for people who find that loud.
        private static List<Step> AccentOf(int abgr, bool onTaskbar) => new List<Step>
        {
            Step.Reg("HKCU", Dwm, "AccentColor", abgr),
            // ColorizationColor is the one value kept as 0xAARRGGBB, so red and blue swap places.
            Step.Reg("HKCU", Dwm, "ColorizationColor", abgr & unchecked((int)0xFF00FF00) | (abgr & 0xFF) << 16 | (abgr >> 16) & 0xFF),
            Step.Reg("HKCU", Accent, "AccentColorMenu", abgr),
            Step.Reg("HKCU", Accent, "StartColorMenu", abgr),
            Step.Reg("HKCU", Pers, "ColorPrevalence", onTaskbar ? 1 : 0),
            Step.Reg("HKCU", Dwm, "ColorPrevalence", onTaskbar ? 1 : 0),
            Step.Act("refresh-theme"),
        };
        /// <summary>
        /// Only EnableTransparency changes, followed by a refresh-theme action. The on and off
        /// options share the "transparency" group, so at most one of them belongs in a preset.
        /// </summary>
        private static List<Step> Transparency(bool on) => new List<Step>
        {
            Step.Reg("HKCU", Pers, "EnableTransparency", on ? 1 : 0),
            Step.Act("refresh-theme"),
        };
        /// <summary>
        /// These are Spi steps, not registry writes, and they take the strings "1" or "0" rather
        /// than ints. No refresh action is listed after them.
        /// </summary>
        private static List<Step> Animations(bool on) => new List<Step>
        {
            Step.Spi("client-area-animation", on ? "1" : "0"),
            Step.Spi("window-animation", on ? "1" : "0"),
            Step.Spi("menu-animation", on ? "1" : "0"),
        };
        /// <summary>
        /// Drop-shadow and cursor-shadow are both switched by the same flag and passed as "1" or
        /// "0" strings.
        /// </summary>
        private static List<Step> Shadows(bool on) => new List<Step>
        {
            Step.Spi("drop-shadow", on ? "1" : "0"),
            Step.Spi("cursor-shadow", on ? "1" : "0"),
        };
        /// <summary>
        /// Only TaskbarAl depends on the parameter: left gives 0 and centred gives 1. The Task view
        /// button is always hidden and the search box is always set to mode 1. The refresh-taskbar
        /// action comes after all three writes.
        /// </summary>
        private static List<Step> TaskbarClean(bool left) => new List<Step>
        {
            Step.Reg("HKCU", Adv, "ShowTaskViewButton", 0),
            Step.Reg("HKCU", Search, "SearchboxTaskbarMode", 1),
            Step.Reg("HKCU", Adv, "TaskbarAl", left ? 0 : 1),
            Step.Act("refresh-taskbar"),
        };

        // Win11 file-Explorer/taskbar keys are ignored on Win10, so those options say so rather than doing nothing silently.
        private static Optimization Opt(string id, string name, string changes, Func<List<Step>> steps,
            string tradeoff = "None; undo puts back your own look.", string exclusive = null, Plan plan = Plan.Free, Func<SystemProfile, string> notFor = null) => new Optimization
        {
            Id = id, Name = name, Area = Area.Appearance, Plan = plan, Changes = changes,
            Why = "How Windows looks. This is a personal preference, not a performance change.",
            For = "Anyone who likes it.",
            Tradeoff = tradeoff,
            Evidence = "Windows personalisation settings (the same ones Settings > Personalization changes).",
            Effects = Effect.Appearance,
            Risk = Risk.Low,
            Admin = false,
            Exclusive = exclusive,
            StepsFor = _ => steps(),
            NotFor = notFor ?? (_ => null),
            Conditional = "Appearance only: no effect on FPS or latency.",
        };

        // An unknown build (0) is not ruled out; any other build must be Windows 11.
        private static string Win11Only(SystemProfile p) => (p.IsWin11 || p.WindowsBuild == 0) ? null : "This taskbar layout is a Windows 11 setting.";

        /// <summary>
        /// The exclusive groups are theme, accent (cyletix, graphite and midnight), transparency,
        /// animations, shadows and taskbar. Win11Only allows build 0 or a Windows 11 profile. The
        /// end-task rule blocks only known builds below 22631, so an unknown build of 0 passes.
        /// </summary>
        public static readonly List<Optimization> Options = new List<Optimization>
        {
            Opt("look-dark", "Dark mode", "Apps and Windows (taskbar, Start, menus) use the dark theme.", Dark,
                exclusive: "theme"),
            Opt("look-light", "Light mode", "Apps and Windows use the light theme.", Light,
                exclusive: "theme"),
            Opt("look-accent-cyletix", "Cyletix accent colour", "Accent colour cyletix (#B3122E) on Start, the taskbar and window borders.", () => AccentOf(Cyletix, true),
                exclusive: "accent"),
            Opt("look-accent-graphite", "Graphite accent colour", "Accent colour graphite (#3A3D44), not shown on the taskbar.", () => AccentOf(Graphite, false),
                exclusive: "accent"),
            Opt("look-transparency-off", "Transparency off", "Start, the taskbar and Settings are solid instead of see-through.", () => Transparency(false),
                exclusive: "transparency"),
            Opt("look-transparency-on", "Transparency on", "Start, the taskbar and Settings are see-through (Windows default).", () => Transparency(true),
                exclusive: "transparency"),
            Opt("look-animations-off", "Animations off", "Windows opens and closes windows and menus without animation (Settings > Accessibility > Visual effects).", () => Animations(false),
                "Windows feels snappier to some people; no change in games.", exclusive: "animations"),
            Opt("look-shadows-off", "Shadows off", "No shadows under windows, menus and the mouse pointer.", () => Shadows(false),
                exclusive: "shadows"),
            Opt("look-taskbar-left", "Clean taskbar, left aligned", "Taskbar icons on the left, search as an icon, Task view button hidden.", () => TaskbarClean(true),
                exclusive: "taskbar", notFor: Win11Only),
            Opt("look-taskbar-center", "Clean taskbar, centered", "Taskbar icons centered, search as an icon, Task view button hidden.", () => TaskbarClean(false),
                exclusive: "taskbar", notFor: Win11Only),
            Opt("look-classic-menu", "Classic right-click menu", "The full right-click menu opens at once instead of \"Show more options\" (Windows 11).", () => new List<Step>
            {
                // An empty (default) InprocServer32 value makes Windows 11 show the old menu by default.
                Step.RegS("HKCU", @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}\InprocServer32", "", ""),
                Step.Act("refresh-explorer"),
            }, notFor: Win11Only),
            Opt("look-file-extensions", "Show file extensions", "File Explorer shows extensions (.exe, .zip), which also makes fake files easier to spot.", () => new List<Step>
            {
                Step.Reg("HKCU", Adv, "HideFileExt", 0),
                Step.Act("refresh-explorer"),
            }),
            Opt("look-accent-midnight", "Midnight accent colour", "Accent colour near-black (#16161A) on Start and the taskbar: an all-dark desktop.", () => AccentOf(Midnight, true),
                exclusive: "accent"),
            Opt("look-clock-seconds", "Seconds in the taskbar clock", "The taskbar clock shows seconds.", () => new List<Step>
            {
                Step.Reg("HKCU", Adv, "ShowSecondsInSystemClock", 1),
                Step.Act("refresh-explorer"),
            }),
            Opt("look-compact-explorer", "Compact File Explorer", "File Explorer uses compact view: less space between items (Windows 11).", () => new List<Step>
            {
                Step.Reg("HKCU", Adv, "UseCompactMode", 1),
                Step.Act("refresh-explorer"),
            }, notFor: Win11Only),
            Opt("look-lockscreen-clean", "Clean lock screen", "No \"fun facts, tips and tricks\" text or ads on the lock screen.", () => new List<Step>
            {
                Step.Reg("HKCU", @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "RotatingLockScreenOverlayEnabled", 0),
                Step.Reg("HKCU", @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338387Enabled", 0),
            }),
            Opt("look-hidden-files", "Show hidden files", "File Explorer shows hidden files and folders (handy for AppData and Fortnite's settings folder).", () => new List<Step>
            {
                Step.Reg("HKCU", Adv, "Hidden", 1),
                Step.Act("refresh-explorer"),
            }),
            Opt("look-end-task", "End task in the taskbar", "Right-clicking a taskbar app offers End task (Windows 11 23H2+), handy when a game freezes.", () => new List<Step>
            {
                Step.Reg("HKCU", Adv + @"\TaskbarDeveloperSettings", "TaskbarEndTask", 1),
            }, notFor: p => p.WindowsBuild != 0 && p.WindowsBuild < 22631 ? "Needs Windows 11 23H2 or newer." : null),
        };

        // A preset is just grouped options; its steps are exactly those options' (same changes, same undo).
        public sealed class Preset
        {
            /// <summary>
            /// Plain display and lookup strings; Id is what GetPreset matches.
            /// </summary>
            public string Id, Name, Description;
            /// <summary>
            /// The list is created here because the Presets initialisers use the
            /// collection-initialiser form, Options = { ... }, which calls Add on the existing
            /// list. Without this initialiser those calls would hit a null list. The list holds
            /// option Ids, not Optimization objects.
            /// </summary>
            public List<string> Options = new List<string>();
        }
        /// <summary>
        /// Every listed id exists in Options. Each preset takes at most one option from any
        /// exclusive group: for example, "minimal" has one each of theme, accent, transparency and
        /// taskbar. pro-clean adds compact Explorer and the clean lock screen, which belong to no
        /// group.
        /// </summary>
        public static readonly List<Preset> Presets = new List<Preset>
        {
            new Preset { Id = "cyletix-clean", Name = "Cyletix Clean", Description = "Dark mode, cyletix accent on Start and the taskbar, a tidy left-aligned taskbar. Transparency stays on.",
                Options = { "look-dark", "look-accent-cyletix", "look-taskbar-left", "look-transparency-on" } },
            new Preset { Id = "minimal", Name = "Minimal", Description = "Dark mode, graphite accent, solid surfaces and a clean centered taskbar: nothing that draws the eye.",
                Options = { "look-dark", "look-accent-graphite", "look-transparency-off", "look-taskbar-center" } },
            new Preset { Id = "dark-gaming", Name = "Dark Gaming", Description = "Dark mode, cyletix accent, solid surfaces. Animations stay on.",
                Options = { "look-dark", "look-accent-cyletix", "look-transparency-off" } },
            new Preset { Id = "pro-clean", Name = "Pro Clean", Description = "All dark: dark mode, midnight accent, solid surfaces, a left-aligned clean taskbar, compact File Explorer and a lock screen without tips.",
                Options = { "look-dark", "look-accent-midnight", "look-transparency-off", "look-taskbar-left", "look-compact-explorer", "look-lockscreen-clean" } },
            new Preset { Id = "performance-appearance", Name = "Performance Appearance", Description = "No animations, no shadows, no transparency: the desktop reacts instantly. This changes how Windows feels, not your FPS in games.",
                Options = { "look-animations-off", "look-shadows-off", "look-transparency-off" } },
        };

        /// <summary>
        /// Linear search with exact, case-sensitive matching; returns the first option with that
        /// Id, or null if there is none.
        /// </summary>
        public static Optimization Get(string id) => Options.FirstOrDefault(o => o.Id == id);
        /// <summary>
        /// Same lookup over Presets; an unknown id returns null.
        /// </summary>
        public static Preset GetPreset(string id) => Presets.FirstOrDefault(p => p.Id == id);
    }
}

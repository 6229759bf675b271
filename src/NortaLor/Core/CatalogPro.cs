/*
 * Builds a fixed catalogue of tuning entries, each an Optimization object with user-facing text, a
 * NotFor check against a SystemProfile, and either a StepsFor factory or a manual Guide. Entries
 * creates a fresh list on every call and adds the entries in a fixed order. Automatic entries get
 * their steps from S, which clones a captured step template on each call. Manual entries go
 * through Guided, which fills in a Guide and shared defaults instead of steps. Throughout the
 * file, a NotFor result of null means the entry fits the profile, and a string gives the reason it
 * does not.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NortaLor.Core
{
    /// <summary>
    /// The class is static and holds no mutable state, so every call to Entries reruns all object
    /// initialisers and creates new lambdas.
    /// </summary>
    public static class CatalogPro
    {
        /// <summary>
        /// Driver setting identifiers passed as the first argument of Step.Nv. Each one is also
        /// written out in its entry's Changes text, so the constant and the text must be edited
        /// together.
        /// </summary>
        const uint ShaderCacheSize = 0x00AC8497, QualityEnhancements = 0x00CE2691, AnisoSampleOpt = 0x00E73211;
        const uint VsyncMode = 0x00A879CF, FrameLimiter = 0x10835002;
        /// <summary>
        /// Values written for those settings. ShaderCacheUnlimited has all 32 bits set, which
        /// equals uint.MaxValue.
        /// </summary>
        const uint QualityHighPerformance = 0x14, ShaderCacheUnlimited = 0xFFFFFFFFu;
        /// <summary>
        /// The two values for VsyncMode, used by the two entries that share the nv-vsync Exclusive
        /// key.
        /// </summary>
        const uint VsyncForceOff = 0x08416747, VsyncForceOn = 0x47814940;
        /// <summary>
        /// Captures the params array once and returns a factory that ignores the profile and clones
        /// every template step into a new list on each call. Without the Clone, every caller would
        /// share and could mutate the same Step instances.
        /// </summary>
        private static Func<SystemProfile, List<Step>> S(params Step[] s) { return p => s.Select(x => x.Clone()).ToList(); }
        /// <summary>
        /// Method-group wrappers shaped as Func&lt;SystemProfile, string&gt;, so they can be
        /// assigned straight to NotFor or called first inside a combined check, as the texture and
        /// frame-cap entries do.
        /// </summary>
        private static string NoNvidia(SystemProfile p) { return Catalog.NeedsNvidia(p); }
        private static string NoFortnite(SystemProfile p) { return Catalog.NeedsFortnite(p); }
        /// <summary>
        /// Returns null when the profile is Windows 11 or when WindowsBuild is 0. An unknown build
        /// is therefore offered the entry rather than blocked; for example, IsWin11 false with
        /// build 19045 gives the message.
        /// </summary>
        private static string Win11(SystemProfile p) { return p.IsWin11 || p.WindowsBuild == 0 ? null : "A Windows 11 setting."; }
        /// <summary>
        /// Returns a List typed as IEnumerable. The order of the Add calls below is the order
        /// callers receive.
        /// </summary>
        public static IEnumerable<Optimization> Entries()
        {
            var L = new List<Optimization>();
            // Game entries set FortniteClosed and Admin = false explicitly, while the driver and
            // registry entries further down leave those properties unset.
            L.Add(new Optimization { Id = "fn-grass-off", Name = "Fortnite: grass off", Area = Area.Fortnite, Plan = Plan.Ultimate,
                Changes = "Sets bShowGrass to False in GameUserSettings.ini (Fortnite's \"Show Grass\" option).",
                Why = "Grass is drawn as many small instanced meshes. Turning it off removes that GPU work and the grass that can hide players lying in a field.",
                For = "GPU-limited PCs and anyone who wants a cleaner view of the ground.", Tradeoff = "Fields look flat.",
                Evidence = "Fortnite's own video option.", Conditional = "A small GPU saving; most visible on weak GPUs.",
                Effects = Effect.Fps, Risk = Risk.Low, FortniteClosed = true, Admin = false, NotFor = NoFortnite,
                StepsFor = S(Step.Ini(Fn.User, "bShowGrass", "False")) });
            L.Add(new Optimization { Id = "fn-dynamic-resolution-off", Name = "Fortnite: dynamic resolution off", Area = Area.Fortnite, Plan = Plan.Ultimate,
                Changes = "Sets bUseDynamicResolution to False in GameUserSettings.ini.",
                Why = "Dynamic resolution lowers the 3D resolution by itself when the GPU is busy, so the picture goes soft exactly in fights. Off, the image stays at the resolution you chose and the benchmark measures the same thing every time.",
                For = "Players who want a stable, sharp image and comparable benchmark runs.", Tradeoff = "In heavy scenes FPS can drop instead of the resolution.",
                Evidence = "Fortnite's own setting.",
                Effects = Effect.Stability, Risk = Risk.Low, FortniteClosed = true, Admin = false, NotFor = NoFortnite,
                StepsFor = S(Step.Ini(Fn.User, "bUseDynamicResolution", "False")) });
            // The NotFor check runs the game check first and returns its reason unchanged. Only
            // then does it test the GPU.
            L.Add(new Optimization { Id = "fn-textures-low", Name = "Fortnite: textures Low (6 GB VRAM or less)", Area = Area.Fortnite, Plan = Plan.Ultimate,
                Changes = "Sets sg.TextureQuality to 0 (Low) in GameUserSettings.ini.",
                Why = "When textures do not fit in video memory, the GPU swaps them over PCIe, which shows up as hitches and late-loading textures. Low textures keep Fortnite inside small VRAM budgets.",
                For = "GPUs with 6 GB of video memory or less, and integrated graphics.", Tradeoff = "Blurrier surfaces up close.",
                Evidence = "Texture quality sets the texture streaming pool; video memory use is visible in the benchmark (VRAM used).",
                Effects = Effect.Lows | Effect.Stutter, Risk = Risk.Low, FortniteClosed = true, Admin = false,
                NotFor = p => { var w = NoFortnite(p); if (w != null) return w; return p.MainGpu == null || p.MainGpu.Integrated || p.MainGpu.VramMB <= 6200 ? null : "Your GPU has " + (p.MainGpu.VramMB / 1024) + " GB of video memory: higher textures fit."; },
                StepsFor = S(Step.Ini(Fn.Sg, "sg.TextureQuality", "0")) });
            // This entry shares the Exclusive key fn-cap with the no-cap entry that follows. Its
            // StepsFor is written inline rather than through S because the value depends on the
            // profile.
            L.Add(new Optimization { Id = "fn-frame-cap-vrr", Name = "Fortnite: frame cap for G-SYNC / FreeSync", Area = Area.Fortnite, Plan = Plan.Pro, Exclusive = "fn-cap",
                Changes = "Sets FrameRateLimit to 3 below your monitor's refresh rate in GameUserSettings.ini.",
                Why = "With a variable-refresh monitor, frames above the refresh rate fall out of the VRR range and either tear or wait for V-Sync. A cap a few frames below the refresh rate keeps every frame inside VRR: no tearing and no V-Sync queue.",
                For = "G-SYNC / FreeSync monitors.", Tradeoff = "No frames above the cap.", Evidence = "NVIDIA's G-SYNC guidance (cap below the refresh rate); Reflex applies a similar automatic cap.",
                Conditional = "Only with a variable-refresh monitor; on a fixed-refresh monitor use the refresh-rate cap or no cap.",
                Effects = Effect.Lows | Effect.Latency, Risk = Risk.Low, FortniteClosed = true, Admin = false,
                NotFor = p => { var w = NoFortnite(p); if (w != null) return w; return p.DisplayHz >= 60 ? null : "Could not read the refresh rate."; },
                StepsFor = p => new List<Step> { Step.Ini(Fn.User, "FrameRateLimit", Fn.F(Math.Max(60, (p.DisplayMaxHz > 0 ? p.DisplayMaxHz : p.DisplayHz) - 3))) } });
            // Writes the cap as the double 0 through Fn.F, the same formatter used for the
            // computed cap above. This keeps both fn-cap entries consistent in format.
            L.Add(new Optimization { Id = "fn-frame-cap-off", Name = "Fortnite: no frame cap", Area = Area.Fortnite, Plan = Plan.Pro, Exclusive = "fn-cap",
                Changes = "Sets FrameRateLimit to 0 (unlimited) in GameUserSettings.ini.",
                Why = "Every frame the PC can make is shown, so the newest frame is always the one on screen. With NVIDIA Reflex on, the render queue stays empty even uncapped.",
                For = "Competitive players with Reflex / Anti-Lag who want the most frames.", Tradeoff = "Frame times are less even than with a cap the PC can hold; more heat and power.",
                Evidence = "How frame caps work; measure it with the A/B test against a cap.", Conditional = "Measure both: a cap often gives better 1% lows, no cap a little lower latency.",
                Effects = Effect.Fps | Effect.Latency, Risk = Risk.Low, FortniteClosed = true, Admin = false, NotFor = NoFortnite,
                StepsFor = S(Step.Ini(Fn.User, "FrameRateLimit", Fn.F(0d))) });
            // Passing null for notFor makes Guided substitute a check that always returns null, so
            // this entry fits every profile.
            L.Add(Guided("fn-replays-off", "Fortnite: replay recording off", Area.Fortnite, Plan.Pro, "Fortnite > Settings > Game > Replays",
                new[] { "Set Record Replays to Off (or keep it on only when you want to review a match).", "Old replays can be removed with \"Delete Fortnite replays older than 30 days\"." },
                "Writing the replay file in the background costs a little CPU and disk time during matches.", "Every PC that does not review replays.", "No replays of your matches.",
                Effect.Resources | Effect.Disk, null));
            // A single Nv step that writes ShaderCacheUnlimited to the ShaderCacheSize setting.
            // The entry is limited by the NoNvidia check.
            L.Add(new Optimization { Id = "nv-shader-cache-unlimited", Name = "NVIDIA: shader cache unlimited", Area = Area.Graphics, Plan = Plan.Pro,
                Changes = "Sets the NVIDIA driver's Shader Cache Size to Unlimited (setting 0x00AC8497 = 0xFFFFFFFF; Control Panel: Shader Cache Size > Unlimited).",
                Why = "Fortnite compiles shaders as it meets new effects. When the driver's cache is full it throws old shaders away, and they are compiled again later, which shows up as stutter. Unlimited keeps them.",
                For = "NVIDIA PCs with several large games installed and stutter after updates.", Tradeoff = "The cache folder can grow to several GB on the system drive.",
                Evidence = "NVIDIA driver setting PS_SHADERDISKCACHE_MAX_SIZE (NvApiDriverSettings.h).", Conditional = "Helps when the cache was full; otherwise no difference.",
                Effects = Effect.Stutter, Risk = Risk.Low, NotFor = NoNvidia,
                StepsFor = S(Step.Nv(ShaderCacheSize, ShaderCacheUnlimited)) });
            // Two driver steps in one entry, cloned and returned in the listed order.
            // AnisoSampleOpt gets the int literal 1, which converts implicitly to uint.
            L.Add(new Optimization { Id = "nv-texture-filtering-performance", Name = "NVIDIA: texture filtering High performance", Area = Area.Graphics, Plan = Plan.Pro,
                Changes = "Sets Texture filtering - Quality to High performance and turns on Anisotropic sample optimization (settings 0x00CE2691 = 0x14, 0x00E73211 = 1).",
                Why = "Lets the driver take cheaper texture samples. It saves a little GPU time on weak and mid-range cards.",
                For = "GPU-limited NVIDIA PCs.", Tradeoff = "Slight texture shimmer at a distance.",
                Evidence = "NVIDIA driver settings QUALITY_ENHANCEMENTS and PS_TEXFILTER_ANISO_OPTS2 (NvApiDriverSettings.h).",
                Conditional = "A small effect (a few percent at most) and only when the GPU is the limit.",
                Effects = Effect.Fps, Risk = Risk.Low, NotFor = NoNvidia,
                StepsFor = S(Step.Nv(QualityEnhancements, QualityHighPerformance), Step.Nv(AnisoSampleOpt, 1)) });
            // This entry and the next both write VsyncMode and share the Exclusive key nv-vsync.
            // They differ only in the value written, VsyncForceOff versus VsyncForceOn.
            L.Add(new Optimization { Id = "nv-vsync-off", Name = "NVIDIA: V-Sync forced off", Area = Area.Latency, Plan = Plan.Pro, Exclusive = "nv-vsync",
                Changes = "Sets the NVIDIA driver's Vertical sync to Force off (setting 0x00A879CF = Force off).",
                Why = "Makes sure no driver profile turns V-Sync on behind the game's back. V-Sync waits for the monitor and adds latency.",
                For = "Fixed-refresh monitors (no G-SYNC).", Tradeoff = "Tearing when FPS and refresh rate do not match.",
                Evidence = "NVIDIA driver setting VSYNCMODE (NvApiDriverSettings.h).",
                Effects = Effect.Latency, Risk = Risk.Low, NotFor = NoNvidia,
                StepsFor = S(Step.Nv(VsyncMode, VsyncForceOff)) });
            L.Add(new Optimization { Id = "nv-gsync-setup", Name = "NVIDIA: G-SYNC esports setup (driver V-Sync on)", Area = Area.Latency, Plan = Plan.Pro, Exclusive = "nv-vsync",
                Changes = "Sets the NVIDIA driver's Vertical sync to Force on. Use it together with \"Fortnite: frame cap for G-SYNC / FreeSync\" and Reflex.",
                Why = "With G-SYNC, driver V-Sync only acts at the very top of the VRR range and removes the tearing there; the frame cap keeps the game below that point, so V-Sync never adds a queue.",
                For = "G-SYNC / G-SYNC Compatible monitors with G-SYNC turned on in the NVIDIA Control Panel.",
                Tradeoff = "On a monitor without G-SYNC this adds latency: use \"V-Sync forced off\" instead.",
                Evidence = "NVIDIA's published G-SYNC recommendations (G-SYNC + V-Sync in the driver + a frame cap below the refresh rate).",
                Conditional = "Only with G-SYNC on.",
                Effects = Effect.Lows | Effect.Stability, Risk = Risk.Low, NotFor = NoNvidia,
                StepsFor = S(Step.Nv(VsyncMode, VsyncForceOn)) });
            // Writes 0 to FrameLimiter. When the driver already holds 0, the step changes nothing,
            // as the Conditional text tells the user.
            L.Add(new Optimization { Id = "nv-frame-limiter-off", Name = "NVIDIA: driver frame limiter off", Area = Area.Graphics, Plan = Plan.Pro,
                Changes = "Sets the NVIDIA driver's Max Frame Rate to Off (setting 0x10835002 = 0).",
                Why = "A driver frame limit left over from another tool or a guide caps Fortnite below its own cap, and it sits outside Reflex. Fortnite's own cap is the better one.",
                For = "NVIDIA PCs where a driver limit was set.", Tradeoff = "None: Fortnite's own cap stays.",
                Evidence = "NVIDIA driver setting FRL_FPS (NvApiDriverSettings.h).",
                Conditional = "Only changes something when a driver limit was set (Cyletix shows it as already set otherwise).",
                Effects = Effect.Fps | Effect.Latency, Risk = Risk.Low, NotFor = NoNvidia,
                StepsFor = S(Step.Nv(FrameLimiter, 0)) });
            // The check here reads HasNvidia directly instead of going through NoNvidia, so its
            // message is fixed text that does not come from Catalog.
            L.Add(Guided("nv-app-instant-replay-off", "NVIDIA App: Instant Replay and filters off", Area.Background, Plan.Pro, "NVIDIA App (Alt + Z overlay)",
                new[] { "Open the overlay with Alt + Z.", "Set Instant Replay to Off if you do not clip with it.", "Under Game Filters, remove any filter on Fortnite." },
                "Instant Replay keeps the video encoder recording all the time; game filters add a post-process pass to every frame.", "NVIDIA PCs with the NVIDIA App or GeForce Experience.",
                "No automatic clips from the NVIDIA overlay (CyletixTV, Medal or OBS still work).", Effect.Fps | Effect.Lows,
                p => p.HasNvidia ? null : "Only for NVIDIA graphics cards."));
            // GpuVendor is compared with the exact lowercase string "amd". A null vendor, or one
            // in any other casing, gets the rejection message.
            L.Add(Guided("amd-enhanced-sync-off", "AMD: Enhanced Sync off", Area.Latency, Plan.Pro, "AMD Software: Adrenalin Edition > Gaming > Fortnite",
                new[] { "Turn Enhanced Sync off.", "Leave Wait for Vertical Refresh on \"Off, unless application specifies\"." },
                "Enhanced Sync adds buffering that raises latency and, below the refresh rate, can stutter.", "AMD Radeon GPUs.", "Tearing without FreeSync.", Effect.Latency | Effect.Stutter,
                p => p.GpuVendor != "amd" ? "Only for AMD Radeon graphics cards." : null));
            // Repeats the same vendor test as the entry above, so any change to how vendors are
            // spelled must be made in both lambdas.
            L.Add(Guided("amd-texture-filtering", "AMD: texture filtering Performance", Area.Graphics, Plan.Pro, "AMD Software: Adrenalin Edition > Gaming > Graphics > Advanced",
                new[] { "Set Texture Filtering Quality to Performance.", "Set Surface Format Optimization to On." },
                "Cheaper texture sampling saves a little GPU time when the GPU is the limit.", "GPU-limited AMD PCs.", "Slight texture shimmer at a distance.", Effect.Fps,
                p => p.GpuVendor != "amd" ? "Only for AMD Radeon graphics cards." : null));
            // Uses the shared Win11 check. The value "1" is passed to Step.Dx as a string, whereas
            // Reg steps take numbers.
            L.Add(new Optimization { Id = "win-vrr-windowed", Name = "Variable refresh rate for windowed games", Area = Area.Display, Plan = Plan.Ultimate,
                Changes = "Turns on Windows' \"Variable refresh rate\" graphics option (DirectXUserGlobalSettings VRROptimizeEnable=1).",
                Why = "Lets DirectX 11 games in borderless / windowed fullscreen use G-SYNC / FreeSync even when they do not support it themselves, so VRR works in Windowed Fullscreen too.",
                For = "VRR monitors with Fortnite in Windowed Fullscreen.", Tradeoff = "None on fixed-refresh monitors (Windows hides the option there).",
                Evidence = "Windows Settings > System > Display > Graphics > Variable refresh rate.", Conditional = "Only with a variable-refresh monitor.",
                Effects = Effect.Lows | Effect.Stutter, Risk = Risk.Low, Admin = false, NotFor = Win11,
                StepsFor = S(Step.Dx("VRROptimizeEnable", "1")) });
            // NotFor returns null unless Ethernet is connected while Wi-Fi is not. With both
            // connected, or with neither, the entry is still offered; with only a cable, the user
            // gets the message.
            L.Add(new Optimization { Id = "win-wifi-max-performance", Name = "Wi-Fi adapter power saving off (plugged in)", Area = Area.Network, Plan = Plan.Ultimate,
                Changes = "Sets Wireless Adapter Settings > Power Saving Mode to Maximum Performance in the active power plan (plugged in).",
                Why = "In power-saving modes the Wi-Fi adapter sleeps between packets; waking up adds delay and ping spikes.",
                For = "PCs and laptops that play on Wi-Fi.", Tradeoff = "Slightly more power use when plugged in.",
                Evidence = "Power plan setting documented by Microsoft (19cbb8fa / 12bbebe6).", Conditional = "Only on Wi-Fi. A cable is still better than any Wi-Fi setting.",
                Effects = Effect.Latency | Effect.Network, Risk = Risk.Low, NotFor = p => (!p.EthernetConnected || p.WifiConnected) ? null : "You are on a cable, not Wi-Fi.",
                StepsFor = S(Step.Pow("19cbb8fa-5279-450e-9fac-8a3d5fedd0c1", "12bbebe6-58d6-4636-95bb-3217ef867c1a", 0)) });
            L.Add(new Optimization { Id = "win-pcie-aspm-off", Name = "PCI Express power saving off (plugged in)", Area = Area.Power, Plan = Plan.Pro,
                Changes = "Sets PCI Express > Link State Power Management to Off in the active power plan (plugged in).",
                Why = "Stops the PCIe link to the GPU and SSD from dropping into low-power states between bursts of work, which removes the wake-up delay.",
                For = "Desktops and plugged-in laptops that show frame-time spikes.", Tradeoff = "A few watts more at idle.",
                Evidence = "Power plan setting documented by Microsoft (501a4d13 / ee12f906).", Conditional = "Measure it with the A/B test: many PCs show no difference.",
                Effects = Effect.Lows, Risk = Risk.Low,
                StepsFor = S(Step.Pow("501a4d13-42af-4429-9fd1-a8218c268e20", "ee12f906-d277-404b-b6da-e5fa1a576df5", 0)) });
            // Reg steps take a hive name, a key path, a value name and an integer value. Here the
            // integer 2 is the value quoted in the Changes text.
            L.Add(new Optimization { Id = "bg-store-apps-background-off", Name = "Store apps: no running in the background", Area = Area.Background, Plan = Plan.Pro,
                Changes = "Windows policy: Microsoft Store apps may not run in the background (AppPrivacy LetAppsRunInBackground = 2). Desktop programs are not affected.",
                Why = "Store apps (Phone Link, Mail, Weather, the new Teams) otherwise wake up in the background to sync, using CPU, RAM and network while you play.",
                For = "PCs with 16 GB of RAM or less, and anyone who does not need Store apps to sync in the background.", Tradeoff = "Store apps only update their notifications when you open them.",
                Evidence = "Microsoft privacy policy \"Let Windows apps run in the background\".",
                Effects = Effect.Resources, Risk = Risk.Low,
                StepsFor = S(Step.Reg("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\AppPrivacy", "LetAppsRunInBackground", 2)) });
            L.Add(new Optimization { Id = "bg-widgets-off", Name = "Widgets off", Area = Area.Background, Plan = Plan.Pro,
                Changes = "Windows policy \"Allow widgets\" off (Dsh AllowNewsAndInterests = 0): the Widgets board and its background web processes do not run.",
                Why = "Widgets keep WebView processes running for the news feed, which use RAM and some CPU while you play.",
                For = "Windows 11 PCs that do not use Widgets.", Tradeoff = "No Widgets board (weather on the taskbar disappears).",
                Evidence = "Microsoft policy \"Allow widgets\".",
                Effects = Effect.Resources, Risk = Risk.Low, NotFor = Win11,
                StepsFor = S(Step.Reg("HKLM", @"SOFTWARE\Policies\Microsoft\Dsh", "AllowNewsAndInterests", 0)) });
            // Three registry steps under one key, applied in the listed order. The end hour 2 is
            // lower than the start hour 12, so the window wraps past midnight and covers 14 hours.
            L.Add(new Optimization { Id = "bg-update-active-hours", Name = "Windows Update active hours 12:00-02:00", Area = Area.Background, Plan = Plan.Pro,
                Changes = "Windows Update policy: active hours from 12:00 to 02:00 (SetActiveHours = 1, ActiveHoursStart = 12, ActiveHoursEnd = 2). Updates still install outside them.",
                Why = "Windows does not restart for updates during active hours, which covers the hours most people play.",
                For = "Everyone who plays in the afternoon or evening.", Tradeoff = "Updates that need a restart wait until the night or until you restart.",
                Evidence = "Windows Update policy (Policy CSP Update/ActiveHoursStart, ActiveHoursEnd).", Conditional = "Windows Home may ignore Windows Update policies.",
                Effects = Effect.Stability, Risk = Risk.Low,
                StepsFor = S(Step.Reg("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "SetActiveHours", 1),
                             Step.Reg("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "ActiveHoursStart", 12),
                             Step.Reg("HKLM", @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "ActiveHoursEnd", 2)) });
            L.Add(Guided("discord-overlay-off", "Discord: in-game overlay off", Area.Background, Plan.Pro, "Discord > User Settings > Game Overlay",
                new[] { "Turn off Enable in-game overlay.", "Voice chat keeps working; only the overlay inside Fortnite goes away." },
                "The overlay hooks into the game's rendering and draws on every frame.", "Discord users who do not need the overlay.", "No Discord pop-ups inside Fortnite.",
                Effect.Stutter | Effect.Resources, null));
            // The list is new on every call, so callers may modify it without affecting later
            // calls.
            return L;
        }
        /// <summary>
        /// Builds a manual-only entry. It sets Guide instead of StepsFor, always sets Risk.Low and
        /// Admin false, and turns a null notFor into a check that always passes.
        /// </summary>
        private static Optimization Guided(string id, string name, Area area, Plan plan, string where,
            string[] steps, string why, string forWho, string tradeoff, Effect fx, Func<SystemProfile, string> notFor)
        {
            // Changes names only the text before the first '>', trimmed: "Settings > Game >
            // Replays" gives "Settings", and a where string with no '>' is used whole. The steps
            // array is copied into a new list for the Guide.
            return new Optimization { Id = id, Name = name, Area = area, Plan = plan,
                Changes = "Nothing automatic: done in " + where.Split('>')[0].Trim() + ".", Why = why,
                For = forWho, Tradeoff = tradeoff, Evidence = "The setting in the program named; Cyletix shows the steps only.",
                Effects = fx, Risk = Risk.Low, Admin = false, NotFor = notFor ?? (_ => null),
                Guide = new Guide { Where = where, Steps = steps.ToList() } };
        }
    }
}

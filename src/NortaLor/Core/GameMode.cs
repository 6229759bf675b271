using System;
using System.Collections.Generic;
using System.Linq;

namespace NortaLor.Core
{
    /// <summary>
    /// Plan only considers entries whose HasWindow is true.
    /// </summary>
    public sealed class ProcInfo { public string Name; public bool HasWindow; }

    /// <summary>What Game Mode does with windowed apps while the game runs; protected software is never touched.</summary>
    public static class GameModeRules
    {
        // The Fortnite processes. Everything that is not in here, and not always kept, is a candidate.
        public static readonly string[] Game = { "FortniteClient-Win64-Shipping", "FortniteClient-Win64-Shipping_EAC", "FortniteClient-Win64-Shipping_EAC_EOS",
                                          "FortniteClient-Win64-Shipping_BE", "FortniteLauncher" };
        // Always kept, in every mode: anti-cheat, the launchers, this app, and the Windows shell.
        static readonly HashSet<string> Keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "Discord", "DiscordPTB", "DiscordCanary", "EpicGamesLauncher", "EpicWebHelper", "EpicOnlineServicesUserHelper",
          "EasyAntiCheat", "EasyAntiCheat_EOS", "BEService", "BattlEye", "NortaLor",
          "explorer", "dwm", "csrss", "winlogon", "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost", "SearchApp",
          "TextInputHost", "LockApp", "ApplicationFrameHost", "SystemSettings", "Taskmgr", "SecHealthUI", "SecurityHealthSystray",
          "ctfmon", "sihost", "RuntimeBroker", "WindowsTerminal", "conhost", "smartscreen", "consent", "LogonUI", "UserOOBEBroker" };

        /// <summary>
        /// Names are compared without regard to case.
        /// </summary>
        public static bool IsGame(string name) => Game.Contains(name, StringComparer.OrdinalIgnoreCase);
        public static bool AlwaysKept(string name) => Keep.Contains(name);

        /// Splits the processes that have a window into "end now" and "remember for other times".
        /// Beast skips the ones the user already remembers.
        public static (List<string> end, List<string> remember) Plan(GameModeKind kind, IEnumerable<ProcInfo> procs, IEnumerable<string> userKeep)
        {
            var end = new List<string>(); var rem = new List<string>();
            // Off returns two empty lists without enumerating procs.
            if (kind == GameModeKind.Off) return (end, rem);
            // A null userKeep counts as empty. Its names match without regard to case.
            var keep = new HashSet<string>(userKeep ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            foreach (var p in procs)
            {
                if (p == null || string.IsNullOrEmpty(p.Name) || !p.HasWindow) continue;
                if (IsGame(p.Name) || AlwaysKept(p.Name)) continue;
                // In Beast, a candidate the user does not keep goes to end. In Boost, and for a
                // kept name in Beast, it goes to remember instead.
                if (kind == GameModeKind.Beast && !keep.Contains(p.Name))
                {
                    // Several instances of one program produce a single entry, spelled as the
                    // first one seen.
                    if (!end.Contains(p.Name, StringComparer.OrdinalIgnoreCase)) end.Add(p.Name);
                }
                else if (!rem.Contains(p.Name, StringComparer.OrdinalIgnoreCase)) rem.Add(p.Name);
            }
            return (end, rem);
        }

        /// <summary>
        /// Only the exact lowercase words are recognised. Anything else, including null, means Off.
        /// </summary>
        public static GameModeKind Parse(string s) { return s == "beast" ? GameModeKind.Beast : s == "boost" ? GameModeKind.Boost : GameModeKind.Off; }
    }
}

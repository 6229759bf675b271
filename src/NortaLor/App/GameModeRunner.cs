/*
 * Runs the game modes from a UI timer: every three seconds Tick reads the chosen mode and whether
 * Detect.FortniteRunning() reports the game. When the game appears, Tick starts Begin on a worker
 * task, and when it goes away, End. Begin raises the game's processes from Normal to High. It then
 * asks GameModeRules.Plan which apps to close or lower, closes windowed ones politely and lowers
 * any that refuse. Each priority change is recorded in lowered and each closed app in closed, and
 * End drains both lists under their locks to restore priorities and relaunch apps marked Reopen.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Threading;
using Cyletix.Kit;
using NortaLor.Win;
using NortaLor.Core;

namespace NortaLor.App
{
    // Game Boost / Beast Mode don't need a launcher: a timer polls every few
    // seconds for Fortnite, and once it's running these act.
    // Boost lowers other apps; Beast closes them (only ones that let go cleanly on
    // their own — nothing is ever killed, so no save/work is lost) and reopens the
    // closed ones when Fortnite is quit. Off restores. States do not stack.
    public static class GameModeRunner
    {
        private static DispatcherTimer timer;
        /// <summary>
        /// Each entry is a process id and the priority to put back. Begin, Lower and End reach it
        /// from worker threads, and each of them takes the lock.
        /// </summary>
        private static readonly List<(int Pid, ProcessPriorityClass Old)> lowered = new List<(int, ProcessPriorityClass)>();
        /// <summary>
        /// Apps Beast Mode closed, with at most one entry per process name. Tick reads it for the
        /// status count and End empties it.
        /// </summary>
        private static readonly List<SessionApp> closed = new List<SessionApp>();
        /// <summary>
        /// Set and cleared only in Tick on the UI thread, before the worker task starts, so the
        /// next tick already sees the new state.
        /// </summary>
        private static bool active;
        public static string Status = "Waiting for Fortnite";

        public static GameModeKind Kind
        {
            get
            {
                // Without the Premium plan the mode reads as Off whatever the saved setting says,
                // so Tick treats the game as gone and undoes an active mode.
                if (!State.Has(Plan.Premium)) return GameModeKind.Off;
                return GameModeRules.Parse(State.Settings.GameMode);
            }
        }

        public static void Start()
        {
            timer = timer ?? new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            timer.Tick -= Tick;
            timer.Tick += Tick;
            timer.Start();
        }

        private static void Tick(object s, EventArgs e)
        {
            GameModeKind kind = Kind;
            // With the mode Off, game stays false, so switching the mode off mid-game takes the
            // same path as quitting the game.
            bool game = kind != GameModeKind.Off && Detect.FortniteRunning();
            if (game && !active)
            {
                active = true;
                // The message Begin returns is shown as a toast back on the UI thread; a null
                // message shows nothing.
                System.Threading.Tasks.Task.Run(() => Begin(kind)).ContinueWith(t => Host.OnUi(() =>
                {
                    if (t.Result != null) Host.Toast(t.Result, false);
                }));
            }
            else if (!game && active)
            {
                active = false;
                System.Threading.Tasks.Task.Run(() => End());
            }
            // Example: Beast mode with two entries in closed reads "Beast Mode on: 2 app(s)
            // closed".
            Status = kind == GameModeKind.Off ? "Off"
                : !active ? "Waiting for Fortnite"
                : kind == GameModeKind.Beast ? "Beast Mode on: " + closed.Count + " app(s) closed"
                : "Game Boost on";
        }

        // The live process list for the Beast Mode engine (pure decision in Core).
        public static List<ProcInfo> Running()
        {
            var list = new List<ProcInfo>();
            foreach (Process p in Process.GetProcesses())
            {
                // A process whose details throw when read is left out of the list, and each
                // Process object is disposed either way.
                try { list.Add(new ProcInfo { Name = p.ProcessName, HasWindow = p.MainWindowHandle != IntPtr.Zero }); }
                catch { }
                finally { p.Dispose(); }
            }
            return list;
        }

        // What Beast Mode would do right now, for the preview under the switch.
        public static (List<string> Close, List<string> Lower) Preview(GameModeKind kind)
            => GameModeRules.Plan(kind, Running(), Keeps());

        /// <summary>
        /// Names never to touch: the BeastKeep list plus, only when SessionOn is set, the process
        /// names of the session apps.
        /// </summary>
        private static IEnumerable<string> Keeps()
            => State.Settings.BeastKeep.Concat(State.Settings.SessionOn
                ? State.Settings.SessionApps.Select(a => a.Process) : Enumerable.Empty<string>());

        // -------------------------------------------------------------------

        private static string Begin(GameModeKind kind)
        {
            // Only game processes at Normal priority are raised, and each is recorded as Normal
            // before the change so End can put it back.
            foreach (Process p in GameModeRules.Game.SelectMany(n => Process.GetProcessesByName(n)))
            {
                try
                {
                    if (p.PriorityClass == ProcessPriorityClass.Normal)
                    {
                        lock (lowered) lowered.Add((p.Id, ProcessPriorityClass.Normal));
                        p.PriorityClass = ProcessPriorityClass.High;
                    }
                }
                catch (Exception ex) { Host.Log("game priority: " + ex.Message); }
                finally { p.Dispose(); }
            }

            var (close, lower) = GameModeRules.Plan(kind, Running(), Keeps());
            int closedNow = 0, stayed = 0;
            foreach (var name in close)
                foreach (Process p in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // Windowless processes are skipped, because closing works by asking the
                        // main window to close.
                        if (p.MainWindowHandle == IntPtr.Zero) continue;
                        // The executable path is read before the process exits so the app can be
                        // relaunched. If it cannot be read it stays empty and End will not reopen
                        // that app.
                        string path = ""; try { path = p.MainModule.FileName; } catch { }
                        // An app counts as closed only if it accepts the close request and exits
                        // within five seconds; otherwise it is lowered instead and counted in
                        // stayed.
                        if (p.CloseMainWindow() && p.WaitForExit(5000))
                        {
                            // Several processes can share a name, so only the first one adds an
                            // entry, while closedNow counts every process that closed.
                            lock (closed) if (!closed.Any(c => c.Process == name))
                                    closed.Add(new SessionApp { Process = name, Path = path, Reopen = !State.Settings.BeastNoReopen });
                            closedNow++;
                        }
                        else { Lower(p); stayed++; }
                    }
                    catch (Exception ex) { Host.Log("beast close " + name + ": " + ex.Message); }
                    finally { p.Dispose(); }
                }

            foreach (var name in lower)
                foreach (Process p in Process.GetProcessesByName(name))
                    try { if (p.MainWindowHandle != IntPtr.Zero) Lower(p); } catch { } finally { p.Dispose(); }

            // Example: closedNow 1 and stayed 2 gives "Beast Mode: closed 1 app, 2 left open (they
            // may want you to save). ..."
            if (kind == GameModeKind.Beast)
                return "Beast Mode: closed " + closedNow + " app" + (closedNow == 1 ? "" : "s")
                     + (stayed > 0 ? ", " + stayed + " left open (they may want you to save)" : "") + ". Fortnite has high priority.";
            // The count is the number of names Plan returned to lower, not how many processes
            // actually changed.
            return "Game Boost: Fortnite has high priority, " + lower.Count + " other app" + (lower.Count == 1 ? "" : "s") + " run lower.";
        }

        private static void Lower(Process p)
        {
            try
            {
                // Only Normal priority drops to BelowNormal, so priorities already set otherwise
                // are left alone and End restores only what was changed.
                if (p.PriorityClass == ProcessPriorityClass.Normal)
                {
                    p.PriorityClass = ProcessPriorityClass.BelowNormal;
                    lock (lowered) lowered.Add((p.Id, ProcessPriorityClass.Normal));
                }
            }
            catch (Exception ex) { Host.Log("lower " + p.ProcessName + ": " + ex.Message); }
        }

        private static void End()
        {
            List<(int, ProcessPriorityClass)> back;
            // The list is copied and cleared under the lock, so the restore loop runs without
            // holding it and a later Begin starts empty.
            lock (lowered) { back = lowered.ToList(); lowered.Clear(); }
            foreach (var (pid, old) in back)
            {
                try { using (Process p = Process.GetProcessById(pid)) p.PriorityClass = old; }
                catch { }
            }

            List<SessionApp> reopen;
            lock (closed) { reopen = closed.ToList(); closed.Clear(); }
            // Only apps marked Reopen whose path was captured and still exists are started again,
            // through the shell and in their own folder.
            foreach (SessionApp app in reopen.Where(x => x.Reopen && !string.IsNullOrEmpty(x.Path) && System.IO.File.Exists(x.Path)))
                try { Process.Start(new ProcessStartInfo(app.Path) { UseShellExecute = true, WorkingDirectory = System.IO.Path.GetDirectoryName(app.Path) }); }
                catch (Exception ex) { Host.Log("beast reopen " + app.Process + ": " + ex.Message); }

            // The toast appears only if there was something to undo.
            if (back.Count > 0 || reopen.Count > 0)
                Host.OnUi(() => Host.Toast("Fortnite closed: priorities are back to normal" + (reopen.Any(x => x.Reopen) ? " and your apps were opened again." : "."), false));
        }
    }
}

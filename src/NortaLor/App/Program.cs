/*
 * Starts the app and branches on command-line flags: --install, --uninstall and --selftest each
 * run and return an exit code before any window exists, and --render hands off to screenshot
 * rendering after Host.Start. The normal path loads state and license, listens for a named exit
 * event, and builds the main window. At the first rendered frame it records the startup time and
 * posts AfterStart at idle priority. AfterStart then starts the background PC scan, the license
 * refresh timer, GameSession, GameModeRunner and the update check. GameSession polls every three
 * seconds, closing the user's chosen apps when Fortnite starts and reopening them when it stops.
 * StartupEntry turns one Windows startup entry into a Step and an Optimization.
 */
using Cyletix.Kit;
using NortaLor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using MessageBox = System.Windows.Forms.MessageBox;
using MessageBoxButtons = System.Windows.Forms.MessageBoxButtons;
using MessageBoxIcon = System.Windows.Forms.MessageBoxIcon;
using DialogResult = System.Windows.Forms.DialogResult;

namespace NortaLor.App {
public static class Program {
	/// <summary>
	/// Also names the JIT profile file: the part before the first '-' is used, so "11.0.1" gives
	/// "startup-11.0.1.jit".
	/// </summary>
	public const string Version = "11.0.1";

	/// <summary>
	/// Set only in Main once Host.Start has returned true; until then ShowWindow does nothing, and
	/// in render mode it stays null.
	/// </summary>
	static MainWindow win;
	/// <summary>
	/// Returns the embedded resource stream of this assembly by its full manifest name; State.Scan
	/// is handed a factory for it rather than an open stream.
	/// </summary>
	public static Stream Resource(string name) => System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(name);

	/// <summary>
	/// Replaces Ui.Palette with a map from one colour string to another and sets the shell glow to
	/// zero; Main calls it before Host.Start and before any window is built.
	/// </summary>
	static void Palette() {
		Ui.Palette = new Dictionary<string, string>{
			["#07080D"]="#0A0A0B", ["#0C0F18"]="#101012", ["#E60E121D"]="#E6141416", ["#F0131829"]="#F01A1A1D",
			["#1C2236"]="#242428", ["#5A1A2C"]="#4A1E25", ["#7A1A2C"]="#5E1D26",
			["#8A93AD"]="#9B9BA3", ["#565F7A"]="#64646C", ["#7B8499"]="#86868E",
			["#FF2D4B"]="#E0243C", ["#26FF2D4B"]="#22E0243C", ["#3DFF2D4B"]="#36E0243C", ["#1FFF2D4B"]="#1CE0243C",
			["#FF6B78"]="#EF6A77", ["#FF1E3C"]="#D81F36", ["#D4142F"]="#B5182C", ["#FF3D58"]="#E83A50",
			["#29E3FF"]="#B4B4BC", ["#2BF5A0"]="#3CCB8A", ["#3D2BF5A0"]="#363CCB8A",
			["#2A3148"]="#2C2C31", ["#232A3D"]="#252529", ["#1A1F30"]="#1C1C1F", ["#990F1320"]="#99121214",
			["#3A4560"]="#3B3B41", ["#263049"]="#2A2A2F",
			["#0A0D16"]="#0C0C0E", ["#F2111526"]="#F2141416", ["#F20F1320"]="#F2121214", ["#F0111526"]="#F0141416",
			["#F00B0E18"]="#F00D0D0F", ["#E61A0E18"]="#E61A1013", ["#141A2A"]="#18181B", ["#FA0E1220"]="#FA111113",
			["#B8030408"]="#C0040405", ["#8C090B13"]="#8C0A0A0B", ["#66080A12"]="#66090909",
			["#A8AFC4"]="#ADADB4", ["#C9CEDD"]="#CFCFD5", ["#E6E9F2"]="#EBEBEF", ["#F2F4FA"]="#F4F4F6"
		};
		Shell.GlowStrength = 0;
	}

	[STAThread]
	public static int Main(string[] args) {
		Host.Name = "NortaLor";
		Host.Id = "NortaLor";
		Host.Version = Version;
		Host.LogoIcon = "cyletix";
		// Any failure creating the profile folder or starting the profile is swallowed, so startup
		// simply runs without a JIT profile.
		try {
			string prof = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NortaLor");
			Directory.CreateDirectory(prof);
			ProfileOptimization.SetProfileRoot(prof);
			ProfileOptimization.StartProfile("startup-" + Version.Split('-')[0] + ".jit");
		} catch { }
		Palette();

		// Matches the whole argument, ignoring case, anywhere in args. ArgValue returns the
		// argument after the flag, e.g. {"--render","x"} gives "x", while {"--render"} alone gives
		// null, so render mode stays off.
		bool Has(string f) => args.Any(x => string.Equals(x, f, StringComparison.OrdinalIgnoreCase));
		string ArgValue(string f) {
			int i = Array.FindIndex(args, x => string.Equals(x, f, StringComparison.OrdinalIgnoreCase));
			return i >= 0 && i + 1 < args.Length ? args[i + 1] : null;
		}

		// Checked before --uninstall and --selftest, so it wins when several are given. An error
		// returns 1 and is always printed, and shown in a box unless --quiet; on success the
		// installed copy is started unless --quiet.
		if (Has("--install")) {
			string err = Installer.Install(Has("--desktop"));
			if (err != null) {
				if (!Has("--quiet")) MessageBox.Show("Install failed: " + err, "NortaLor");
				Console.WriteLine("install failed: " + err);
				return 1;
			}
			Console.WriteLine("installed " + Installer.InstalledExe);
			if (!Has("--quiet")) Process.Start(new ProcessStartInfo(Installer.InstalledExe) { UseShellExecute = false });
			return 0;
		}

		if (Has("--uninstall")) return Uninstall(Has("--quiet"));
		if (Has("--selftest")) return SelfTest();

		var render = ArgValue("--render");
		var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
		// Host.Start gets the render flag and ShowWindow as a callback; when it returns false Main
		// exits with 0. Render mode returns before State and the license are loaded.
		if (!Host.Start(app, render != null, ShowWindow)) return 0;
		if (render != null) { RenderShots.Run(render); return 0; }

		// Each Mark stores the stage name with the clock's milliseconds so far; all marks are
		// logged together at the first frame.
		Mark("host");
		State.Load(); Mark("state");
		LicenseService.Load(); Mark("license");
		ListenForExit();
		Mark("misc");

		win = new MainWindow(mw => UI.Pages.MakeShell(mw, null)); Mark("window");
		win.ContentRendered += (s, e) => {
			if (StartupMs >= 0) return; // resize re-renders the page too
			// Measured from the process start time rather than the clock. Only the last 20 values
			// are kept, oldest dropped first, and they are saved at once.
			StartupMs = (long)(DateTime.Now - Process.GetCurrentProcess().StartTime).TotalMilliseconds;
			State.Settings.StartupMs.Add(StartupMs);
			while (State.Settings.StartupMs.Count > 20) State.Settings.StartupMs.RemoveAt(0);
			State.SaveSettings();
			Mark("first frame");
			Host.Log("started in " + StartupMs + " ms (process start to first frame); " + string.Join(", ", marks));
			// ApplicationIdle lets the first frame finish before the heavier startup work.
			// ConfirmHealth runs inside that callback, and its result, a note or null, goes to
			// AfterStart.
			app.Dispatcher.BeginInvoke(new Action(() => AfterStart(Updater.ConfirmHealth())),
				System.Windows.Threading.DispatcherPriority.ApplicationIdle);
		};
		win.Show();
		// Blocks until shutdown, which comes from closing the main window or from the exit event
		// in ListenForExit.
		app.Run();
		return 0;
	}

	/// <summary>
	/// Only the first entry of State.Notes is shown, as a warning-style toast; the update note is
	/// shown as a warning when it contains "put back".
	/// </summary>
	static void AfterStart(string updateNote) {
		Installer.SyncVersion();
		Task.Run(() => Installer.NgenOnce(Host.DataDir)); // a no-op once the install's own pass has run
		if (updateNote != null) Host.Toast(updateNote, updateNote.Contains("put back"));
		if (State.Notes.Count > 0) Host.Toast(State.Notes[0], true);

		// The flag is set and the shell reloaded before the scan starts. The continuation returns
		// to the UI thread, clears the flag, reports the inner exception's message, reloads again
		// and only then calls FirstRun, so the install prompt waits for the scan even when it
		// fails.
		UI.Pages.Scanning = true;
		Shell.Current?.Reload();

		Task.Run(() => {
			State.Scan(() => Resource("Cyletix.Tools.npi.exe"));
			State.FindLegacy();
		}).ContinueWith(t => Host.OnUi(() => {
			UI.Pages.Scanning = false;
			if (t.Exception != null) {
				Host.Log(t.Exception);
				Host.Toast("Part of the PC check failed: " + t.Exception.InnerException?.Message, true);
			}
			Shell.Current?.Reload();
			FirstRun();
		}));

		// The handler is attached before the first refresh starts. After that the DispatcherTimer
		// repeats the refresh every RefreshAfter on the UI thread for the rest of the run.
		LicenseService.Changed += () => Host.OnUi(() => UI.Pages.Rebuild());
		LicenseService.RefreshInBackground();
		var timer = new System.Windows.Threading.DispatcherTimer { Interval = LicenseService.RefreshAfter };
		timer.Tick += (s, e) => LicenseService.RefreshInBackground();
		timer.Start();

		GameSession.Start();
		GameModeRunner.Start();

		// A found update is always stored and the pages rebuilt; the startup prompt is skipped
		// while Fortnite or a Busy job is running, leaving only the rebuilt page to show it.
		if (State.Settings.CheckUpdates) Task.Run(() => {
			var m = Updater.Check(out _);
			Host.OnUi(() => {
				if (m != null) { UI.Pages.Update = m; UI.Pages.Rebuild();
					if (!NortaLor.Win.Detect.FortniteRunning() && !Busy.Running)
						UI.SettingsPage.ShowStartupUpdatePrompt(m);
				}
			});
		});
	}

	/// <summary>
	/// AskedInstall is saved before the dialog opens, so the prompt appears once even if the user
	/// picks NOT NOW or quits; an installed copy is never asked.
	/// </summary>
	static void FirstRun() {
		if (Installer.IsInstalled || State.Settings.AskedInstall) return;
		State.Settings.AskedInstall = true;
		State.SaveSettings();
		ShowInstallDialog();
	}

	/// <summary>
	/// The checkbox writes to the captured local desktop, which INSTALL reads when clicked. The
	/// dialog closes before Installer.Install runs; on success the user may open the installed
	/// copy, which starts it and shuts this instance down.
	/// </summary>
	public static void ShowInstallDialog() {
		bool desktop = true;
		var p = new StackPanel();
		p.Children.Add(Ui.Title("Install NortaLor", 17));
		var t = Ui.T("Puts NortaLor in Program Files and the Start menu (search \"Cyletix\"), and adds it to Installed apps so it can be removed cleanly. Updates keep everything.", 13, "#A8AFC4");
		t.Margin = new Thickness(0, 10, 0, 14);
		p.Children.Add(t);
		p.Children.Add(Ui.Check("Also put a shortcut on the desktop", desktop, v => desktop = v));
		var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
		row.Children.Add(Ui.Btn("NOT NOW", "Ghost", () => Shell.Current.CloseDialog()));
		var go = Ui.Btn("INSTALL", "Primary", () => {
			Shell.Current.CloseDialog();
			string err = Installer.Install(desktop);
			if (err != null) { Host.Toast("Install failed: " + err, true); return; }
			Host.Toast("Installed. Find it in the Start menu as \"NortaLor\".", false);
			Dialogs.Confirm("Open the installed copy?", "This copy keeps running from where you started it. The installed one is in Program Files.",
				"OPEN INSTALLED", false, () => { Process.Start(new ProcessStartInfo(Installer.InstalledExe) { UseShellExecute = true }); Application.Current.Shutdown(); });
		}, "download");
		go.Margin = new Thickness(10, 0, 0, 0);
		row.Children.Add(go);
		p.Children.Add(row);
		Shell.Current.ShowDialog(p, 480, true);
	}

	/// <summary>
	/// Also passed to Host.Start as its show callback; restores a minimized window before
	/// activating it.
	/// </summary>
	public static void ShowWindow() {
		if (win == null) return;
		win.Show();
		if (win.WindowState == WindowState.Minimized) win.WindowState = WindowState.Normal;
		win.Activate();
	}

	static void ListenForExit() {
		// This is a named auto-reset event in the session-local namespace. Another process that
		// opens "Local\NortaLor.Exit" and sets it makes this instance shut down on the UI
		// thread.
		var ev = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\" + Host.Id + ".Exit");
		// A background thread, so a listener still waiting never keeps the process alive; it waits
		// once, since the first signal ends the app.
		new Thread(() => { ev.WaitOne(); Host.OnUi(() => Application.Current.Shutdown()); }) { IsBackground = true }.Start();
	}

	// --uninstall asks first: Yes puts every setting back before removing, No just removes (for people who might reinstall and want their settings still applied)
	static int Uninstall(bool quiet) {
		// Loads State so the journal is filled. In quiet mode both revert and keepData stay true;
		// an uninstall with nothing journalled skips the restore and scan.
		State.Load();
		bool revert = true, keepData = true;
		if (!quiet) {
			var r = MessageBox.Show("Uninstall NortaLor?\n\nYes = first put back every setting Cyletix changed (recommended), then uninstall.\nNo = uninstall and leave the current settings as they are.\nCancel = do nothing.",
				"NortaLor", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
			if (r == DialogResult.Cancel) return 0;
			revert = r == DialogResult.Yes;
			keepData = MessageBox.Show("Keep your benchmark results and Fortnite profiles for a later reinstall?", "NortaLor",
				MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
		}
		string undo = "";
		if (revert && State.Journal.Applied.Count + State.Journal.Originals.Count > 0) try {
			// RestoreAll needs State.Pc, so the PC is scanned first. Two failures give "2
			// change(s) could not be put back:" followed by one bullet line each.
			State.Scan(() => Resource("Cyletix.Tools.npi.exe"));
			var failed = State.Engine.RestoreAll(State.Pc).Where(r => !r.Ok).ToList();
			undo = failed.Count == 0 ? "Every change was put back." : failed.Count + " change(s) could not be put back:\n" + string.Join("\n", failed.Select(b => "• " + b.Opt.Name + ": " + b.Detail));
		} catch (Exception e) { undo = "Putting the changes back failed: " + e.Message; }
		var err = Installer.Uninstall(keepData, State.Dir);
		string msg = (err == null ? "NortaLor was removed." : "Uninstall problem: " + err) + (undo != "" ? "\n\n" + undo : "");
		if (!quiet) MessageBox.Show(msg, "NortaLor"); else Console.WriteLine(msg);
		// The exit code depends only on Installer.Uninstall; restore failures appear in the
		// message but still return 0.
		return err != null ? 1 : 0;
	}

	// Runs the Test Build detection in this process: --selftest writes what it would change, without changing anything
	static int SelfTest() {
		// Skips guided, one-time and excluded options, and reads only restorable steps through
		// WinPlatform, without writing. The step label is the text of Describe before its first
		// '='. It returns 0 even when reads failed.
		var sw = Stopwatch.StartNew();
		NortaLor.Win.Detect.Log = s => Console.WriteLine("  log: " + s);
		var p = NortaLor.Win.Detect.Read();
		Console.WriteLine("detect ms " + sw.ElapsedMilliseconds);
		Console.WriteLine("windows " + p.WindowsName + " admin=" + p.Admin + " laptop=" + p.Laptop + " battery=" + p.OnBattery);
		Console.WriteLine("cpu " + p.CpuName + " " + p.Cores + "c/" + p.Threads + "t hybrid=" + p.CpuHybrid + " x3d2=" + p.CpuX3dDualCcd);
		Console.WriteLine("ram " + p.RamGB + " GB sticks=" + p.RamSticks + " " + p.RamMHz + "/" + p.RamRatedMHz);
		foreach (var g in p.Gpus) Console.WriteLine("gpu " + g.Name + " vendor=" + g.Vendor + " vram=" + g.VramMB + " integrated=" + g.Integrated + " driver=" + g.DriverDate);
		Console.WriteLine("display " + p.DisplayHz + "/" + p.DisplayMaxHz + " Hz " + p.Width + "x" + p.Height);
		Console.WriteLine("fortnite installed=" + p.FortniteInstalled + " config=" + p.FortniteConfigFound + " running=" + p.FortniteRunning);
		var plat = new NortaLor.Win.WinPlatform { FortniteConfig = p.FortniteConfig };
		int tested = 0, thrown = 0;
		foreach (var o in Catalog.All.Concat(Customization.Options).Where(o => !o.IsGuided && !o.IsOneTime && o.NotFor(p) == null)) {
			foreach (var s in o.Steps(p).Where(x => x.Restorable)) {
				try { var c = plat.Read(s); tested++; Console.WriteLine("read " + o.Id + " " + s.Describe().Split('=')[0].Trim() + " = " + c); }
				catch (Exception e) { thrown++; Console.WriteLine("read FAILED " + o.Id + ": " + e.Message); }
			}
		}
		Console.WriteLine("reads ok " + tested + " failed " + thrown + " total ms " + sw.ElapsedMilliseconds);
		return 0;
	}

	public static string Uptime => clock.Elapsed.ToString();
	/// <summary>
	/// Starts with the type's static initialization, so Uptime and the marks count from then, while
	/// StartupMs counts from process start.
	/// </summary>
	static readonly Stopwatch clock = Stopwatch.StartNew();
	/// <summary>
	/// -1 until the first frame; the ContentRendered handler uses it to run only once.
	/// </summary>
	public static long StartupMs = -1;
	static readonly List<string> marks = new List<string>();
	static void Mark(string what) => marks.Add(what + " " + clock.ElapsedMilliseconds);
}

// Keeps the user's apps out of the way while Fortnite runs: closes what they picked the moment it starts, and opens those same windows again when the game closes. Pro.
public static class GameSession {
	/// <summary>
	/// Created once; Start removes Tick before adding it, so repeated Start calls never attach it
	/// twice.
	/// </summary>
	static System.Windows.Threading.DispatcherTimer timer;
	static readonly List<SessionApp> closed = new List<SessionApp>();
	/// <summary>
	/// Apps are closed only on the change from not running to running and reopened only on the
	/// reverse. While the feature is off or the plan lacks Pro, Tick returns early and leaves this
	/// flag and the closed list untouched.
	/// </summary>
	static bool fortniteWasRunning;
	public static string Status = "Off";

	public static void Start() {
		timer ??= new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
		timer.Tick -= Tick;
		timer.Tick += Tick;
		timer.Start();
	}

	static void Tick(object s, EventArgs e) {
		if (!State.Settings.SessionOn || !State.Has(Plan.Pro)) { Status = "Off"; return; }
		bool running = NortaLor.Win.Detect.FortniteRunning();
		// Runs on the thread pool because each app may take up to four seconds; the toast appears
		// only when something was closed, e.g. 1 gives "1 app" and 3 "3 apps".
		if (running && !fortniteWasRunning)
			Task.Run(() => CloseApps()).ContinueWith(t => Host.OnUi(() => { if (t.Result > 0) Host.Toast("Game Session: closed " + t.Result + " app" + (t.Result == 1 ? "" : "s") + " for Fortnite.", false); }));
		if (!running && fortniteWasRunning) Reopen();
		fortniteWasRunning = running;
		Status = running ? "Fortnite running: " + closed.Count + " app(s) closed" : "Waiting for Fortnite";
	}

	// WM_CLOSE first so the app can save (a browser its tabs, an editor its file); it gets four seconds before it is killed
	static int CloseApps() {
		// Works on a copy of SessionApps. Each matching process counts, so two instances of one
		// app return 2 while closed keeps one entry per process name. The path from the running
		// module replaces the stored one when readable. The lock guards against Reopen on the UI
		// thread.
		int n = 0;
		foreach (var want in State.Settings.SessionApps.ToList()) {
			foreach (var p in Process.GetProcessesByName(want.Process)) try {
				var path = want.Path;
				try { path = p.MainModule.FileName; } catch { }
				if (!p.CloseMainWindow() || !p.WaitForExit(4000)) p.Kill();
				lock (closed) if (!closed.Any(c => c.Process == want.Process)) closed.Add(new SessionApp { Process = want.Process, Path = path, Reopen = want.Reopen });
				n++;
			} catch (Exception e) { Host.Log("session close " + want.Process + ": " + e.Message); } finally { p.Dispose(); }
		}
		return n;
	}

	static void Reopen() {
		List<SessionApp> again;
		// Takes and clears the list under the lock, so each session reopens at most once. Only
		// entries marked Reopen whose file still exists are started, in their own folder. The
		// toast shows whenever anything had been closed, even if nothing reopened.
		lock (closed) { again = closed.ToList(); closed.Clear(); }
		foreach (var a in again.Where(x => x.Reopen && !string.IsNullOrEmpty(x.Path) && File.Exists(x.Path)))
			try { Process.Start(new ProcessStartInfo(a.Path) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(a.Path) }); }
			catch (Exception e) { Host.Log("session reopen " + a.Process + ": " + e.Message); }
		if (again.Count > 0) Host.Toast("Game Session: Fortnite closed, your apps were opened again.", false);
	}

	// What is running right now, offered as the apps to put away. Skips the ones that would break the PC if closed.
	public static List<(string process, string path, string title)> Candidates() {
		// Only processes with a main window are offered, one per name, the first one found, sorted
		// by name. Names are compared ignoring case, and an unreadable path is left empty.
		var skip = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "explorer", "NortaLor", "FortniteClient-Win64-Shipping", "EpicGamesLauncher", "dwm", "ApplicationFrameHost", "SystemSettings", "TextInputHost", "ShellExperienceHost", "StartMenuExperienceHost", "SearchHost", "LockApp" };
		var found = new List<(string, string, string)>();
		foreach (var p in Process.GetProcesses()) try {
			if (p.MainWindowHandle == IntPtr.Zero || skip.Contains(p.ProcessName) || found.Any(x => x.Item1 == p.ProcessName)) continue;
			string path = ""; try { path = p.MainModule.FileName; } catch { }
			found.Add((p.ProcessName, path, p.MainWindowTitle));
		} catch { } finally { p.Dispose(); }
		return found.OrderBy(x => x.Item1).ToList();
	}
}

// One startup entry Windows runs with Windows itself. Off writes the same switch Task Manager > Startup apps does, so the user gets their own setting back when they switch it on again.
public sealed class StartupEntry {
	public string Name;
	public string Command; // the program it starts
	public string Where;   // hkcu-run | hkcu-runonce | hklm-run | hklm-runonce | folder-user | folder-common
	public string Publisher;
	public bool On;

	/// <summary>
	/// Kind Startup with Where as the path and "on" or "off" as the value.
	/// </summary>
	public Step Step(bool on) => new Step {
		Kind = StepKind.Startup, Path = Where, Name = Name, Value = on ? "on" : "off"
	};

	/// <summary>
	/// The Id joins Where and Name, e.g. "hkcu-run" and "Foo" give "startup:hkcu-run:Foo". Admin is
	/// needed only for hklm-* and folder-common. StepsFor ignores its argument and returns the
	/// single step.
	/// </summary>
	public Optimization AsOptimization(bool on) => new Optimization {
		Id = "startup:" + Where + ":" + Name,
		Name = "Startup app " + Name + (on ? " on" : " off"),
		Area = Area.Background, Plan = Plan.Pro,
		Changes = (on ? "Lets " : "Stops ") + Name + " start with Windows (the same switch as Task Manager > Startup apps).",
		Why = "Fewer programs in the background while you play.",
		For = "Your choice.", Tradeoff = "The program does not start by itself until you switch it on again.",
		Evidence = "Windows Startup Apps flags.",
		Effects = Effect.Resources, Risk = Risk.Low,
		Admin = Where.StartsWith("hklm") || Where == "folder-common",
		StepsFor = _ => new List<Step> { Step(on) }
	};
}
}

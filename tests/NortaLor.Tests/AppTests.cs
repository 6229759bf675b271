/*
 * Runs app-level features against real storage. The profile test points the shared State.Pc at a
 * settings file in a fresh temp folder, then drives FortniteProfiles through save, list, load and
 * delete. The startup test writes a value under the current user's Run key, reads it back through
 * StartupApps and switches it off through WinPlatform. Each test uses a random name suffix and
 * removes what it created in finally, so leftovers from one run cannot match the next.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using NortaLor.App;
using NortaLor.Core;
using NortaLor.Win;
using Xunit;

namespace NortaLor.Tests
{
    public class AppTests
    {
        const string Sec = "/Script/FortniteGame.FortGameUserSettings";

        /// <summary>
        /// Builds a minimal settings file in which only the frame cap varies; Ini(144) gives
        /// "FrameRateLimit=144.000000", which the profile list reports as "144 FPS".
        /// </summary>
        static string Ini(int fps) => "[" + Sec + "]\r\nFrameRateLimit=" + fps + ".000000\r\nFullscreenMode=0\r\n";

        // Save, list with differences, load (current settings saved first), delete, and the refusals.
        [Fact]
        public void ProfilesSaveListLoadAndDelete()
        {
            var dir = Path.Combine(Path.GetTempPath(), "nl-prof-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var cfg = Path.Combine(dir, "GameUserSettings.ini");
            // State.Pc is process-wide, which is why test parallelization is switched off for the
            // whole assembly.
            State.Pc = new SystemProfile { FortniteConfig = cfg };
            var name = "test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            try
            {
                File.WriteAllText(cfg, Ini(144));
                FortniteProfiles.Save(name);
                // Changing the live file after the save makes the stored profile differ from it by
                // exactly one row.
                File.WriteAllText(cfg, Ini(60));

                var p = FortniteProfiles.List().Single(x => x.name == name);
                Assert.Equal(new[] { ("Frame cap", "144 FPS") }, p.changed);

                FortniteProfiles.Load(name);
                Assert.Equal(Ini(144), File.ReadAllText(cfg));
                // Loading first saves the current settings as a profile whose name begins with
                // "Before " and the loaded name, so that profile holds the 60 FPS state that was
                // replaced.
                var before = FortniteProfiles.List().Single(x => x.name.StartsWith("Before " + name));
                Assert.Equal(new[] { ("Frame cap", "60 FPS") }, before.changed);

                FortniteProfiles.Delete(before.name);
                FortniteProfiles.Delete(name);
                Assert.DoesNotContain(FortniteProfiles.List(), x => x.name.Contains(name));
                Assert.Throws<FileNotFoundException>(() => FortniteProfiles.Load(name));
                Assert.Throws<ArgumentException>(() => FortniteProfiles.Save("../" + name));
            }
            finally
            {
                // This runs even when an assertion fails, and it deletes every profile carrying
                // this run's suffix, including the "Before" copy.
                foreach (var x in FortniteProfiles.List().Where(x => x.name.Contains(name))) FortniteProfiles.Delete(x.name);
                Directory.Delete(dir, true);
            }
        }

        // A Run entry is listed as on; after WinPlatform's Startup step switches it off it lists as off.
        [Fact]
        public void StartupAppsReadRunKeysAndTheApprovedFlag()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            var name = "NortaLorTest-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var k = Registry.CurrentUser.CreateSubKey(run)) k.SetValue(name, "\"/no/such/app.exe\" --tray");
            try
            {
                var e = StartupApps.List().Single(x => x.Name == name);
                // The command points at a file that does not exist, so the publisher comes back
                // empty. A plain Run value counts as on.
                Assert.Equal(("hkcu-run", "\"/no/such/app.exe\" --tray", "", true), (e.Where, e.Command, e.Publisher, e.On));

                new WinPlatform().Write(e.Step(false), "off");
                Assert.False(StartupApps.List().Single(x => x.Name == name).On);
            }
            finally
            {
                using (var k = Registry.CurrentUser.OpenSubKey(run, true)) k.DeleteValue(name, false);
                // OpenSubKey returns null when the StartupApproved key is absent, hence the
                // null-conditional delete.
                using (var k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", true)) k?.DeleteValue(name, false);
            }
        }
    }
}

/*
 * Runs one free customization option through the real Engine and WinPlatform against the current
 * user's registry, then restores it. The setup fixes the two values the option touches, one at 1
 * and one absent. The test then checks that the journal keeps both originals and that restoring
 * puts back the 1 and deletes the value that was not there.
 */
using System;
using Microsoft.Win32;
using NortaLor.Core;
using NortaLor.Win;
using Xunit;

// Mono keeps one registry per process and the tests share State: run the classes one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NortaLor.Tests
{
    public class CustomizationTests
    {
        const string Cdm = @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager";

        // Windows Customization on the Free plan, through the real engine and platform (Mono's registry).
        [Fact]
        public void FreeOptionJournalsReadsBackAndRestoresTheOriginal()
        {
            using (var k = Registry.CurrentUser.CreateSubKey(Cdm))
            {
                k.SetValue("RotatingLockScreenOverlayEnabled", 1, RegistryValueKind.DWord);
                // Passing false means no exception when the value is already missing.
                k.DeleteValue("SubscribedContent-338387Enabled", false);
            }
            var engine = new Engine(new WinPlatform(), new Journal());
            var o = Customization.Get("look-lockscreen-clean");

            var r = engine.Apply(o, SystemProfile.Empty, Plan.Free);

            Assert.Equal(Outcome.Applied, r.Outcome);
            Assert.True(engine.Journal.IsApplied(o.Id));
            // The journal keeps one original per value written, the absent one included.
            Assert.Equal(2, engine.Journal.Originals.Count);
            Assert.True(engine.IsInPlace(o, SystemProfile.Empty));
            using (var k = Registry.CurrentUser.OpenSubKey(Cdm))
                Assert.Equal(0, k.GetValue("SubscribedContent-338387Enabled"));

            Assert.Equal(Outcome.Restored, engine.Restore(o.Id).Outcome);
            using (var k = Registry.CurrentUser.OpenSubKey(Cdm))
            {
                Assert.Equal(1, k.GetValue("RotatingLockScreenOverlayEnabled"));
                // The value is removed because its original was absence, not a stored 0.
                Assert.Null(k.GetValue("SubscribedContent-338387Enabled"));
            }
            Assert.Empty(engine.Journal.Originals);
        }
    }
}

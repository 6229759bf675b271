/*
 * Exercises the license code in LicenseCheck and Es256. It covers signature checks against a known
 * token, the plan that a saved key token or "ls" record yields on a given device, the messages for
 * mistyped keys, how the device id is derived, and the conversion of old session files. The
 * key-token cases read their tokens from an embedded resource of name=value lines. Every check
 * comes from Check(), which pins Now, so the expiry and grace results never depend on the real
 * clock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Cyletix.Core;
using NortaLor.Core;
using Xunit;

namespace NortaLor.Tests
{
    public class LicenseTests
    {
        // A key of the tests' own (made once with python3 + cryptography; the private half was not kept) and
        // tokens it signed for device Dev, issued 2029-12-26 and valid until 2030-01-07 (expired: until 2029-12-31), read on 2030-01-01.
        static readonly Dictionary<string, string> T = new StreamReader(typeof(LicenseTests).Assembly.GetManifestResourceStream("test-license.txt"))
            .ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(new[] { '=' }, 2)).ToDictionary(p => p[0], p => p[1]);
        /// <summary>
        /// The device id the resource tokens were issued for. Passing any other id makes PlanOf
        /// treat even the genuine token as belonging to another PC.
        /// </summary>
        const string Dev = "0123456789abcdef";
        /// <summary>
        /// Builds the check from the resource's x, y and kid entries, so a token under another kid
        /// is refused. Now is a fixed UTC instant that puts the expired token out of date and the
        /// genuine one inside its validity.
        /// </summary>
        static LicenseCheck Check() => new LicenseCheck(T["x"], T["y"], T["kid"]) { Now = () => new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc) };

        [Fact]
        public void Es256AcceptsThePublishedVectorAndRefusesItTamperedOrWithAnOffCurveKey()
        {
            // B64Url decodes x, y and the signature, but data stays the ASCII text of the header
            // and payload joined by a dot, because that text is what the signature covers.
            var x = LicenseCheck.B64Url("f83OJ3D2xF1Bg8vub9tLe1gHMzV76e8Tus9uPHvRVEU");
            var y = LicenseCheck.B64Url("x_FEzRu9m36HLN_tue659LNpXW6pCyStikYjKIWI5a0");
            var data = Encoding.ASCII.GetBytes("eyJhbGciOiJFUzI1NiJ9.eyJpc3MiOiJqb2UiLA0KICJleHAiOjEzMDA4MTkzODAsDQogImh0dHA6Ly9leGFtcGxlLmNvbS9pc19yb290Ijp0cnVlfQ");
            var sig = LicenseCheck.B64Url("DtEhU3ljbEg8L38VWAfUAqOyKAM6-Xx-F4GawxaepmXFCgfTjDxw5djxLa8ISlSApmWQxfKTUJqPP3-Kg6NU1Q");
            // Cloning keeps data intact for the first assert, and flipping the low bit of one
            // signed byte must make verification fail.
            var tampered = (byte[])data.Clone(); tampered[10] ^= 1;
            // Flipping the low bit of y's last byte changes the public key while x stays the same,
            // and Verify must then refuse it.
            var offCurve = (byte[])y.Clone(); offCurve[31] ^= 1;

            Assert.True(Es256.Verify(data, sig, x, y));
            Assert.False(Es256.Verify(tampered, sig, x, y));
            Assert.False(Es256.Verify(data, sig, x, offCurve));
        }

        [Fact]
        public void TokenCountsOnlyWhenGenuineForThisDeviceAndInDate()
        {
            var c = Check();
            string why = null;
            // Wraps a token in a "key" record, passes "hw" as the hardware id and captures the
            // reason in why. Each assert on why reads the result of the call just before it, so a
            // call and its check must stay paired.
            Plan Of(string token, string device = Dev) => c.PlanOf(new LicenseRecord { Kind = "key", Token = token }, device, "hw", out why, out _);

            // A genuine token on its own device gives Premium and an empty reason, not a null one.
            Assert.Equal(Plan.Premium, Of(T["genuine"]));
            Assert.Equal("", why);
            Assert.Equal(Plan.Free, Of(T["genuine"], "fedcba9876543210"));
            Assert.Equal("The saved license belongs to another PC. Enter your key to activate it here.", why);
            // The expired token gets the offline-check message rather than the
            // could-not-be-verified one, so expiry is reported apart from the signature.
            Assert.Equal(Plan.Free, Of(T["expired"]));
            Assert.Equal("Your license has not been checked online for 14 days. Connect to the internet and open the app.", why);
            // The product and otherkid entries both fall back to Free with the same
            // could-not-be-verified message.
            foreach (var refused in new[] { T["product"], T["otherkid"] })
            {
                Assert.Equal(Plan.Free, Of(refused));
                Assert.Equal("The saved license could not be verified. Enter your key or sign in again.", why);
            }
        }

        [Fact]
        public void LemonSqueezyRecordCountsOnItsOwnPcWithinTheGrace()
        {
            var c = Check();
            // Builds an "ls" record whose last online check is the given number of days before the
            // pinned Now, written in round-trip ("o") form.
            LicenseRecord Ls(string hwid, int checkedDaysAgo) =>
                new LicenseRecord { Kind = "ls", LsTier = "ultimate", LsHwid = hwid, LsChecked = c.Now().AddDays(-checkedDaysAgo).ToString("o") };

            // The hwid matches "hw" and 13 days lies inside the 14-day window, so the stored tier
            // "ultimate" counts, while 15 days, two asserts down, falls to Free.
            Assert.Equal(Plan.Ultimate, c.PlanOf(Ls("hw", 13), Dev, "hw", out var why, out _));
            // A record from another hardware id is refused even one day after its check.
            Assert.Equal(Plan.Free, c.PlanOf(Ls("other", 1), Dev, "hw", out why, out _));
            Assert.Contains("another PC", why);
            Assert.Equal(Plan.Free, c.PlanOf(Ls("hw", 15), Dev, "hw", out why, out _));
            Assert.Contains("not been checked online for 14 days", why);
        }

        [Fact]
        public void FormatProblemExplainsAMistypedKey()
        {
            // A UUID-shaped key and a lowercase key of four five-letter groups both return null,
            // so both layouts pass.
            Assert.Null(LicenseCheck.FormatProblem("3f2a8c1e-1234-4abc-9def-0123456789ab"));
            Assert.Null(LicenseCheck.FormatProblem("abcde-fghjk-mnpqr-stuvw"));
            // Spaces and dashes alone count as no key at all.
            Assert.Equal("Enter your NortaLor key.", LicenseCheck.FormatProblem(" - "));
            // This key has the right shape but contains an I.
            Assert.StartsWith("Keys never contain the letters O or I", LicenseCheck.FormatProblem("ABCDE-FGHIJ-KLMNP-QRSTU"));
            Assert.StartsWith("That key is the wrong length", LicenseCheck.FormatProblem("ABCDE-FGHJK"));
        }

        [Fact]
        public void DeviceIdIgnoresPlaceholderSerials()
        {
            // The CPU id is fixed, so only the UUID, board serial and MachineGuid vary between
            // calls.
            string Id(string uuid, string board, string guid) => LicenseCheck.DeviceId(uuid, "BFEBFBFF000906EA", board, guid);

            // The id is 16 lowercase hex characters.
            Assert.Matches("^[0-9a-f]{16}$", Id("4C4C4544-0042", "CN1234", "g1"));
            // Real serials: the MachineGuid (new on every reinstall) is left out.
            Assert.Equal(Id("4C4C4544-0042", "CN1234", "g1"), Id("4C4C4544-0042", "CN1234", "g2"));
            // An all-F UUID and the "To be filled by O.E.M." board text count as blank and give
            // the same id as empty strings.
            Assert.Equal(Id("", "", "g1"), Id("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", "To be filled by O.E.M.", "g1"));
            // With no usable serials, the MachineGuid is what tells PCs apart.
            Assert.NotEqual(Id("", "", "g1"), Id("", "", "g2"));
        }

        [Fact]
        public void FromOldConvertsTheOldSessionFile()
        {
            // An old "ls" session keeps every field, with its checked timestamp carried over as
            // the same string.
            var ls = LicenseCheck.FromOld("{\"type\":\"ls\",\"key\":\"K\",\"instance\":\"I\",\"tier\":\"premium\",\"hwid\":\"H\",\"checked\":\"2029-12-30T00:00:00Z\"}");
            Assert.Equal(("ls", "K", "I", "premium", "H", "2029-12-30T00:00:00Z"), (ls.Kind, ls.LsKey, ls.LsInstance, ls.LsTier, ls.LsHwid, ls.LsChecked));
            var key = LicenseCheck.FromOld("{\"token\":\"abc.def\",\"tail\":\"WXYZ\"}");
            Assert.Equal(("key", "abc.def", "WXYZ"), (key.Kind, key.Token, key.Tail));
            // A file with no known fields and text that is not JSON both yield null instead of an
            // exception.
            Assert.Null(LicenseCheck.FromOld("{\"user\":\"someone\"}"));
            Assert.Null(LicenseCheck.FromOld("not json"));
        }
    }
}

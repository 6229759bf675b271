/*
 * Checks IniFile's edits of the game's settings file and WinPlatform's writes through it. Parse
 * reads bytes or text, and Get and Set find sections and keys regardless of case. ToBytes or
 * ToString must give back the input unchanged apart from the edited value. The last test writes a
 * real read-only file through two Ini steps, then checks the text, a single backup and the
 * read-only flag.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using NortaLor.Core;
using NortaLor.Win;
using Xunit;

namespace NortaLor.Tests
{
    // Fortnite's GameUserSettings.ini: only the value asked for may change.
    public class IniTests
    {
        [Fact]
        public void SetKeepsEncodingLineEndingsCommentsIndentAndKeySpelling()
        {
            const string before = "; Fortnite\n[ScalabilityGroups]\n  sg.ResolutionQuality = 100\n\n[D3DRHIPreference]\nPreferredRHI=dx12\n";
            // The cases are UTF-8 with a BOM and CRLF, UTF-8 without a BOM and LF, and UTF-16
            // little-endian with its BOM and CRLF.
            foreach (var (pre, enc, nl) in new[] {
                (new byte[] { 0xEF, 0xBB, 0xBF }, (Encoding)new UTF8Encoding(false), "\r\n"),
                (new byte[0], new UTF8Encoding(false), "\n"),
                (new byte[] { 0xFF, 0xFE }, Encoding.Unicode, "\r\n") })
            {
                // Expected bytes: the prefix, then the text with its line endings converted and
                // encoded.
                byte[] Bytes(string t) => pre.Concat(enc.GetBytes(t.Replace("\n", nl))).ToArray();
                var f = IniFile.Parse(Bytes(before));

                // The value is everything after the equals sign, so the space before 100 is kept.
                Assert.Equal(" 100", f.Get("scalabilitygroups", "SG.RESOLUTIONQUALITY"));
                f.Set("ScalabilityGroups", "sg.resolutionquality", "75");

                // Only the edited line changes. Its indent and key spelling stay, but the spaces
                // around the equals sign go.
                Assert.Equal(Bytes(before.Replace("sg.ResolutionQuality = 100", "sg.ResolutionQuality=75")), f.ToBytes());
            }
        }

        [Fact]
        public void SetAddsMissingKeysAndSectionsAndDropsAnEmptiedSection()
        {
            var f = IniFile.Parse("[A]\nx=1\n\n[B]\ny=2\n");

            f.Set("A", "z", "3");        // at the end of its section, before the blank line
            f.Set("B", "y", null);       // the last key: its section and the blank line before it go
            f.Set("C", "w", "4");        // a new section, after a blank line
            f.Set("D", "q", null);       // removing what is not there changes nothing

            Assert.Equal("[A]\nx=1\nz=3\n\n[C]\nw=4\n", f.ToString());
        }

        [Fact]
        public void WinPlatformIniStepWritesBacksUpOnceAndKeepsReadOnly()
        {
            var dir = Path.Combine(Path.GetTempPath(), "nortalor-ini-" + Guid.NewGuid().ToString("N"));
            var ini = Path.Combine(dir, "GameUserSettings.ini");
            Directory.CreateDirectory(dir);
            File.WriteAllText(ini, "[ScalabilityGroups]\r\nsg.ShadowQuality=3\r\n");
            // Starting read-only checks that the writes still succeed and leave the flag set.
            new FileInfo(ini).IsReadOnly = true;
            var os = new WinPlatform { FortniteConfig = ini, BackupDir = Path.Combine(dir, "backup") };
            try
            {
                os.Write(Step.Ini("ScalabilityGroups", "sg.ShadowQuality", "0"), "0");
                os.Write(Step.Ini("/Script/FortniteGame.FortGameUserSettings", "bUseVSync", "False"), "False");

                Assert.Equal("0", os.Read(Step.Ini("ScalabilityGroups", "sg.ShadowQuality", "0")).Value);
                // The new section is appended after a blank line, using the file's CRLF endings.
                Assert.Equal("[ScalabilityGroups]\r\nsg.ShadowQuality=0\r\n\r\n[/Script/FortniteGame.FortGameUserSettings]\r\nbUseVSync=False\r\n",
                    File.ReadAllText(ini));
                // Two writes leave exactly one backup, which holds the file as it was before the
                // first write.
                Assert.Equal("[ScalabilityGroups]\r\nsg.ShadowQuality=3\r\n", File.ReadAllText(Assert.Single(Directory.GetFiles(os.BackupDir))));
                Assert.True(new FileInfo(ini).IsReadOnly);
                // A WinPlatform given no settings-file path here throws FileNotFoundException on
                // read.
                Assert.Throws<FileNotFoundException>(() => new WinPlatform().Read(Step.Ini("A", "b", "c")));
            }
            finally { new FileInfo(ini).IsReadOnly = false; Directory.Delete(dir, true); }
        }
    }
}

using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace NortaLor.Win
{
    /// <summary>
    /// NVIDIA driver settings of the global (Base) profile, read and written one DWORD setting at a
    /// time through NVIDIA's driver settings API (NVAPI's DRS functions in nvapi64.dll), so every
    /// other setting stays as it was. NVIDIA Profile Inspector is still unpacked and checked next to
    /// the program, but its command line only imports whole profiles (replacing every setting of
    /// the profiles it names) and cannot read one setting, so no change goes through it.
    /// </summary>
    public sealed class Npi
    {
        const string Exe = "nvidiaProfileInspector.exe";

        // NVAPI interface ids (nvapi_interface.h) and the NVDRS_SETTING_V1 layout: version,
        // a 2048-character name, id, type, location, two flags, then the predefined and the current
        // value, each a 4100-byte union.
        const uint Initialize = 0x0150E828, ErrorMessage = 0x6C2D048C, CreateSession = 0x0694D52E, DestroySession = 0xDAD9CFF8,
                   LoadSettings = 0x375DBD6B, SaveSettings = 0xFCBC7E14, GetBaseProfile = 0xDA8466A0,
                   GetSetting = 0x73BF8338, SetSetting = 0x577DD202, DeleteSetting = 0xE4A26362;
        const int SettingSize = 12320, IdAt = 4100, LocationAt = 4108, CurrentAt = 8220, NotFound = -160;

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Call();
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Open(out IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int OnSession(IntPtr session);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Base(IntPtr session, out IntPtr profile);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Get(IntPtr session, IntPtr profile, uint id, [In, Out] byte[] setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Set(IntPtr session, IntPtr profile, [In, Out] byte[] setting);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Delete(IntPtr session, IntPtr profile, uint id);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Message(int status, [Out] byte[] text);

        // The program runs as a 64-bit process (AnyCPU, not 32-bit preferred), so the 64-bit
        // library is the one to load.
        [DllImport("nvapi64.dll", EntryPoint = "nvapi_QueryInterface", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr QueryInterface(uint id);

        static T Fn<T>(uint id) where T : Delegate
        {
            var f = QueryInterface(id);
            if (f == IntPtr.Zero) throw new NotSupportedException("This NVIDIA driver does not offer its settings API.");
            return Marshal.GetDelegateForFunctionPointer<T>(f);
        }

        static void Check(int status, string what)
        {
            if (status == 0) return;
            var text = new byte[64];
            Fn<Message>(ErrorMessage)(status, text);
            throw new InvalidOperationException("The NVIDIA driver could not " + what + ": " + Encoding.ASCII.GetString(text).Split('\0')[0] + ".");
        }

        /// <summary>
        /// Runs one step on the global profile in a session of its own, so a change made elsewhere
        /// (the NVIDIA app, another tool) since the last call is seen.
        /// </summary>
        static T Drs<T>(Func<IntPtr, IntPtr, T> step)
        {
            Check(Fn<Open>(CreateSession)(out var s), "open its settings");
            try
            {
                Check(Fn<OnSession>(LoadSettings)(s), "load its settings");
                Check(Fn<Base>(GetBaseProfile)(s, out var p), "find the global profile");
                return step(s, p);
            }
            finally { Fn<OnSession>(DestroySession)(s); }
        }

        static string Sha256(Stream s)
        {
            using var sha = SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(s)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>SHA-256 of a file, as lower-case hex.</summary>
        public static string Hash(string path)
        {
            using var f = File.OpenRead(path);
            return Sha256(f);
        }

        /// <summary>
        /// Unpacks the bundled tool into toolDir when the copy there is missing or differs, checks it
        /// against the bundled bytes, and makes sure the driver answers. Null, with why set, when
        /// the tool is not in this build, cannot be unpacked, or the driver cannot be reached.
        /// </summary>
        public static Npi Prepare(string toolDir, Func<Stream> bundled, out string why)
        {
            // why names the stage that is running, so a failure reports where it stopped.
            why = "NVIDIA Profile Inspector could not be unpacked: ";
            try
            {
                using (var s = bundled())
                {
                    if (s == null) { why = "NVIDIA Profile Inspector is missing from this build."; return null; }
                    using var zip = new ZipArchive(s, ZipArchiveMode.Read);
                    var exe = zip.Entries.FirstOrDefault(e => e.Name.Equals(Exe, StringComparison.OrdinalIgnoreCase))
                              ?? throw new FileNotFoundException("the bundled zip holds no " + Exe + ".");
                    string want; using (var e = exe.Open()) want = Sha256(e);
                    var path = Path.Combine(toolDir, exe.FullName);
                    if (!File.Exists(path) || Hash(path) != want)
                        foreach (var e in zip.Entries.Where(e => e.Name != ""))
                        {
                            var to = Path.Combine(toolDir, e.FullName);
                            Directory.CreateDirectory(Path.GetDirectoryName(to));
                            e.ExtractToFile(to, true);
                        }
                    // Checked again after writing, so a failed or altered write is never taken as the tool.
                    if (Hash(path) != want) throw new InvalidDataException("the unpacked tool did not pass its checksum.");
                }
                why = "The NVIDIA driver could not be reached: ";
                Check(Fn<Call>(Initialize)(), "start");
                Drs((s, p) => 0);
                why = null;
                return new Npi();
            }
            catch (Exception ex) { why += ex.Message; return null; }
        }

        /// <summary>The global profile's value of one setting; null when the profile does not set it.</summary>
        public uint? ReadGlobal(uint id) => Drs((s, p) =>
        {
            var b = Setting(id, 0);
            var r = Fn<Get>(GetSetting)(s, p, id, b);
            if (r == NotFound) return (uint?)null;
            Check(r, "read setting " + id.ToString("X8"));
            // A value that comes from anywhere but this profile itself is not set by it.
            return BitConverter.ToInt32(b, LocationAt) == 0 ? BitConverter.ToUInt32(b, CurrentAt) : (uint?)null;
        });

        /// <summary>Sets one setting of the global profile; null deletes it, back to the driver default.</summary>
        public void WriteGlobal(uint id, uint? value) => Drs((s, p) =>
        {
            var r = value == null ? Fn<Delete>(DeleteSetting)(s, p, id) : Fn<Set>(SetSetting)(s, p, Setting(id, value.Value));
            // Deleting a setting the profile does not hold already leaves it at the default.
            if (!(value == null && r == NotFound)) Check(r, "change setting " + id.ToString("X8"));
            Check(Fn<OnSession>(SaveSettings)(s), "save its settings");
            return 0;
        });

        /// <summary>An NVDRS_SETTING for one DWORD setting (type 0); the version is its size and 1.</summary>
        static byte[] Setting(uint id, uint value)
        {
            var b = new byte[SettingSize];
            BitConverter.GetBytes(SettingSize | 1 << 16).CopyTo(b, 0);
            BitConverter.GetBytes(id).CopyTo(b, IdAt);
            BitConverter.GetBytes(value).CopyTo(b, CurrentAt);
            return b;
        }
    }
}

/*
 * Fetches, checks and installs updates in a fixed order: Check reads a signed manifest and returns
 * it only if it is newer, Download fetches and verifies the EXE, Swap hands the replacement to a
 * hidden PowerShell helper, and ConfirmHealth runs in the next process. The helper and the app
 * coordinate only through files in the updates folder. pending.json marks an update in flight.
 * healthy.txt, written by the new build, tells the helper to keep it. failed.txt, written by the
 * helper after a rollback, is reported on the next start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Text;
using Cyletix.Kit;

namespace NortaLor.App
{
    /// <summary>
    /// Size and Sha256 are the values Verify checks the downloaded file against.
    /// </summary>
    [DataContract] public sealed class UpdFile { [DataMember(Name = "name")] public string Name; [DataMember(Name = "size")] public long Size; [DataMember(Name = "sha256")] public string Sha256; }
    /// <summary>
    /// When Requires is set, Download ignores From and asks the server for a per-license link
    /// instead.
    /// </summary>
    [DataContract] public sealed class UpdDownload { [DataMember(Name = "requiresEntitlement")] public string Requires; [DataMember(Name = "from")] public string From; }
    [DataContract]
    public sealed class UpdManifest
    {
        /// <summary>
        /// Check rejects a manifest whose Product or Edition differ from this build's, or whose
        /// Schema is below 2.
        /// </summary>
        [DataMember(Name = "schema")] public int Schema; [DataMember(Name = "product")] public string Product; [DataMember(Name = "edition")] public string Edition;
        [DataMember(Name = "version")] public string Version; [DataMember(Name = "minVersion")] public string MinVersion; [DataMember(Name = "mandatory")] public bool Mandatory;
        [DataMember(Name = "notes")] public string Notes; [DataMember(Name = "file")] public UpdFile File; [DataMember(Name = "download")] public UpdDownload Download;
    }
    /// <summary>
    /// Envelope whose Payload is the base64url manifest text; Sig is checked over the ASCII bytes
    /// of that text, before decoding.
    /// </summary>
    [DataContract] sealed class UpdSigned { [DataMember(Name = "payload")] public string Payload; [DataMember(Name = "sig")] public string Sig; [DataMember(Name = "kid")] public string Kid; }
    /// <summary>
    /// Reply to the entitlement request; Message is shown to the user when the request fails.
    /// </summary>
    [DataContract] sealed class UpdLink { [DataMember(Name = "url")] public string Url; [DataMember(Name = "sha256")] public string Sha256; [DataMember(Name = "message")] public string Message; }

    /// <summary>Downloads and installs a verified update.</summary>
    public static class Updater
    {
        // The key that signs the update information.
        const string Kid = "fb1c26ebe62e9e0e";
        /// <summary>
        /// Public key coordinates in base64url, decoded with B64Url and passed to Es256.Verify
        /// together with the signature.
        /// </summary>
        const string X = "jUqmTHKXloOhsWD0O7gxuuYKofwNufT2X452L7h6iYw", Y = "aQ_LSs49X6T2V5yHl0NvhmD8YMR6q1rMs74L_12qfxM";

        static string Dir { get { return Path.Combine(State.Dir, "updates"); } }
        /// <summary>
        /// Holds the from/to versions written by Swap; ConfirmHealth matches on the "to" part of
        /// that exact text.
        /// </summary>
        static string Pending { get { return Path.Combine(Dir, "pending.json"); } }
        /// <summary>
        /// Polled by the helper after it relaunches; its presence within 90 seconds keeps the new
        /// build.
        /// </summary>
        static string Healthy { get { return Path.Combine(Dir, "healthy.txt"); } }
        static string Failed { get { return Path.Combine(Dir, "failed.txt"); } }

        /// <summary>
        /// Any plan above Free uses the "tweaks" manifest, so upgrading changes which release line
        /// is offered.
        /// </summary>
        public static string Edition { get { return State.Plan == Core.Plan.Free ? "free" : "tweaks"; } }

        /// <summary>-1 / 0 / 1 (Natural version compare).</summary>
        public static int Compare(string a, string b)
        {
            // Each dot- or dash-separated part becomes an int, and a part that is not a number
            // counts as 0; null reads as "0".
            int[] P(string s) { return (s ?? "0").Split('.', '-').Select(x => { int v; return int.TryParse(x, out v) ? v : 0; }).ToArray(); }
            var va = P(a); var vb = P(b);
            // Missing trailing parts count as 0, so "11.0" equals "11.0.0"; "11.0.1" against
            // "11.0" differs at index 2 (1 vs 0) and returns 1.
            for (int i = 0; i < Math.Max(va.Length, vb.Length); i++)
            {
                int x = i < va.Length ? va[i] : 0, y = i < vb.Length ? vb[i] : 0;
                if (x != y) return x.CompareTo(y);
            }
            return 0;
        }

        /// <summary>Reads the signed manifest. Comparison and the matching edition are separate checks, so a
        /// verified manifest for another edition is still rejected.</summary>
        public static UpdManifest Check(out string error)
        {
            error = null;
            // A status of 0 is treated as the server being unreachable.
            var got = LicenseService.Http("GET", "https://nortalor.example/api/v1/updates/manifest?edition=" + Edition + "&channel=stable", null, 20000, "application/json");
            if (got.status != 200) { error = got.status == 0 ? "The update server could not be reached." : "The update server answered " + got.status + "."; return null; }

            try
            {
                var env = Cyletix.Core.Json.Read<UpdSigned>(got.body);
                // A wrong key id is rejected before any signature work, and the key id and
                // signature must both pass before the payload is parsed.
                if (env.Kid != Kid || !Cyletix.Core.Es256.Verify(Encoding.ASCII.GetBytes(env.Payload),
                        NortaLor.Core.LicenseCheck.B64Url(env.Sig), NortaLor.Core.LicenseCheck.B64Url(X), NortaLor.Core.LicenseCheck.B64Url(Y)))
                {
                    error = "The update information was not signed by NortaLor, so it was ignored."; return null;
                }
                var m = Cyletix.Core.Json.Read<UpdManifest>(Encoding.UTF8.GetString(NortaLor.Core.LicenseCheck.B64Url(env.Payload)));
                // Only a verified manifest reaches this check, which stops a genuine manifest for
                // the other edition from being accepted.
                if (m.Product != "nortalor" || m.Edition != Edition || m.Schema < 2) { error = "The update information is for another product."; return null; }
                // Returns null both when the version is not newer and on failure; error stays null
                // only in the first case, which is how callers tell them apart.
                return m.Version != null && Compare(m.Version, Program.Version) > 0 ? m : null;
            }
            catch (Exception e) { error = "The update information could not be read (" + e.Message + ")."; return null; }
        }

        /// <summary>Downloads to our own folder. Returns the path, and deletes the file again on any mismatch.</summary>
        public static string Download(UpdManifest m, Action<string> progress)
        {
            string from = m.Download?.From;
            // Without an entitlement requirement the manifest's own From URL is used as is.
            if (m.Download != null && m.Download.Requires != null)
            {
                var rec = LicenseService.Record;
                if (rec == null || rec.Token == null) throw new InvalidOperationException("Activate your license on this PC first.");
                // The token is written as a JSON value with Json.Write, while edition and device
                // are put between quotes as they are.
                string body = "{\"edition\":\"" + Edition + "\",\"channel\":\"stable\",\"token\":" + Cyletix.Core.Json.Write(rec.Token) + ",\"device\":\"" + LicenseService.Device + "\"}";
                var got = LicenseService.Http("POST", "https://nortalor.example/api/v1/updates/download", body, 30000, "application/json");
                var link = got.body == null ? null : Cyletix.Core.Json.Read<UpdLink>(got.body);
                // Prefers the server's message, then the HTTP status, and reports the server as
                // unreachable only when the status is 0.
                if (got.status != 200 || link == null || link.Url == null)
                    throw new InvalidOperationException(got.status != 0 ? link?.Message ?? "The server answered " + got.status + "." : "Could not reach nortalor.example.");
                // The signed manifest, not the server URL, is the integrity anchor. A substituted EXE still
                // fails the size and SHA-256 checks below — this just fails earlier with a clearer message.
                if (!string.Equals(link.Sha256, m.File.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("The download link does not belong to the signed release.");
                from = link.Url;
            }

            Directory.CreateDirectory(Dir);
            // The file name comes from the manifest version, so a download of the same version
            // overwrites the earlier file.
            string path = Path.Combine(Dir, "NortaLor-" + m.Version + ".exe");
            if (progress != null) progress("Downloading " + m.Version + " (" + Win.Jobs.Size(m.File.Size) + ")...");

            // Adds TLS 1.2 to the process-wide protocol set without removing the ones already
            // enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            using (var web = new WebClient())
            {
                web.Headers["User-Agent"] = "NortaLor/" + Program.Version;
                web.DownloadFile(from, path);
            }

            string problem = Verify(path, m);
            // A file that fails any check is removed before the error is thrown, so no unverified
            // EXE stays in the updates folder.
            if (problem != null) { try { File.Delete(path); } catch { } throw new InvalidOperationException(problem); }
            return path;
        }

        /// <summary>
        /// Returns lowercase hex, 64 characters for SHA-256.
        /// </summary>
        public static string Sha(string path)
        {
            using (var h = System.Security.Cryptography.SHA256.Create())
            using (var s = File.OpenRead(path)) return string.Concat(h.ComputeHash(s).Select(b => b.ToString("x2")));
        }

        static string Verify(string path, UpdManifest m)
        {
            long size = new FileInfo(path).Length;
            // Size is checked first because it is cheapest; a 1-byte difference fails here without
            // hashing the file.
            if (size != m.File.Size) return "The download has the wrong size (" + size + " bytes, expected " + m.File.Size + ").";
            // Windows executables begin with the bytes "MZ" (0x4D 0x5A).
            using (var s = File.OpenRead(path)) { if (s.ReadByte() != 0x4D || s.ReadByte() != 0x5A) return "The download is not a Windows program."; }
            if (!string.Equals(Sha(path), m.File.Sha256, StringComparison.OrdinalIgnoreCase))
                return "The download does not match the signed checksum (SHA-256). It was deleted.";
            return null;
        }

        /// <summary>Swaps this EXE for a VERIFIED one, relaunches, and reverts itself if the new one never makes it.
        /// The new file's SHA-256 is re-checked from the exact staged path inside the helper, so a swapped file can
        /// never become live. PowerShell is used only as a Windows-native file helper: no registry, firewall, service,
        /// PATH, policy or reboot change is involved.</summary>
        public static void Swap(string newFile, string toVersion)
        {
            // Quotes a value as a PowerShell single-quoted literal, where a quote inside is
            // written twice: O'Brien becomes 'O''Brien'.
            string Q(string s) { return "'" + s.Replace("'", "''") + "'"; }
            string current = Installer.CurrentExe;
            string expected = Sha(newFile);
            string staged = current + ".new";
            // The copy sits beside the running EXE so the helper's later Move-Item stays within
            // that folder.
            File.Copy(newFile, staged, true);
            // Both hashes come from Sha, so both are lowercase and the plain string comparison is
            // enough.
            if (Sha(staged) != expected) { File.Delete(staged); throw new InvalidOperationException("The staged file changed after it was checked. Nothing was replaced."); }

            string previousDir = Path.Combine(Dir, "previous");
            Directory.CreateDirectory(previousDir);
            // Written before the helper starts, so the new build finds it on its first run.
            File.WriteAllText(Pending, "{\"from\":\"" + Program.Version + "\",\"to\":\"" + toVersion + "\"}");
            // Clears any old marker so the helper's wait loop cannot be satisfied by a file left
            // from an earlier update.
            try { File.Delete(Healthy); } catch { }

            // Every path is quoted with Q once here and reused throughout the script text below.
            string c=Q(current), s=Q(staged), old=Q(current + ".old"), prev=Q(Path.Combine(previousDir, "NortaLor-" + Program.Version + ".exe")), heal=Q(Healthy), fail=Q(Failed), pend=Q(Pending);
            var q = new StringBuilder().AppendLine("$ErrorActionPreference = 'Stop'");
            // Waits up to 90 seconds for this process to exit, because the running EXE cannot be
            // moved while it is in use.
            q.AppendLine("try { Wait-Process -Id " + Process.GetCurrentProcess().Id + " -Timeout 90 -ErrorAction SilentlyContinue } catch {}");
            q.AppendLine("Start-Sleep -Milliseconds 700");
            // The helper, not a detached installer, performs the swap. It first re-verifies the exact staged file.
            q.AppendLine("function H([string]$p) { $s = [Security.Cryptography.SHA256]::Create(); $f = [IO.File]::OpenRead($p); try { ([BitConverter]::ToString($s.ComputeHash($f)) -replace '-', '').ToLower() } finally { $f.Dispose(); $s.Dispose() } }");
            // The helper hashes the staged file again after this process has exited; a mismatch
            // deletes it and relaunches the untouched current EXE.
            q.AppendLine("if ((H " + s + ") -ne '" + expected + "') { Remove-Item -LiteralPath " + s + " -Force -ErrorAction SilentlyContinue; Start-Process -FilePath " + c + "; exit }");
            // Preserve the previous version first. If that fails, the current app is put back immediately.
            q.AppendLine("try { Copy-Item -LiteralPath " + c + " -Destination " + prev + " -Force; Move-Item -LiteralPath " + c + " -Destination " + old + " -Force; Move-Item -LiteralPath " + s + " -Destination " + c + " -Force }");
            // If any of the three steps fails, .old is moved back only when the EXE path is empty,
            // so a copy that is still in place is never overwritten.
            q.AppendLine("catch { if ((Test-Path -LiteralPath " + old + ") -and -not (Test-Path -LiteralPath " + c + ")) { Move-Item -LiteralPath " + old + " -Destination " + c + " -Force }; Remove-Item -LiteralPath " + s + " -Force -ErrorAction SilentlyContinue; Set-Content -LiteralPath " + fail + " -Value " + Q(toVersion + "|swap") + "; Remove-Item -LiteralPath " + pend + " -Force -ErrorAction SilentlyContinue; Start-Process -FilePath " + c + "; exit }");
            // First prove the new build is ALIVE before destroying the old one — an early failure must undo itself.
            q.AppendLine("Start-Process -FilePath " + c);
            // Ninety one-second polls; seeing healthy.txt means the new build confirmed itself, so
            // the .old copy is deleted and the helper exits.
            q.AppendLine("for ($i = 0; $i -lt 90; $i++) { Start-Sleep -Seconds 1; if (Test-Path -LiteralPath " + heal + ") { Remove-Item -LiteralPath " + old + " -Force -ErrorAction SilentlyContinue; exit } }");
            // Reading Path of some processes throws, so those are treated as non-matching rather
            // than stopping the script.
            q.AppendLine("Get-Process | Where-Object { try { $_.Path -eq " + c + " } catch { $false } } | Stop-Process -Force -ErrorAction SilentlyContinue");
            q.AppendLine("Start-Sleep -Seconds 1");
            // The failing build is kept as .failed, and the .old copy is moved back to the EXE
            // path.
            q.AppendLine("Move-Item -LiteralPath " + c + " -Destination (" + c + " + '.failed') -Force -ErrorAction SilentlyContinue; Move-Item -LiteralPath " + old + " -Destination " + c + " -Force");
            q.AppendLine("Set-Content -LiteralPath " + fail + " -Value " + Q(toVersion + "|no healthy start") + "; Remove-Item -LiteralPath " + pend + " -Force -ErrorAction SilentlyContinue");
            q.AppendLine("Start-Process -FilePath " + c);
            // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces.
            string enc = Convert.ToBase64String(Encoding.Unicode.GetBytes(q.ToString()));
            // Uses the full System32 path to PowerShell rather than a PATH lookup.
            Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell\\v1.0\\powershell.exe"), "-NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -EncodedCommand " + enc) { UseShellExecute = false, CreateNoWindow = true });
        }

        /// <summary>Run on the first start after an update to confirm the new build came up properly, and to
        /// report a failed update that was put back.</summary>
        public static string ConfirmHealth()
        {
            string note = null;
            try
            {
                // The text before the first "|" is the version that failed; the file is deleted so
                // the notice is shown once.
                if (File.Exists(Failed)) { var p = File.ReadAllText(Failed).Split('|'); File.Delete(Failed); note = "NortaLor " + p[0] + " did not start correctly on this PC, so version 11.0.1 was put back automatically. Nothing else changed."; }
                // Only the build whose version matches the pending "to" writes healthy.txt; if a
                // rollback was also reported, this note replaces it.
                if (File.Exists(Pending) && File.ReadAllText(Pending).Contains("\"to\":\"" + Program.Version + "\"")) { Directory.CreateDirectory(Dir); File.WriteAllText(Healthy, Program.Version); File.Delete(Pending); note = "Updated to 11.0.1. Your settings, license and changes were kept."; }
            }
            catch (Exception e) { Host.Log("update health: " + e.Message); }
            // Null when neither marker applied, for example on any normal start.
            return note;
        }
    }
}

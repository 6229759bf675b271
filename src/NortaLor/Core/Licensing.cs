/*
 * Decides which plan the app unlocks from a locally saved license, without any network call. A
 * LicenseRecord holds either a signed token or, for the "ls" kind, a key with the time of its last
 * online check. PlanOf checks a token through Read, which verifies the signature against the
 * public key given to the constructor and then checks the payload fields, the device and the
 * expiry; for "ls" it checks the hardware id and a 14-day grace window. Helpers validate and
 * format typed keys, hash hardware identifiers into a 16-hex-character device id, and migrate the
 * older session file through MiniJson. Plans and PlanText map tier names to Plan values and
 * display text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Cyletix.Core;

namespace NortaLor.Core
{
    /// <summary>Payload of a signed license token.</summary>
    [DataContract] public sealed class TokenPayload
    {
        [DataMember(Name = "v")] public int V;
        [DataMember(Name = "typ")] public string Typ;
        [DataMember(Name = "kid")] public string Kid;
        [DataMember(Name = "product")] public string Product;
        [DataMember(Name = "key")] public string Key;
        [DataMember(Name = "acct")] public string Acct;
        [DataMember(Name = "tier")] public string Tier;
        [DataMember(Name = "lvl")] public string Lvl;
        [DataMember(Name = "feat")] public List<string> Feat;
        [DataMember(Name = "dev")] public string Dev;
        /// <summary>
        /// Iat and Exp are Unix seconds; IssuedUtc and ExpiresUtc convert them to UTC.
        /// </summary>
        [DataMember(Name = "iat")] public long Iat;
        [DataMember(Name = "exp")] public long Exp;
        public DateTime IssuedUtc => DateTimeOffset.FromUnixTimeSeconds(Iat).UtcDateTime;
        public DateTime ExpiresUtc => DateTimeOffset.FromUnixTimeSeconds(Exp).UtcDateTime;
        /// <summary>
        /// Lvl takes precedence over Tier. A missing or unknown name maps to Free through
        /// Plans.FromServer.
        /// </summary>
        public Plan Plan => Plans.FromServer(Lvl ?? Tier);
        /// <summary>
        /// True only when Key is that fixed marker and an account id is present. PlanOf uses it
        /// only to choose the lapse message.
        /// </summary>
        public bool ViaDiscord => Key == "discord" && !string.IsNullOrEmpty(Acct);
    }

    /// <summary>A license in the local file. A key license keeps the signed token; a Lemon Squeezy
    /// license keeps the key.</summary>
    [DataContract] public sealed class LicenseRecord
    {
        /// <summary>
        /// New records default to version 10. The Order values fix the order in which members are
        /// serialized.
        /// </summary>
        [DataMember(Order = 1)] public int V = 10;
        /// <summary>
        /// "ls" selects the hardware-id and grace-window path in PlanOf; any other value goes
        /// through token verification.
        /// </summary>
        [DataMember(Order = 2)] public string Kind;
        [DataMember(Order = 3)] public string Token;
        [DataMember(Order = 4)] public string Tail;
        [DataMember(Order = 5)] public string Username;
        [DataMember(Order = 6)] public string Until;
        [DataMember(Order = 7)] public string LsKey;
        [DataMember(Order = 8)] public string LsInstance;
        [DataMember(Order = 9)] public string LsTier;
        [DataMember(Order = 10)] public string LsHwid;
        /// <summary>
        /// Must parse as a round-trip date string, or PlanOf treats the license as lapsed.
        /// </summary>
        [DataMember(Order = 11)] public string LsChecked;
        [DataMember(Order = 12)] public string Activated;
    }

    /// <summary>Offline verification of a saved license.</summary>
    public sealed class LicenseCheck
    {
        /// <summary>
        /// Public key coordinates, decoded once in the constructor.
        /// </summary>
        readonly byte[] qx, qy;
        public readonly string Kid;
        /// <summary>
        /// A replaceable clock, so expiry and grace checks can run against a fixed time.
        /// </summary>
        public Func<DateTime> Now = () => DateTime.UtcNow;

        public LicenseCheck(string x, string y, string kid) { qx = B64Url(x); qy = B64Url(y); Kid = kid; }

        public static byte[] B64Url(string s)
        {
            var t = (s ?? "").Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops. A 43-character input has 43 % 4 = 3, so
            // one "=" is added. A length with remainder 1 is left alone, and Convert then throws.
            switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; }
            return Convert.FromBase64String(t);
        }

        /// <summary>
        /// The payload segment must be 20 to 3000 characters and the signature 80 to 90. A 64-byte
        /// signature encodes to 86 unpadded characters.
        /// </summary>
        static readonly Regex TokenRe = new Regex("^([A-Za-z0-9_-]{20,3000})\\.([A-Za-z0-9_-]{80,90})$");

        /// <summary>Returns the payload when <paramref name="token"/> is genuine, or null.</summary>
        public TokenPayload Read(string token)
        {
            var m = TokenRe.Match(token ?? "");
            if (!m.Success) return null;
            try
            {
                var sig = B64Url(m.Groups[2].Value);
                // The signature covers the ASCII text of the encoded first segment, so it is
                // checked before anything is decoded or parsed.
                if (!Es256.Verify(Encoding.ASCII.GetBytes(m.Groups[1].Value), sig, qx, qy)) return null;
                using (var ms = new MemoryStream(B64Url(m.Groups[1].Value)))
                {
                    // Fields missing from the JSON keep their defaults, so a payload without "v"
                    // has V = 0 and is rejected on the next line.
                    var p = (TokenPayload)new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(TokenPayload)).ReadObject(ms);
                    if (p == null || p.V != 1 || p.Typ != "cyletix-license" || p.Product != "tweaks") return null;
                    // A key-id mismatch rejects the token only when both ids are set; a null on
                    // either side passes.
                    if (Kid != null && p.Kid != null && p.Kid != Kid) return null;
                    return p;
                }
            }
            catch { return null; }
        }

        /// <summary>What the saved license means right now. <paramref name="why"/> explains a lapse.</summary>
        public Plan PlanOf(LicenseRecord r, string device16, string hwid, out string why, out TokenPayload payload)
        {
            // why stays empty whenever a paid plan is returned.
            why = ""; payload = null;
            if (r == null) return Plan.Free;
            if (r.Kind == "ls")
            {
                // The hardware id is compared exactly here, while the token path ignores case when
                // comparing Dev.
                if (r.LsHwid != hwid) { why = "The saved license belongs to another PC. Enter your key to activate it here."; return Plan.Free; }
                var p = Plans.FromServer(r.LsTier);
                if (p != Plan.Premium && p != Plan.Ultimate) { why = "The saved license could not be read."; return Plan.Free; }
                DateTime chk;
                // A check 15 days before Now gives 15 > 14 and lapses to Free; exactly 14.0 days
                // still passes. A missing or unparsable LsChecked also lapses. RoundtripKind keeps
                // any offset or "Z", so ToUniversalTime converts correctly.
                if (!DateTime.TryParse(r.LsChecked, null, System.Globalization.DateTimeStyles.RoundtripKind, out chk)
                    || (Now() - chk.ToUniversalTime()).TotalDays > LsGraceDays)
                { why = "Your license has not been checked online for " + LsGraceDays + " days. Connect to the internet and open the app."; return Plan.Free; }
                return p;
            }
            var tok = Read(r.Token);
            if (tok == null) { why = "The saved license could not be verified. Enter your key or sign in again."; return Plan.Free; }
            // payload is set before the device and expiry checks, so the caller receives it even
            // when the plan lapses.
            payload = tok;
            if (!string.Equals(tok.Dev, device16, StringComparison.OrdinalIgnoreCase))
            { why = "The saved license belongs to another PC. Enter your key to activate it here."; return Plan.Free; }
            // The comparison is >=, so the license is already lapsed at exactly ExpiresUtc.
            if (Now() >= tok.ExpiresUtc)
            { why = tok.ViaDiscord ? "Your Discord sign-in has not been checked online for a while (or your access ended). Connect to the internet so it can renew." : "Your license has not been checked online for 14 days. Connect to the internet and open the app."; return Plan.Free; }
            return tok.Plan;
        }

        // -- keys -----------------------------------------------------------

        public const int LsGraceDays = 14;

        // Crockford-style, without the look-alikes O I 0 1.
        const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        /// <summary>
        /// Matches the 8-4-4-4-12 hex shape, which FormatProblem uses to tell "ls" keys apart from
        /// native keys.
        /// </summary>
        static readonly Regex LsRe = new Regex("^[0-9A-Fa-f]{8}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{4}-[0-9A-Fa-f]{12}$");

        /// <summary>
        /// " ab-cd " becomes "ABCD": the key is uppercased, then every character outside A–Z and
        /// 0–9 is removed.
        /// </summary>
        public static string Normalize(string key) { return Regex.Replace((key ?? "").ToUpperInvariant(), "[^A-Z0-9]", ""); }
        /// <summary>
        /// Only 20-character keys are grouped as 5-5-5-5; other input is returned unchanged.
        /// </summary>
        public static string Pretty(string norm) { return norm.Length == 20 ? norm.Substring(0, 5) + "-" + norm.Substring(5, 5) + "-" + norm.Substring(10, 5) + "-" + norm.Substring(15) : norm; }
        public static bool IsLemonSqueezy(string key) { return LsRe.IsMatch((key ?? "").Trim()); }

        /// <summary>Problem text, or null when activation may proceed.</summary>
        public static string FormatProblem(string key)
        {
            // Keys with the "ls" shape skip the native format checks entirely.
            if (IsLemonSqueezy(key)) return null;
            var n = Normalize(key);
            if (n.Length == 0) return "Enter your NortaLor key.";
            // The alphabet is checked before the length, so a short key containing an O gets this
            // message rather than the length message.
            if (n.Any(c => Alphabet.IndexOf(c) < 0)) return "Keys never contain the letters O or I, or the digits 0 or 1. Please check what you typed.";
            if (n.Length != 20) return "That key is the wrong length. Keys look like XXXXX-XXXXX-XXXXX-XXXXX.";
            return null;
        }

        /// <summary>"premium" unless the name says "Ultimate" (case-insensitive).</summary>
        public static string LsTier(string productAndVariant) { return (productAndVariant ?? "").ToLowerInvariant().Contains("ultimate") ? "ultimate" : "premium"; }

        // -- device id ----------------------------------------------------------

        /// Blank, all-zero, all-F or placeholder values mean no real per-device ID.
        public static string DeviceId(string uuid, string cpuId, string boardSerial, string machineGuid)
        {
            // Treats as missing any value that is blank, consists only of 0, F or '-', or starts
            // with one of these placeholder phrases. The CPU id is never filtered.
            var bad = new Regex("^\\s*$|^[0F-]+$|^(To be filled|Default string|None|N/A|System Serial|Not Specified|Base Board Serial)", RegexOptions.IgnoreCase);
            if (bad.IsMatch(uuid ?? "")) uuid = "";
            if (bad.IsMatch(boardSerial ?? "")) boardSerial = "";
            // A blank UUID and a board serial of "Default string" give "|cpu|", which then gets
            // the machine GUID appended.
            var raw = (uuid + "|" + cpuId + "|" + boardSerial);
            // MachineGuid resets on every Windows reinstall, so it is used only when UUID and
            // board serial are both missing.
            if (uuid == "" && boardSerial == "" && !string.IsNullOrEmpty(machineGuid)) raw += "|" + machineGuid;
            // The fixed prefix and the raw string are hashed with SHA-256, and the first 8 bytes
            // become 16 lowercase hex characters.
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes("cyletix-device|" + raw)).Take(8).Select(x => x.ToString("x2")));
        }

        // -- one-time migration from the old session file -----------------------

        /// <summary>Converts an old session file into a license record, or null when it holds none.</summary>
        public static LicenseRecord FromOld(string json)
        {
            var root = MiniJson.Parse(json); var o = root as Dictionary<string, object>;
            // S reads a field as an invariant-culture string, or null when the field is missing or
            // JSON null. It runs only after the null check on o.
            Func<string, string> S = k => { object v; return o.TryGetValue(k, out v) && v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture) : null; };
            if (o == null) return null;
            // The "ls" form is tested first, so a file with both type "ls" and a token becomes an
            // "ls" record.
            if (S("type") == "ls" && S("key") != null)
                return new LicenseRecord { Kind = "ls", LsKey = S("key"), LsInstance = S("instance"), LsTier = S("tier"), LsHwid = S("hwid"), LsChecked = S("checked"), Tail = S("tail"), Activated = S("activated") };
            if (S("token") != null)
                return new LicenseRecord { Kind = "key", Token = S("token"), Tail = S("tail"), Activated = S("activated") };
            return null;
        }
    }

    /// <summary>What each plan includes, for the settings screen.</summary>
    public static class PlanText
    {
        /// <summary>
        /// Ordered from Free to Pro; each entry pairs a headline with the items shown for that
        /// plan.
        /// </summary>
        public static readonly (Plan plan, string headline, string[] items)[] All = new[]
        {
            (Plan.Free, "The essentials, free.", new[] {
                "Fortnite basics: V-Sync and motion blur off, Nanite / Lumen off, mouse acceleration off, FPS counter",
                "Highest refresh rate, Game Mode, background recording off",
                "Troubleshooting and clean-up", "Benchmark (one run before and after)", "Windows Customization" }),
            (Plan.Premium, "Fortnite performance settings.", new[] {
                "Everything in Free",
                "Performance Mode and low-cost graphics",
                "Potato Clear",
                "Best performance power mode",
                "High-performance GPU on laptops",
                "Background apps (Edge, Delivery Optimization, forced restarts)" }),
            (Plan.Ultimate, "Every optimization and the one-click modes.", new[] {
                "Everything in Premium",
                "0 DELAY and MAX FPS modes",
                "Potato Max and Potato Ultra",
                "NVIDIA driver settings (NVIDIA cards)",
                "Exclusive fullscreen, frame cap, windowed-game optimizations",
                "Privacy settings" }),
            (Plan.Pro, "Ultimate plus the tools to prove and manage it.", new[] {
                "Everything in Ultimate",
                "A/B optimization test: measure one change at a time",
                "Benchmark series (3+ runs per side, noise-aware results)",
                "Game Session: close chosen apps while Fortnite runs",
                "Startup manager and hardware check (RAM speed, channels, drivers)",
                "Fortnite settings profiles",
                "Connection check (region ping, bufferbloat)",
                "Windows repair" }),
        };
    }

    public static class Plans
    {
        /// <summary>Maps the server tier name ("premium", "ultimate", "pro"/"ascendant", anything else = free). Case-insensitive.</summary>
        public static Plan FromServer(string tier)
        {
            // Matching ignores case, "ascendant" is an alias for Pro, and null or any unlisted
            // name gives Free.
            switch ((tier ?? "").ToLowerInvariant()) { case "premium": return Plan.Premium; case "ultimate": return Plan.Ultimate; case "ascendant": case "pro": return Plan.Pro; default: return Plan.Free; }
        }

        /// <summary>
        /// Any value not listed, including Free itself, is shown as "Free".
        /// </summary>
        public static string Name(Plan p) { switch (p) { case Plan.Premium: return "Premium"; case Plan.Ultimate: return "Ultimate"; case Plan.Pro: return "Pro"; default: return "Free"; } }
    }
}

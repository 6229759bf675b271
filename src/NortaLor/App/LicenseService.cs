/*
 * Keeps the app's license state, a saved record, the plan it unlocks, its verified token payload
 * and a user-facing note, and changes it only through the license server or the Lemon Squeezy
 * license API. Load reads or adopts a record, and every path that changes the record passes it to
 * Evaluate, which asks LicenseCheck for the plan and raises Changed when the plan differs.
 * Activation, Discord sign-in and refresh make blocking HTTP calls through Http, which reduces
 * every failure to status 0. Refresh and PollDiscord hand their record and plan changes to
 * Host.OnUi so those happen on the UI thread. Device and Hwid are worked out once from WMI and the
 * registry and reused for every request.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Cyletix.Core;
using Cyletix.Kit;
using NortaLor.Core;

namespace NortaLor.App
{
    /// <summary>
    /// Everything that talks to the license server on behalf of the license:
    /// activation, refresh, removal, Discord sign-in, and the Lemon Squeezy
    /// keys.
    ///
    /// Everything here is best effort: a request that cannot reach the
    /// server leaves the current license as it is.
    /// </summary>
    public static class LicenseService
    {
        public const string Base = "https://license-server.example";

        // The public key that tokens are verified against locally.
        const string X = "ruAvib5XPD1C7yViA7zM3m9duESOUA13pwVueK20X5o";
        const string Y = "NaUcijfG_yegUSvW6xqc4KtinzRDYF467EFmw58MgYQ";
        const string Kid = "4873e185f7a74085";

        const string LiveX = X, LiveY = Y, LiveKid = Kid;

        const string LsApi = "https://api.lemonsqueezy.com/v1/licenses";
        public static readonly TimeSpan RefreshAfter = TimeSpan.FromHours(6);

        /// <summary>
        /// The verifier built from the embedded public key; Adopt, Evaluate and every token check
        /// below go through it, and since the field is public and writable, replacing it changes
        /// what all of them accept.
        /// </summary>
        public static LicenseCheck Check = new LicenseCheck(X, Y, Kid);

        /// <summary>
        /// Record, Plan and Payload move together: Evaluate sets Plan and Payload from Record, and
        /// Forget and UseFake clear or set all three at once.
        /// </summary>
        public static LicenseRecord Record { get; private set; }
        public static Plan Plan { get; private set; } = Plan.Free;
        public static TokenPayload Payload { get; private set; }

        /// <summary>Set when the record was adopted from an older install's
        /// folder on this PC.</summary>
        public static string AdoptedFrom { get; private set; }
        /// <summary>Why the license is not working, if it is not.</summary>
        public static string Note { get; private set; } = "";

        /// <summary>Raised whenever the plan changes.</summary>
        public static event Action Changed = delegate { };

        /// <summary>
        /// Cached on first read, so the WMI and registry queries run at most once per process
        /// unless ComputeDevice returns null.
        /// </summary>
        static string device;
        public static string Device =>
            device ?? (device = ComputeDevice());

        /// <summary>
        /// Returns the property of the first object the query yields, trimmed; no results, a null
        /// value or any WMI error all give an empty string rather than an exception.
        /// </summary>
        static string Wmi(string cls, string prop)
        {
            try
            {
                using (var s = new ManagementObjectSearcher("SELECT " + prop + " FROM " + cls))
                    foreach (ManagementObject o in s.Get())
                        return (Convert.ToString(o[prop]) ?? "").Trim();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Opens the 64-bit registry view so a 32-bit process reads the same MachineGuid as a
        /// 64-bit one; a missing key or value gives an empty string.
        /// </summary>
        static string MachineGuid()
        {
            try
            {
                using (var k = Microsoft.Win32.RegistryKey.OpenBaseKey(
                           Microsoft.Win32.RegistryHive.LocalMachine,
                           Microsoft.Win32.RegistryView.Registry64)
                       .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return k?.GetValue("MachineGuid") as string ?? "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// Empty parts from failed WMI or registry reads are still passed in, so the id is derived
        /// from whatever this machine could report.
        /// </summary>
        static string ComputeDevice() =>
            LicenseCheck.DeviceId(Wmi("Win32_ComputerSystemProduct", "UUID"),
                                  Wmi("Win32_Processor", "ProcessorId"),
                                  Wmi("Win32_BaseBoard", "SerialNumber"),
                                  MachineGuid());

        /// <summary>
        /// Cached like device; the Lemon Squeezy instance name and the stored LsHwid both come from
        /// this value.
        /// </summary>
        static string hwid;
        /// <summary>
        /// Hash of the machine GUID, the system UUID and the processor id.
        /// </summary>
        public static string Hwid => hwid ?? (hwid = ComputeHwid());
        static string ComputeHwid()
        {
            // The three parts are joined with "|" and hashed with SHA-256, and each of the 32
            // bytes is written as two lowercase hex digits, giving a 64-character string.
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(
                            MachineGuid() + "|" +
                            Wmi("Win32_ComputerSystemProduct", "UUID") + "|" +
                            Wmi("Win32_Processor", "ProcessorId")))
                        .Select(b => b.ToString("x2")));
        }

        // ---------------------------------------------------------- load/save

        static string FilePath => Path.Combine(State.Dir, "license10.json");

        /// <summary>
        /// Reads the saved record, adopts one from an older install when there
        /// is none, and works out the plan.
        /// </summary>
        public static void Load()
        {
            // Cleared first so that an unreadable or missing file leaves no stale record behind
            // before Adopt runs.
            Record = null;
            try
            {
                if (File.Exists(FilePath))
                    Record = Json.Read<LicenseRecord>(
                        File.ReadAllText(FilePath, Encoding.UTF8));
            }
            catch (Exception e) { Host.Log("license: " + e.Message); }
            // Adopt is tried only when there is no readable record, so an existing current record
            // always wins over an older install's file.
            if (Record == null) Adopt();
            Evaluate();
        }

        /// <summary>
        /// If this PC already has a license in an older build's folder, use
        /// it rather than asking again.
        /// </summary>
        static void Adopt()
        {
            // Folders are tried in the order listed and the first usable file wins because of the
            // break, so the first listed folder takes priority when several exist.
            var la = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            foreach (var dir in new[] { "NortaLorAscendant", "NortaLorUltimate",
                                        "NortaLor", "NortaLorFree" })
            {
                var file = Path.Combine(la, dir, "license4.dat");
                try
                {
                    if (!File.Exists(file)) continue;
                    var r = LicenseCheck.FromOld(File.ReadAllText(file, Encoding.UTF8));
                    if (r == null) continue;
                    // The plan is computed only to filter: the reason and payload are discarded.
                    Plan p = Check.PlanOf(r, Device, Hwid, out _, out _);
                    // Skips only a key record that unlocks nothing and whose token does not
                    // verify; a Free record of any other kind is still adopted.
                    if (p == Plan.Free && r.Kind == "key" && Check.Read(r.Token) == null) continue;
                    // Save writes the record into this build's own file, so the next Load finds it
                    // directly and Adopt is not tried again.
                    Save(r);
                    AdoptedFrom = "NortaLor (" + dir + ")";
                    Host.Log("license: adopted " + r.Kind + " license from " + dir);
                    break;
                }
                catch (Exception e) { Host.Log("license adopt " + dir + ": " + e.Message); }
            }
        }

        static void Save(LicenseRecord r)
        {
            // Creates the folder on first save; Record is set only after the JSON write, so a
            // throwing write leaves the in-memory record unchanged.
            Directory.CreateDirectory(State.Dir);
            Json.Save(FilePath, r);
            Record = r;
        }

        static void Evaluate()
        {
            var was = Plan;
            string why; TokenPayload p;
            // The plan comes only from LicenseCheck.PlanOf; a null record is passed through as is.
            Plan = Check.PlanOf(Record, Device, Hwid, out why, out p);
            Payload = p;
            // Note is updated only for a record that exists but unlocks nothing; a working plan
            // leaves the previous Note in place, which is why callers reset Note to "" before
            // calling Evaluate.
            if (Record != null && Plan == Plan.Free && why != "")
                Note = why;
            // Changed fires only on a plan change, so a refresh that keeps the same plan raises no
            // event.
            if (was != Plan) Changed();
        }

        /// <summary>Remove the license: back to Free, file deleted.</summary>
        public static void Forget(string why)
        {
            // A failed delete is only logged; the in-memory state is still reset below, so the app
            // shows Free even if the file survives until the next Load.
            try { if (File.Exists(FilePath)) File.Delete(FilePath); }
            catch (Exception e) { Host.Log("license: " + e.Message); }
            Record = null; Payload = null;
            Note = why ?? "";
            // Compared against the old plan so listeners are told only when the user actually
            // loses a plan.
            var was = Plan; Plan = Plan.Free;
            if (was != Plan) Changed();
        }

        /// <summary>Local preview only: nothing is written anywhere.  Shows a
        /// tier without a real key on this PC; the next Load() puts the real
        /// state back.</summary>
        public static void UseFake(Plan p, string kind = "key")
        {
            // A Free preview clears the record so Describe shows "Free"; any other tier gets a
            // fixed sample tail and username, and Changed is not raised.
            Record = p == Plan.Free ? null : new LicenseRecord
            { Kind = kind, Tail = "7KQ2M", Username = "cyletix_player" };
            Plan = p;
            Payload = null;
            Note = "";
        }

        /// <summary>
        /// Shows three masked groups and the stored last five characters, for example a tail of
        /// 7KQ2M becomes XXXXX-XXXXX-XXXXX-7KQ2M; no tail gives an empty string.
        /// </summary>
        public static string Masked =>
            Record != null && Record.Tail != null
                ? "XXXXX-XXXXX-XXXXX-" + Record.Tail : "";

        public static string Describe()
        {
            if (Record == null || Plan == Plan.Free) return "Free";
            // Kind picks the wording: discord shows the username or "?", ls adds the Lemon Squeezy
            // label, and any other kind shows only the masked key.
            var who = Record.Kind == "discord" ? "Discord account @" + (Record.Username ?? "?")
                    : Record.Kind == "ls" ? "key " + Masked + " (Lemon Squeezy)"
                    : "key " + Masked;
            // Payload is null for Lemon Squeezy records and previews, so the offline date is shown
            // only for verified server tokens.
            var until = Payload == null ? ""
                      : ". Works offline until " + Payload.ExpiresUtc.ToLocalTime().ToString("d MMM HH:mm");
            return Plans.Name(Plan) + " · " + who + until + ".";
        }

        // ------------------------------------------------------- the network

        /// <summary>Builds a JSON object body from key/value pairs.</summary>
        static string Body(params object[] kv)
        {
            // Arguments alternate key, value, key, value; for example Body("poll", "abc") gives
            // one pair, and every value goes through Convert.ToString, so numbers are sent as
            // strings.
            var sb = new StringBuilder("{");
            for (int i = 0; i < kv.Length; i += 2)
            {
                if (i > 0) sb.Append(',');
                sb.Append(Json.Write((string)kv[i])).Append(':')
                  .Append(Json.Write(Convert.ToString(kv[i + 1])));
            }
            return sb.Append('}').ToString();
        }

        /// <summary>
        /// One HTTP round trip.  A non-JSON answer is reported as "nothing
        /// there"; anything that goes wrong comes out as status 0.
        /// </summary>
        public static (int status, string body) Http(string method, string url,
                                                     string body, int timeoutMs,
                                                     string contentType = "application/json")
        {
            try
            {
                // ORed in so TLS 1.2 is enabled without removing protocols already allowed by the
                // process.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                var req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = method;
                // The same limit covers connecting and reading the answer, so a slow server ends
                // in a timeout exception and status 0.
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.Accept = "application/json";
                req.UserAgent = "NortaLor/11.0.1";
                if (body != null)
                {
                    req.ContentType = contentType;
                    var data = Encoding.UTF8.GetBytes(body);
                    using (var s = req.GetRequestStream())
                        s.Write(data, 0, data.Length);
                }
                HttpWebResponse res;
                // Error statuses such as 401 or 429 throw a WebException; taking its response lets
                // the caller read the real status and JSON message instead of status 0.
                try { res = (HttpWebResponse)req.GetResponse(); }
                catch (WebException e) when (e.Response is HttpWebResponse er)
                { res = er; }

                using (res)
                using (var rd = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                {
                    var text = rd.ReadToEnd();
                    // The body is read in full first, then any answer whose content type lacks
                    // "json" is reported as status 0, the same as an unreachable server.
                    if (!(res.ContentType ?? "").Contains("json"))
                        return (0, null);
                    return ((int)res.StatusCode, text);
                }
            }
            catch (Exception e)
            {
                // DNS, TLS, timeout and stream errors all end here and come back as status 0 with
                // a null body.
                Host.Log("http " + url + ": " + e.Message);
                return (0, null);
            }
        }

        /// <summary>
        /// A null body or JSON that cannot be read as an Answer gives null, so callers check for
        /// null instead of catching.
        /// </summary>
        static Answer Parse(string json)
        {
            try { return json == null ? null : Json.Read<Answer>(json); }
            catch { return null; }
        }

        // -------------------------------------------------------- activation

        /// <summary>
        /// Lemon Squeezy keys are activated with Lemon Squeezy; all other keys
        /// with the license server.
        /// </summary>
        public static string Activate(string key)
        {
            // A return value of null means success; any string is the message to show, and a badly
            // formatted key fails before any network call.
            var bad = LicenseCheck.FormatProblem(key);
            if (bad != null) return bad;
            // Lemon Squeezy keys are trimmed and upper-cased before being sent and stored.
            if (LicenseCheck.IsLemonSqueezy(key))
                return ActivateLs(key.Trim().ToUpperInvariant());

            var norm = LicenseCheck.Normalize(key);
            var r = Http("POST", Base + "/api/v1/licenses/activate", Body(
                "key", LicenseCheck.Pretty(norm), "device", Device,
                "product", "tweaks", "app", "11.0.1"), 60000);

            var j = Parse(r.body);
            // Status 0 is checked before the answer itself, so an unreachable server and a
            // non-JSON reply produce the same message.
            if (r.status == 0)
                return "Could not reach license-server.example. Check your internet "
                     + "connection and try again.";
            // Message priority: the server's own message, then a specific one for 429, then a
            // generic one that includes the status.
            if (r.status != 200 || j == null || j.Token == null)
                return j != null && j.Message != null ? j.Message
                     : r.status == 429 ? "Too many tries. Wait a little and try again."
                     : "The license server answered " + r.status + ". Please try again later.";
            // The token must verify against the embedded public key before anything is saved, so
            // an unverifiable answer changes nothing on disk.
            if (Check.Read(j.Token) == null)
                return "The answer from the license server could not be verified, "
                     + "so nothing was unlocked. Please try again, or open a ticket "
                     + "in the Discord.";

            // Only the token and the characters from index 15 on are stored; the full key is not
            // kept for these records.
            Save(new LicenseRecord
            {
                Kind = "key", Token = j.Token, Tail = norm.Substring(15),
                Activated = DateTime.UtcNow.ToString("o"),
            });
            Note = "";
            Evaluate();
            // Saving succeeds even when Evaluate finds the token unlocks nothing here; the caller
            // then gets the reason from Note, or a generic message.
            return Plan == Plan.Free
                ? (Note != "" ? Note : "The key was accepted but unlocks nothing on this PC.")
                : null;
        }

        static string ActivateLs(string key)
        {
            // The instance name joins the machine name and Hwid with "|", so the Lemon Squeezy
            // dashboard shows which PC holds each activation.
            var body = "license_key=" + Uri.EscapeDataString(key)
                     + "&instance_name=" + Uri.EscapeDataString(Environment.MachineName + "|" + Hwid);
            var r = Http("POST", LsApi + "/activate", body, 20000, "application/x-www-form-urlencoded");
            var j = Parse(r.body);
            if (r.status == 0 || j == null)
                return "Could not reach the license server. Check your internet "
                     + "connection and try again.";
            // The checks run in this order: activation limit text in the error, then an expired or
            // disabled key status, then the raw error, then a generic invalid-key message.
            if (!j.Activated)
            {
                var why = j.Error ?? "";
                return why.IndexOf("activation limit", StringComparison.OrdinalIgnoreCase) >= 0
                    ? "This key has already been used on its allowed number of PCs. "
                      + "Deactivate the old PC or open a ticket."
                    : j.LicenseKey?.Status == "expired"
                        ? "This license key has expired."
                        : j.LicenseKey?.Status == "disabled"
                            ? "This license key has been disabled. Open a ticket."
                            : why != "" ? why
                            : "Invalid license key. Please double-check what you pasted.";
            }
            // The full key and instance id are kept because Refresh and Deactivate must send both
            // back to Lemon Squeezy; the tier comes from the variant and product names.
            Save(new LicenseRecord
            {
                Kind = "ls", LsKey = key, LsInstance = j.Instance?.Id,
                LsTier = LicenseCheck.LsTier((j.Meta?.Variant ?? "") + " " + (j.Meta?.Product ?? "")),
                LsHwid = Hwid, LsChecked = DateTime.UtcNow.ToString("o"),
                Tail = key.Substring(key.Length - 5),
                Activated = DateTime.UtcNow.ToString("o"),
            });
            Note = "";
            Evaluate();
            return null;
        }

        // ----------------------------------------------------------- refresh

        /// <summary>
        /// Reconfirms the record and updates it.
        ///
        /// Lemon Squeezy keys are validated with Lemon Squeezy and forgotten
        /// if it says they are no longer valid.  Other records send their
        /// token to the license server and take the fresh one it returns; a
        /// refunded, revoked or moved license is forgotten.  If the server
        /// cannot be reached, the current record is kept.
        /// </summary>
        public static void Refresh()
        {
            // Taken once into a local so the whole refresh works on one record even if Record is
            // replaced meanwhile.
            var r = Record;
            if (r == null) return;

            if (r.Kind == "ls")
            {
                var v = Http("POST", LsApi + "/validate",
                             "license_key=" + Uri.EscapeDataString(r.LsKey)
                             + (r.LsInstance != null
                                ? "&instance_id=" + Uri.EscapeDataString(r.LsInstance) : ""),
                             20000, "application/x-www-form-urlencoded");
                var j = Parse(v.body);
                // No answer or an unreadable one keeps the current plan, so being offline never
                // removes a license.
                if (v.status == 0 || j == null) return;       // keep current plan
                var s = j.LicenseKey?.Status;
                // Statuses "active" and "inactive" are accepted; any other status, or Valid false,
                // forgets the license, so status "expired" gives the message "(expired)".
                if (!j.Valid || (s != null && s != "active" && s != "inactive"))
                    Host.OnUi(delegate
                    {
                        Forget("Your license key is no longer valid ("
                               + (s ?? "not valid") + "). Open a ticket if this is a mistake.");
                    });
                else
                {
                    // The tier is recomputed on each successful check, so a changed variant or
                    // product on Lemon Squeezy changes the plan after the next refresh.
                    r.LsTier = LicenseCheck.LsTier(
                        (j.Meta?.Variant ?? "") + " " + (j.Meta?.Product ?? ""));
                    r.LsChecked = DateTime.UtcNow.ToString("o");
                    Host.OnUi(delegate { Save(r); Evaluate(); });
                }
                return;
            }

            // Sends the current token and device; a 200 with a verifiable token replaces it, while
            // other statuses follow the branches below.
            var c = Http("POST", Base + "/api/v1/licenses/refresh", Body(
                "token", r.Token, "device", Device,
                "product", "tweaks", "app", "11.0.1"), 15000);
            // Unlike the Lemon Squeezy path, a non-JSON body is also status 0 here and keeps the
            // current token.
            if (c.status == 0) return;                        // offline: keep current token
            var j2 = Parse(c.body);
            // A new token is taken only if it verifies locally; Until is overwritten only when the
            // server sends one.
            if (c.status == 200 && j2?.Token != null && Check.Read(j2.Token) != null)
            {
                r.Token = j2.Token;
                if (j2.Until != null) r.Until = j2.Until;
                Host.OnUi(delegate { Save(r); Evaluate(); });
            }
            else if (c.status == 401 || c.status == 403 || c.status == 409)
                Host.OnUi(delegate
                {
                    // 401, 403 and 409 forget the license; the server's message is preferred, and
                    // 409 otherwise means the key moved to another PC.
                    Forget(j2?.Message
                        ?? (c.status == 409
                            ? "This key is now activated on another PC."
                            : "This license was refunded, revoked or no longer unlocks NortaLor."));
                });
            // otherwise: keep the current plan
        }

        /// <summary>Background refresh that never blocks the UI.</summary>
        public static void RefreshInBackground()
        {
            // Refresh blocks on HTTP, so it runs on a pool thread; its exceptions are logged, and
            // UI-state changes inside Refresh are posted back through Host.OnUi.
            Task.Run(delegate
            {
                try { Refresh(); }
                catch (Exception e) { Host.Log("license refresh: " + e.Message); }
            });
        }

        /// <summary>Free up the seat on the server and delete the local copy.</summary>
        public static void Deactivate()
        {
            var r = Record;
            // Records with a token go to the license server; only tokenless Lemon Squeezy records
            // with an instance id go to Lemon Squeezy.
            if (r != null && r.Token != null)
                Http("POST", Base + "/api/v1/licenses/deactivate",
                     Body("token", r.Token, "device", Device, "product", "tweaks"), 8000);
            else if (r?.Kind == "ls" && r.LsInstance != null)
                Http("POST", LsApi + "/deactivate",
                     "license_key=" + Uri.EscapeDataString(r.LsKey)
                     + "&instance_id=" + Uri.EscapeDataString(r.LsInstance),
                     15000, "application/x-www-form-urlencoded");
            // The local copy is forgotten whatever the server answered, so removal works offline
            // even if the seat stays taken on the server.
            Forget("Removed from this PC.");
        }

        // ------------------------------------------------------- Discord login

        public sealed class Login
        {
            /// <summary>
            /// Code is shown to the user, Url is opened in the browser, and Poll is the handle
            /// PollDiscord sends back.
            /// </summary>
            public string Code, Poll, Url;
            /// <summary>
            /// Seconds between polls; StartDiscord sets it to at least 2.
            /// </summary>
            public int Interval = 3;
        }

        public static Login StartDiscord(out string error)
        {
            // Starts a browser sign-in tied to this Device, so the approved token must name the
            // same device.
            var r = Http("POST", Base + "/api/v1/app-login/start", Body(
                "product", "tweaks", "device", Device, "app", "11.0.1"), 15000);
            var j = Parse(r.body);
            // A missing Poll handle counts as failure even on status 200.
            if (r.status == 200 && j != null && j.Poll != null)
            {
                error = null;
                // Math.Max keeps the interval at 2 or more, so a missing interval, read as 0,
                // becomes 2.
                return new Login { Code = j.Code, Poll = j.Poll, Url = j.Url,
                                   Interval = Math.Max(2, j.Interval) };
            }
            // The error text is chosen like in Activate: unreachable first, then the server's
            // message, then a generic one with the status.
            error = r.status == 0
                  ? "license-server.example could not be reached. Check your internet connection and try again."
                  : j != null && j.Message != null ? j.Message
                  : "The sign-in could not start (" + r.status + ").";
            return null;
        }

        /// <summary>
        /// One poll of the browser sign-in.  Returns true once the flow has an
        /// answer (approved, denied or expired); false means "keep polling".
        /// Approval is verified against our own public keys before anything is
        /// unlocked, so a response that does not check out changes nothing.
        /// </summary>
        public static bool PollDiscord(Login l, out string message, out bool ok)
        {
            ok = false; message = null;
            var r = Http("POST", Base + "/api/v1/app-login/poll",
                         Body("poll", l.Poll), 15000);
            var j = Parse(r.body);
            // Network failures and unreadable answers count as pending, so a brief outage just
            // means another poll.
            if (r.status == 0 || j == null || j.Status == "pending") return false;
            if (j.Status == "approved")
            {
                var p = Check.Read(j.Token);
                // The token must verify and its device must match this PC, ignoring case;
                // otherwise the approval falls through and ends the flow with a message.
                if (p != null && string.Equals(p.Dev, Device, StringComparison.OrdinalIgnoreCase))
                {
                    var rec = new LicenseRecord
                    {
                        Kind = "discord", Token = j.Token,
                        Username = j.User?.Username, Until = j.Until,
                        Activated = DateTime.UtcNow.ToString("o"),
                    };
                    // Save and Evaluate are posted to the UI thread, so Plan may not have changed
                    // yet when this method returns.
                    Host.OnUi(delegate
                    {
                        Save(rec);
                        Note = "";
                        Evaluate();
                    });
                    // ok comes from the token's own plan, not from Evaluate, which is why it can
                    // be reported before the posted update runs.
                    ok = p.Plan != Plan.Free;
                    message = ok ? "Signed in as @" + j.User?.Username + ": " + Plans.Name(p.Plan) + "."
                                 : "Signed in, but your Discord account has no NortaLor role.";
                    return true;
                }
            }
            // Denied, expired, unknown statuses and approvals that failed the check all end the
            // flow here.
            message = j.Message ?? "The sign-in did not finish. Try again.";
            return true;
        }
    }
}

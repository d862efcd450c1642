/*
 * Starts a single tray-application instance and decides whether it may run by checking a
 * per-computer licence or a free trial with a licence server. Main installs crash handling, waits
 * for an updating predecessor and takes a named mutex. It then loads the Licence from disk,
 * refreshes it, and shows a blocking LicenceForm when the state is Blocked, all before running
 * TrayApp. Licence keeps the key, the lease token, the trial token and the highest clock value
 * seen in an ini file under Settings.Dir. Refresh posts to the server, checks the returned
 * RSA-signed token against this machine's hash and its expiry, and sets State, Message and the
 * display fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LanleNia
{
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Crash.Install();
            Updater.WaitForPrevious(args);
            bool createdNew = false;
            Mutex mutex = null;
            // An update restart may find its predecessor still holding the
            // mutex, so it retries for a while. Any other launch probes once.
            for (int attempt = 0; attempt < 20 && !createdNew; attempt++)
            {
                // On every attempt after the first, the previous handle is released and the loop
                // waits 500 ms before asking again, so a restart waits at most 19 × 500 ms = 9.5 s
                // in total.
                if (mutex != null) { mutex.Dispose(); Thread.Sleep(500); }
                // Initial ownership is requested, and createdNew is true only when this process
                // created the mutex.
                mutex = new Mutex(true, "LanleNia_SingleInstance", out createdNew);
                if (!Updater.IsRestart(args)) break;
            }
            try
            {
                // A second instance returns here, and the finally block still disposes its handle.
                if (!createdNew) return;
                Updater.CleanupOldFiles();
                Crash.SendPending();
                try { Native.SetProcessDPIAware(); } catch { }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Licence licence = Licence.Load();
                // Load only reads the cached file, while Refresh contacts the server and can block
                // for up to its 10 s request timeout.
                licence.Refresh();
                if (licence.State == LicenceState.Blocked)
                {
                    using (LicenceForm f = new LicenceForm(licence, true))
                    {
                        // The dialog must both return OK and leave a non-blocked state. In
                        // required mode its close button returns Cancel, so the application exits.
                        if (f.ShowDialog() != DialogResult.OK || licence.State == LicenceState.Blocked) return;
                    }
                }
                Application.Run(new TrayApp(licence, args));
            }
            finally
            {
                // Reached both after Application.Run returns and on every early return above.
                if (mutex != null) mutex.Dispose();
            }
        }
    }
    // -------------------------------------------------------------------
    // LICENSING - one key per computer, checked against the licence server
    // -------------------------------------------------------------------
    // A key (AURI-xxxxx-xxxxx-xxxxx-xxxxx) buys a number of seats, counted
    // in computers rather than users. Activation binds the key to this PC
    // (a hash of the Windows MachineGuid, so the key can be removed from
    // one PC and used on another) and returns a signed lease. A lease whose
    // machine check fails is dead, so copying the token to another computer
    // does nothing.
    //
    // Offline use: the last good lease is cached and keeps working until
    // its own expiry. Anything unsigned, foreign to this machine, or expired
    // means the app asks for a key.
    internal enum LicenceState { Blocked, Trial, Licensed }

    internal class Licence
    {
        // Tests point the same code at a mock by setting AURIDOSE_LICENCE_API.
        public const string AppVersion = "1.0";
        /// <summary>
        /// Read once when the type is initialised. The value needs a trailing slash because Post
        /// appends paths such as "lease" by plain concatenation.
        /// </summary>
        private static readonly string ApiBase =
            Environment.GetEnvironmentVariable("AURIDOSE_LICENCE_API") ?? "https://licences.example/v1/";
        /// <summary>
        /// Both tokens have the form payload.signature in base64url. An empty string means no token
        /// is held.
        /// </summary>
        private string leaseToken = "";
        private string trialToken = "";
        // Refresh(), Activate() and RemoveKey() may be called from several
        // threads; they all take this lock.
        private readonly object sync = new object();
        /// <summary>
        /// An empty Key makes Refresh take the trial path. Activate stores keys trimmed and
        /// upper-cased.
        /// </summary>
        public string Key = "";
        public LicenceState State = LicenceState.Blocked;
        public string Message = "";
        public string Hint = "";        // last characters of the key, for display
        public string Owner = "";
        public bool Offline;
        public int HeartbeatSeconds = 600;   // server's wish, at least 60
        /// <summary>
        /// TrialEnd comes from FromUnix and is therefore local time. LicenceEnd is built in
        /// SetLicensed and keeps UTC kind.
        /// </summary>
        public DateTime? TrialEnd, LicenceEnd;
        public int Seats;

        private static string FilePath { get { return Path.Combine(Settings.Dir, "licence.ini"); } }
        /// <summary>
        /// Whole seconds since the Unix epoch in UTC; the cast truncates any fraction.
        /// </summary>
        private static long Now { get { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; } }
        private static DateTime FromUnix(long t) { return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(t).ToLocalTime(); }
        // The latest "now" this client has seen on its own clock. A token is
        // rejected when the clock has been wound back by more than an hour
        // from this value.
        private long lastSeen;

        /// <summary>
        /// Cached after the first computation for the rest of the process.
        /// </summary>
        private static string machineId;
        public static string MachineId
        {
            get
            {
                if (machineId != null) return machineId;
                string guid = "";
                try
                {
                    // Opening the 64-bit view makes a 32-bit build read the same MachineGuid as a
                    // 64-bit one.
                    using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                    using (RegistryKey r = k.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                        if (r != null) guid = r.GetValue("MachineGuid") as string ?? "";
                }
                catch { }
                // Fallback when the registry value cannot be read. It includes the user name, so
                // in that case the id differs for each Windows user on the same PC.
                if (guid.Length == 0) guid = Environment.MachineName + "|" + Environment.UserName;
                using (SHA256 h = SHA256.Create())
                {
                    // Trimming and lower-casing make case or whitespace differences in the GUID
                    // produce the same hash. The 32-byte digest becomes 64 lowercase hex
                    // characters.
                    byte[] b = h.ComputeHash(Encoding.UTF8.GetBytes("auridose-poste|" + guid.Trim().ToLowerInvariant()));
                    StringBuilder s = new StringBuilder();
                    foreach (byte x in b) s.Append(x.ToString("x2"));
                    machineId = s.ToString();
                }
                return machineId;
            }
        }

        /// <summary>
        /// A missing or unreadable file yields a fresh instance: empty key and tokens, Blocked, and
        /// lastSeen 0. Each line is split at its first '=', so values may themselves contain '='.
        /// Lines that lack '=' or start with it are skipped, and unknown names are ignored.
        /// </summary>
        public static Licence Load()
        {
            Licence l = new Licence();
            try
            {
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath))
                    {
                        int ix = line.IndexOf('=');
                        if (ix <= 0) continue;
                        string k = line.Substring(0, ix).Trim(), v = line.Substring(ix + 1).Trim();
                        if (k == "Key") l.Key = v;
                        else if (k == "Lease") l.leaseToken = v;
                        else if (k == "Trial") l.trialToken = v;
                        else if (k == "LastSeen") long.TryParse(v, out l.lastSeen);
                    }
            }
            catch { }
            return l;
        }
        /// <summary>
        /// Overwrites the whole file with all four fields. Failures are swallowed, so an unwritable
        /// folder only loses the cache.
        /// </summary>
        private void Save()
        {
            try
            {
                Directory.CreateDirectory(Settings.Dir);
                File.WriteAllLines(FilePath, new[] { "Key=" + Key, "Lease=" + leaseToken, "Trial=" + trialToken, "LastSeen=" + lastSeen });
            }
            catch { }
        }

        /// <summary>
        /// Turns base64url into standard base64 by swapping characters and restoring padding; for
        /// example, a 3-character group gets one '='. A length with remainder 1 is left as is,
        /// FromBase64String throws, and the callers catch it.
        /// </summary>
        private static byte[] B64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }
        // The server's RSA public key, in .NET form. It verifies licence and
        // trial tokens.
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>xq1giG02REhFLYPxJeBiWWBu4N+ZqDPswTVPRD4B2YE47IZ5FVB8BICria65ScVIhnQMYTkWWY8/Nqj/+QLhOYivNmY5ayWpKPTBQVx22MtzubME/cmSoag8dgmpWwXHg4s/CAkp3Lutg1s60sMPfRhMvxqdexhEvDES6uu5ctpoRsTooJB5T0AfbX7aFylRz3Brnd+BNAD/6iV6ZATlJ3AchEY9fhkuWE0EkvLsl9oJEn5To/MKxkVPDQ6TXeWIuDsMIK7KfCITMTXwAYLgsq4hagV23UMtwMApu78B5OHz5r2wFPZ/+rp87oojp/TtOQF2E+X0q13tHNXeJ5smGQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        // Returns the token's signed fields, or null.
        internal static Dictionary<string, string> VerifySigned(string token)
        {
            if (string.IsNullOrEmpty(token)) return null;
            try
            {
                string[] p = token.Split('.');
                if (p.Length != 2) return null;
                // The signature covers the decoded payload bytes, not their base64 text.
                byte[] payload = B64Url(p[0]), sig = B64Url(p[1]);
                using (RSACryptoServiceProvider r = new RSACryptoServiceProvider(new CspParameters(24)))
                {
                    // Keeps the imported public key from being stored in a key container.
                    r.PersistKeyInCsp = false;
                    r.FromXmlString(PublicKeyXml);
                    // VerifyData hashes the payload with SHA-256 and checks a PKCS#1 v1.5
                    // signature.
                    if (!r.VerifyData(payload, "SHA256", sig)) return null;
                }
                Dictionary<string, string> d = new Dictionary<string, string>();
                // The payload is newline-separated name=value lines. A later duplicate name
                // overwrites an earlier one.
                foreach (string line in Encoding.UTF8.GetString(payload).Split('\n'))
                {
                    int ix = line.IndexOf('=');
                    if (ix > 0) d[line.Substring(0, ix)] = line.Substring(ix + 1);
                }
                return d;
            }
            catch { return null; }
        }
        /// <summary>
        /// On top of the signature, requires a matching type, this machine's id, a future expiry
        /// and no large clock rollback. For example, with lastSeen = 1,000,000 and Now = 996,000,
        /// the test 999,600 &lt; 1,000,000 fails the token. With Now = 997,000, the sum is
        /// 1,000,600 and the token passes.
        /// </summary>
        private Dictionary<string, string> Verify(string token, string type)
        {
            try
            {
                Dictionary<string, string> d = VerifySigned(token);
                if (d == null) return null;
                // Get returns "" for absent fields, so a token without a type or machine is
                // rejected.
                if (Get(d, "type") != type || Get(d, "machine") != MachineId) return null;
                long exp;
                // An expiry equal to Now already counts as expired.
                if (!long.TryParse(Get(d, "exp"), out exp) || exp <= Now) return null;
                // An hour of backwards skew is tolerated; more means the clock
                // was wound back.
                if (Now + 3600 < lastSeen) return null;
                return d;
            }
            catch { return null; }
        }
        internal static string Get(Dictionary<string, string> d, string k) { string v; return d.TryGetValue(k, out v) ? v : ""; }

        internal class ApiResult
        {
            /// <summary>
            /// Besides network failure, Code is also set to 0 for any 5xx status and for any
            /// exception.
            /// </summary>
            public int Code;   // 0 = server unreachable
            public Dictionary<string, object> Body = new Dictionary<string, object>();
            /// <summary>
            /// Absent or null values give "". Other values go through ToString, so a JSON number
            /// 600 arrives as "600".
            /// </summary>
            public string Str(string k) { object v; return Body.TryGetValue(k, out v) && v != null ? v.ToString() : ""; }
        }
        /// <summary>
        /// Never throws. Error statuses are read from WebException.Response, so the JSON body of a
        /// 4xx answer (error, message) stays available to callers.
        /// </summary>
        internal static ApiResult Post(string path, Dictionary<string, string> body, int timeoutMs)
        {
            ApiResult r = new ApiResult();
            try
            {
                // Force TLS 1.2 in case the default gets refused.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                JavaScriptSerializer ser = new JavaScriptSerializer();
                byte[] data = Encoding.UTF8.GetBytes(ser.Serialize(body));
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(ApiBase + path);
                req.Method = "POST";
                req.ContentType = "application/json";
                req.UserAgent = "Auridose/1.0";
                // Timeout covers connecting and GetResponse; ReadWriteTimeout covers the stream
                // reads and writes.
                req.Timeout = timeoutMs;
                req.ReadWriteTimeout = timeoutMs;
                req.ContentLength = data.Length;
                using (Stream rq = req.GetRequestStream()) rq.Write(data, 0, data.Length);
                HttpWebResponse resp;
                try { resp = (HttpWebResponse)req.GetResponse(); }
                catch (WebException we)
                {
                    resp = we.Response as HttpWebResponse;
                    // No response at all: DNS failure, timeout, refused, TLS error.
                    if (resp == null) return r;
                }
                using (resp)
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    r.Code = (int)resp.StatusCode;
                    // An empty or non-JSON body leaves Body as the empty dictionary.
                    try { r.Body = ser.Deserialize<Dictionary<string, object>>(sr.ReadToEnd()) ?? r.Body; }
                    catch { }
                }
                // Server errors count as the server being unreachable.
                if (r.Code >= 500) r.Code = 0;
            }
            catch { r.Code = 0; }
            return r;
        }
        /// <summary>
        /// Trial requests omit the key; every request carries the machine hash, the computer name
        /// and the version.
        /// </summary>
        private Dictionary<string, string> Body(bool withKey)
        {
            Dictionary<string, string> b = new Dictionary<string, string>();
            if (withKey) b["key"] = Key;
            b["machine"] = MachineId;
            b["name"] = Environment.MachineName;
            b["version"] = AppVersion;
            return b;
        }

        /// <summary>Re-check with the server and settle State.</summary>
        public void Refresh()
        {
            // Monitor locks are re-entrant, which lets Activate and RemoveKey call Refresh while
            // they already hold the lock.
            lock (sync)
            {
                Offline = false;
                // When a key is set, only the lease path runs, even when that lease is refused.
                if (Key.Length > 0) RefreshLease();
                else RefreshTrial();
                // The recorded clock only ever moves forward.
                if (Now > lastSeen) lastSeen = Now;
                // Saves after every refresh, including failures, so a cleared lease or trial token
                // is persisted.
                Save();
            }
        }

        /// <summary>
        /// Seats is 0 when the field is unparseable. LicenceEnd is null when licexp is absent or
        /// unparseable, and Details then shows no end date.
        /// </summary>
        private void SetLicensed(Dictionary<string, string> d)
        {
            State = LicenceState.Licensed;
            Hint = Get(d, "lic");
            Owner = Get(d, "owner");
            int.TryParse(Get(d, "seats"), out Seats);
            long exp;
            LicenceEnd = long.TryParse(Get(d, "licexp"), out exp) ? (DateTime?)new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(exp) : null;
            TrialEnd = null;
            Message = "";
        }

        private void RefreshLease()
        {
            // Status 200 is verified, 0 or 429 falls back to the cached lease, and any other
            // status is a refusal.
            ApiResult r = Post("lease", Body(true), 10000);
            if (r.Code == 200)
            {
                Dictionary<string, string> d = Verify(r.Str("token"), "lease");
                if (d != null)
                {
                    // Stored only after verification, so a bad token never replaces the cached
                    // lease.
                    leaseToken = r.Str("token");
                    int hb;
                    // A missing, non-numeric or below-60 heartbeat keeps the previous value.
                    if (int.TryParse(r.Str("heartbeat"), out hb) && hb >= 60) HeartbeatSeconds = hb;
                    SetLicensed(d);
                }
                else
                {
                    // A 200 whose token fails verification blocks the licence but leaves the
                    // cached lease in place.
                    State = LicenceState.Blocked;
                    Message = "Réponse du serveur de licences non reconnue. Mettez Auridose à jour.";
                }
                return;
            }
            if (r.Code == 0 || r.Code == 429)
            {
                // Offline (or being rate-limited): fall back to the cached lease,
                // but never past its own expiry.
                Dictionary<string, string> d = Verify(leaseToken, "lease");
                // Offline marks this fallback; Activate does not count it as a successful
                // activation.
                if (d != null) { SetLicensed(d); Offline = true; return; }
                State = LicenceState.Blocked;
                Message = r.Code == 429 ? r.Str("message") :
                    "Impossible de joindre le serveur de licences. Vérifiez votre connexion Internet puis réessayez.";
                return;
            }
            // A definite refusal: drop the lease and tell the user why.
            leaseToken = "";
            State = LicenceState.Blocked;
            Message = r.Str("message");
            // Used when the refusal carries no message, for example "(code 403)".
            if (Message.Length == 0) Message = "La licence a été refusée par le serveur (code " + r.Code + ").";
        }

        private void RefreshTrial()
        {
            // A valid cached trial token settles the state without any network call. The server is
            // asked only when there is no token or it fails Verify.
            Dictionary<string, string> d = Verify(trialToken, "trial");
            if (d == null)
            {
                ApiResult r = Post("trial", Body(false), 10000);
                if (r.Code == 200)
                {
                    d = Verify(r.Str("token"), "trial");
                    // An unverified token is not stored; d stays null and is handled below.
                    if (d != null) trialToken = r.Str("token");
                }
                else if (r.Code == 0)
                {
                    State = LicenceState.Blocked;
                    Message = "Une connexion Internet est nécessaire pour démarrer l'essai gratuit.";
                    return;
                }
                else
                {
                    // Any status other than 200 or 0 drops the trial token. The error code
                    // "trial_expired" selects a dedicated message.
                    trialToken = "";
                    State = LicenceState.Blocked;
                    Message = r.Str("error") == "trial_expired"
                        ? "Votre essai gratuit de 7 jours est terminé. Entrez une clé de licence pour continuer à utiliser Auridose."
                        : (r.Str("message").Length > 0 ? r.Str("message") : "L'essai gratuit n'a pas pu démarrer.");
                    return;
                }
            }
            if (d == null)
            {
                // The server answered, but its token did not verify.
                State = LicenceState.Blocked;
                Message = "Réponse du serveur de licences non reconnue. Mettez Auridose à jour.";
                return;
            }
            // Verify has already parsed exp, so this TryParse succeeds.
            long exp; long.TryParse(Get(d, "exp"), out exp);
            State = LicenceState.Trial;
            TrialEnd = FromUnix(exp);
            Message = "";
        }

        /// <summary>Activate the given key on this machine. Returns true on success.</summary>
        public bool Activate(string key)
        {
            // The lock is held across both Refresh calls, so no other thread sees the tentative
            // key.
            lock (sync)
            {
                string oldKey = Key, oldLease = leaseToken;
                // Normalised the same way as the stored key. Null becomes empty, which sends
                // Refresh down the trial path.
                Key = (key ?? "").Trim().ToUpperInvariant();
                Refresh();
                if (State == LicenceState.Licensed && !Offline)
                    return true;
                // Refused: put back whatever we had before, including a still-valid trial.
                string msg = Message; bool off = Offline;
                // Restoring the old key and lease lets the second Refresh rebuild the previous
                // state, including a cached lease or a valid trial.
                Key = oldKey; leaseToken = oldLease;
                Refresh();
                Message = off ? "Impossible de joindre le serveur de licences pour vérifier cette clé." : msg;
                return false;
            }
        }

        /// <summary>Return this computer's seat to the pool.</summary>
        public void Release()
        {
            if (Key.Length == 0) return;
            // The response is ignored, and the short 3 s timeout limits how long removal waits.
            Post("release", Body(true), 3000);
        }

        public void RemoveKey()
        {
            lock (sync)
            {
                // Must run before Key is cleared, because Body(true) sends the current Key.
                Release();
                Key = ""; leaseToken = "";
                // With no key left, this Refresh takes the trial path.
                Refresh();
            }
        }

        public string Summary
        {
            get
            {
                if (State == LicenceState.Licensed)
                    return "Licence : …" + Hint + (Offline ? " (hors ligne)" : "");
                if (State == LicenceState.Trial && TrialEnd != null)
                {
                    // Days are rounded up with a floor of 0. For example, 2.1 days left gives "3
                    // jours restants" and 0.4 days gives "1 jour restant".
                    int j = Math.Max(0, (int)Math.Ceiling((TrialEnd.Value - DateTime.Now).TotalDays));
                    return "Essai gratuit : " + j + (j > 1 ? " jours restants" : " jour restant");
                }
                return "Licence requise";
            }
        }
        public string Details
        {
            get
            {
                if (State == LicenceState.Licensed)
                {
                    string s = "Auridose est activé sur ce PC.\n\nClé : AURI-…-" + Hint;
                    if (Owner.Length > 0) s += "\nTitulaire : " + Owner;
                    s += "\nPostes utilisables en même temps : " + Seats;
                    if (LicenceEnd != null) s += "\nValable jusqu'au " + LicenceEnd.Value.ToString("d MMMM yyyy");
                    if (Offline) s += "\n\nServeur de licences injoignable : Auridose fonctionne hors ligne quelques jours.";
                    return s;
                }
                if (State == LicenceState.Trial && TrialEnd != null)
                    return "Essai gratuit en cours, jusqu'au " + TrialEnd.Value.ToString("dddd d MMMM à HH:mm") +
                           ".\n\nVous pouvez entrer votre clé de licence dès maintenant.";
                // For a Blocked state this is the reason set by the last refresh.
                return Message;
            }
        }
    }
}

/*
 * Decides whether the product may run by keeping one activated licence record and one signed trial
 * record per Windows user, each stored as a DPAPI-encrypted JSON file. GetStatus loads the licence
 * lazily and re-validates it online when it is stale, expired or the clock looks wrong. It then
 * maps the record to a LicenseStatus through Evaluate, and falls back to the trial when there is
 * no licence. ActivateAsync, DeactivateAsync and StartTrialAsync post form data through PostAsync,
 * which adds a fresh nonce and runs every reply through Parse and Authenticate. Only a reply whose
 * signed token echoes that nonce counts as success. Shared fields are guarded by _sync, while the
 * async actions make their network calls outside it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace IXNENO.Licensing.Providers
{
    /// <summary>
    /// Client for the licence web service, including the machine-bound free trial.</summary>
    internal sealed class LemonSqueezyLicenseService : ILicenseService
    {
        private const string ApiBase = "https://license.vendor.example/v1/licenses/";
        private const string TrialUrl = "https://license.vendor.example/v1/trial/start";

        /// <summary>On-disk entropy. Deliberately unchanged across the RalroLia->IXNENO
        /// rename so licences saved by the previous build still decrypt.</summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RalroLia.license.v1");
        /// <summary>
        /// Covers each whole request in PostAsync, including reading the body; once it elapses the
        /// call reports a timeout as a network error.
        /// </summary>
        private static readonly TimeSpan OnlineTimeout = TimeSpan.FromSeconds(6);
        /// <summary>
        /// Minimum gap between online re-validations started by GetStatus, so an unreachable server
        /// is tried at most once per 30 minutes however often the status is read.
        /// </summary>
        private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(30);

        private readonly HttpClient _http;
        private readonly string _storePath;
        private readonly Func<DateTime> _utcNow;
        private readonly string _appVersion;
        /// <summary>
        /// Server tokens must verify against this key, both replies checked in Authenticate and the
        /// stored trial token.
        /// </summary>
        private readonly System.Security.Cryptography.ECParameters _publicKey;
        /// <summary>
        /// Sent when starting a trial and compared with the machine field inside every trial token.
        /// </summary>
        private readonly string _machine;
        private readonly string _channel;
        private readonly string _trialPath;
        /// <summary>
        /// Cached trial record, null when none exists or it failed verification; loaded once,
        /// guarded by _trialLoaded.
        /// </summary>
        private TrialRecord _trial;
        private bool _trialLoaded;

        public string ProviderName { get { return "IXNENO licence server"; } }
        public bool SupportsTrial { get { return true; } }

        /// <summary>
        /// Guards _record, _loaded, _lastAttemptUtc and the trial fields; every public method that
        /// reads or replaces them takes this lock.
        /// </summary>
        private readonly object _sync = new object();
        private LicenseRecord _record;
        private bool _loaded;
        /// <summary>
        /// Starts at MinValue so the first GetStatus call that finds a stale record always tries
        /// the server.
        /// </summary>
        private DateTime _lastAttemptUtc = DateTime.MinValue;

        /// <summary>The production service: the default licence store, a real HTTP client and the
        /// system clock.</summary>
        internal LemonSqueezyLicenseService(string appVersion)
            : this(appVersion, null, DefaultStorePath(), null)
        {
        }

        /// <summary>
        /// Every optional argument has a default, so a fake handler, clock, verify key, machine
        /// hash, channel and trial path can be injected. Without a handler the client uses the
        /// system proxy with the current user's default credentials. The trial file defaults to
        /// trial.dat in the licence store's folder.
        /// </summary>
        internal LemonSqueezyLicenseService(
            string appVersion, HttpMessageHandler handler, string storePath,
            Func<DateTime> utcNow, System.Security.Cryptography.ECParameters? verifyKey = null, string machineHash = null, string channel = null, string trialPath = null)
        {
            _publicKey = verifyKey ?? LicenseToken.DefaultKey;
            _machine = machineHash ?? ComputeMachineHash();
            _channel = channel ?? ReadChannel();
            _trialPath = trialPath ?? Path.Combine(
                Path.GetDirectoryName(storePath) ?? ".", "trial.dat");
            _appVersion = appVersion ?? "0.0.0";
            _storePath = storePath;
            // All expiry and staleness checks read the time through _utcNow, so they follow an
            // injected clock.
            _utcNow = utcNow ?? (() => DateTime.UtcNow);
            _http = handler != null
                ? new HttpClient(handler)
                : new HttpClient(new HttpClientHandler { UseProxy = true, DefaultProxyCredentials = System.Net.CredentialCache.DefaultCredentials });
        }

        /// <summary>New builds store the licence in IXNENO; keep reading an older
        /// licence from the old folder and migrate it.</summary>
        internal static string DefaultStorePath()
        {
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string current = Path.Combine(local, "IXNENO", "license.dat");
            try
            {
                string legacy = Path.Combine(local, "RalroLia", "license.dat");
                // The old file is copied only when the new one is missing, so an existing current
                // licence is never overwritten; the old file stays in place.
                if (!File.Exists(current) && File.Exists(legacy))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(current));
                    File.Copy(legacy, current);
                }
            }
            catch { }
            // Any migration failure is swallowed and the new path is still returned; if no file is
            // there, it simply loads as no licence.
            return current;
        }

        // ----------------------------------------------------- ILicenseService

        public LicenseStatus GetStatus()
        {
            // Everything here, including a possible blocking online validation, runs under _sync,
            // so concurrent callers wait up to the six-second request timeout.
            lock (_sync)
            {
                EnsureLoaded();
                if (_record == null) return TrialStatus();

                DateTime now = _utcNow();
                // Both conditions must hold. With a record last validated 25 hours ago, a call 20
                // minutes after the previous attempt stays offline and evaluates the cached
                // record, while a call 31 minutes after it retries the server. The attempt time is
                // stamped before the request, so a failed request also waits out the interval.
                if (NeedsOnlineCheck(_record, now) && now - _lastAttemptUtc >= RetryInterval)
                {
                    _lastAttemptUtc = now;
                    RefreshOnline(_record, now);
                }

                // Evaluate AFTER the optional online refresh, so a server disable or
                // expiry is reflected in this same call rather than the next one.
                return Evaluate(_record, _utcNow());
            }
        }

        /// <summary>
        /// featureKey is ignored; every feature gets the same status as GetStatus, including any
        /// online refresh it triggers.
        /// </summary>
        public LicenseStatus CheckFeature(string featureKey)
        {
            // The whole product is one gated feature scope; per-key feature flags can be
            // added per product without changing callers.
            return GetStatus();
        }

        /// <summary>
        /// True in three cases: the last validation lies more than two hours ahead of now, more
        /// than 24 hours have passed since it, or the cached expiry is already past. Example:
        /// validated at 10:00 yesterday and now 11:00 today gives 25 hours and a check. Validated
        /// at 15:00 while the clock says 12:00 is three hours ahead and also checks.
        /// </summary>
        private static bool NeedsOnlineCheck(LicenseRecord r, DateTime now)
        {
            if (r.LastValidatedUtc > now.AddHours(2))
                return true;                         // clock moved far backwards: re-check
            if (now - r.LastValidatedUtc > TimeSpan.FromHours(24))
                return true;                         // daily re-validation
            if (r.ExpiresUtc.HasValue && r.ExpiresUtc.Value < now)
                return true;                         // let the server confirm the expiry
            return false;
        }

        /// <summary>
        /// Updates the record in place and saves it after every definite reply. A network failure
        /// leaves the record and LastValidatedUtc untouched, so that time keeps counting towards
        /// Evaluate's seven-day limit.
        /// </summary>
        private void RefreshOnline(LicenseRecord r, DateTime now)
        {
            // Task.Run starts the request on the thread pool, so the blocking wait does not depend
            // on the caller's synchronization context.
            Remote rr = Task.Run<Remote>(() => PostAsync("validate", new Dictionary<string, string>
            {
                { "license_key", r.Key },
                { "instance_id", r.InstanceId }
            })).GetAwaiter().GetResult();

            // No confirmed reply: keep the licence as it is and carry on. It is
            // re-checked again on the next retry interval.
            if (rr.NetworkError) return;

            // Authenticate passes refusals through unchecked, so KeyStatus, ExpiresUtc and Error
            // here come straight from the reply body.
            if (!rr.Success)
            {
                string ks = (rr.KeyStatus ?? string.Empty).ToLowerInvariant();
                // Only expired and disabled are taken as a confirmed state of a known key and
                // reset LastValidatedUtc; any other refusal marks the activation invalid and keeps
                // the old validation time.
                if (ks == "expired" || ks == "disabled")
                {
                    r.Status = ks;                   // renewal / refund: honoured right away
                    if (rr.ExpiresUtc.HasValue) r.ExpiresUtc = rr.ExpiresUtc;
                    r.LastValidatedUtc = now;
                }
                else
                {
                    // Bad key, a bad server reply, or someone has moved this seat to
                    // another computer: this activation stops working.
                    r.Status = "invalid";
                    // The server's error text is kept because Evaluate searches it for the phrase
                    // about another computer to choose its message.
                    r.InvalidReason = rr.Error;
                }
                TrySave(r);
                return;
            }

            // Refuse a key that is not bound to this store, product and variant.
            string wrong = CheckBinding(rr);
            // A binding mismatch marks the record invalid with CheckBinding's message and leaves
            // the validation time unchanged.
            if (wrong != null)
            {
                r.Status = "invalid";
                r.InvalidReason = wrong;
                TrySave(r);
                return;
            }

            // On success the signed payload's status and expiry replace the cached ones; a missing
            // status counts as active, and a null expiry clears a previous one.
            r.Status = (rr.KeyStatus ?? "active").ToLowerInvariant();
            r.ExpiresUtc = rr.ExpiresUtc;
            r.LastValidatedUtc = now;
            // An empty email in the reply keeps the stored one.
            if (!string.IsNullOrEmpty(rr.Email)) r.Email = rr.Email;
            r.InvalidReason = null;
            TrySave(r);
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: invalid, disabled, expired, stale
        /// validation, then licensed. A disabled record whose expiry has also passed is therefore
        /// Revoked, not Expired. Example of the staleness rule: a record validated eight days ago
        /// gives GracePeriodOver even if it expires months from now.
        /// </summary>
        private LicenseStatus Evaluate(LicenseRecord r, DateTime now)
        {
            // Every status carries the masked key, so the full key is never shown back.
            string masked = Mask(r.Key);

            // Someone has moved this seat to another computer. Worth telling the
            // buyer plainly, because the fix is to re-enter the key.
            if (r.Status == "invalid" && (r.InvalidReason ?? string.Empty).Contains("another computer"))
                return new LicenseStatus(LicenseState.GracePeriodOver,
                    "This licence is now active on another computer (a licence covers one computer at a time per seat). "
                    + "To use it here, enter your key again. A licence can be moved once every 24 hours.",
                    null, r.Email, masked);

            // Other invalid reasons add the stored reason in brackets when there is one.
            if (r.Status == "invalid")
                return new LicenseStatus(LicenseState.GracePeriodOver,
                    "This activation is no longer valid on the licensing server. Enter your key again."
                    + (string.IsNullOrEmpty(r.InvalidReason) ? "" : " (" + r.InvalidReason + ")"),
                    null, r.Email, masked);

            if (r.Status == "disabled")
                return new LicenseStatus(LicenseState.Revoked,
                    "This licence has been disabled (for example after a refund). Contact support@vendor.example.",
                    r.ExpiresUtc, r.Email, masked);

            // A past expiry counts even while the stored status still says active, for example
            // when no reply has confirmed it yet.
            if (r.Status == "expired" || (r.ExpiresUtc.HasValue && r.ExpiresUtc.Value < now))
                return new LicenseStatus(LicenseState.Expired,
                    (r.ExpiresUtc.HasValue
                        ? "Your licence expired on " + r.ExpiresUtc.Value.ToLocalTime().ToString("dd MMM yyyy") + ". "
                        : "Your licence has expired. ")
                    + "Renew it at https://vendor.example.",
                    r.ExpiresUtc, r.Email, masked);

            // A cached licence must be re-verified online at least once every 7 days.
            // If that has not happened (no connection, server outage, or a clock set
            // back), the tools stop until the next successful check.
            if (now - r.LastValidatedUtc > TimeSpan.FromDays(7)
                    || r.LastValidatedUtc > now.AddHours(2))
                return new LicenseStatus(LicenseState.GracePeriodOver,
                    "The licence could not be verified online for too long (or the system clock is wrong). "
                    + "Connect to the internet and try again.",
                    r.ExpiresUtc, r.Email, masked);

            // Reached only when the status is not invalid, disabled or expired, any expiry is in
            // the future, and the last validation is within seven days and no more than two hours
            // ahead.
            return new LicenseStatus(LicenseState.Licensed, "Licence verified.",
                r.ExpiresUtc, r.Email, masked);
        }

        /// <summary>
        /// Runs on the thread pool with the network calls outside _sync; only the final save and
        /// the swap of _record take the lock. The key is trimmed, and an empty key returns an error
        /// without contacting the server.
        /// </summary>
        public Task<LicenseStatus> ActivateAsync(string licenseKey)
        {
            return Task.Run(async () =>
            {
                string key = (licenseKey ?? string.Empty).Trim();
                if (key.Length == 0)
                    return new LicenseStatus(LicenseState.Error, "Paste your licence key first.", null, null, null);

                // The instance id the server returns arrives through the signed token and is
                // needed later for validate and deactivate.
                Remote r = await PostAsync("activate", new Dictionary<string, string>
                {
                    { "license_key", key },
                    { "instance_name", InstanceName() }
                }).ConfigureAwait(false);

                if (r.NetworkError)
                    return new LicenseStatus(LicenseState.Error, r.NetworkMessage, null, null, null);
                if (!r.Success)
                    return FromServerError(r);

                // Uses the store, product and variant ids from the reply body's meta, which
                // Authenticate does not replace.
                string wrong = CheckBinding(r);
                if (wrong != null)
                {
                    // A valid key but not one of ours: drop the seat we just consumed.
                    if (!string.IsNullOrEmpty(r.InstanceId))
                        await PostAsync("deactivate", new Dictionary<string, string>
                        {
                            { "license_key", key }, { "instance_id", r.InstanceId }
                        }).ConfigureAwait(false);
                    // The binding message is returned whether or not the release succeeded.
                    return new LicenseStatus(LicenseState.Error, wrong, null, null, null);
                }

                // Activation counts as a validation, so the 24-hour and seven-day clocks start
                // now.
                DateTime now = _utcNow();
                LicenseRecord rec = new LicenseRecord
                {
                    Key = key,
                    InstanceId = r.InstanceId,
                    Status = (r.KeyStatus ?? "active").ToLowerInvariant(),
                    ExpiresUtc = r.ExpiresUtc,
                    Email = r.Email,
                    LastValidatedUtc = now,
                    ActivatedUtc = now,
                    AppVersion = _appVersion
                };

                lock (_sync)
                {
                    // The record is adopted in memory only after it is written. A failed write
                    // leaves the previous state in place, and the seat just taken on the server is
                    // not released.
                    if (!TrySave(rec))
                        return new LicenseStatus(LicenseState.Error,
                            "The licence was accepted but could not be saved on this computer (check folder permissions for %LocalAppData%\\IXNENO).",
                            null, null, null);
                    _record = rec;
                    // Setting _loaded stops a later EnsureLoaded from replacing the new record
                    // with the file.
                    _loaded = true;
                    return Evaluate(rec, now);
                }
            });
        }

        /// <summary>
        /// Snapshots the record under the lock, sends the release without holding it, then clears
        /// the file and memory under the lock again.
        /// </summary>
        public Task<LicenseStatus> DeactivateAsync()
        {
            return Task.Run(async () =>
            {
                LicenseRecord r;
                lock (_sync)
                {
                    EnsureLoaded();
                    r = _record;
                }
                if (r == null)
                    return new LicenseStatus(LicenseState.NotActivated, "Nothing is activated on this computer.", null, null, null);

                Remote rr = await PostAsync("deactivate", new Dictionary<string, string>
                {
                    { "license_key", r.Key },
                    { "instance_id", r.InstanceId }
                }).ConfigureAwait(false);

                // Keep the seat if we could not release it, so it cannot be orphaned.
                if (rr.NetworkError)
                    return new LicenseStatus(LicenseState.Error,
                        "Could not reach the licensing server, so the activation was not released. Connect to the internet and try again.",
                        null, null, null);

                // Any reply that is not a network failure clears the local licence, whether or not
                // the server confirmed the release, since deactivate replies are not
                // token-checked.
                lock (_sync)
                {
                    TryDelete();
                    _record = null;
                    // _loaded stays true so the deleted file is not reloaded; the next GetStatus
                    // falls through to the trial.
                    _loaded = true;
                }
                return new LicenseStatus(LicenseState.NotActivated,
                    "Licence released from this computer. You can now activate it on another one.",
                    null, null, null);
            });
        }

        /// <summary>
        /// Shared result when there is neither a licence nor a valid trial.
        /// </summary>
        private static LicenseStatus NoLicence()
        {
            return new LicenseStatus(LicenseState.NotActivated,
                "Enter the licence key from your purchase email, or start the free trial.",
                null, null, null);
        }

        /// <summary>
        /// Called with _sync held. The stored token is verified on every call, so the expiry always
        /// comes from the signed payload, not from the file.
        /// </summary>
        private LicenseStatus TrialStatus()
        {
            EnsureTrialLoaded();
            if (_trial == null)
                return NoLicence();

            TokenPayload p = LicenseToken.Verify(_trial.Token, _publicKey);
            // Verification failure covers tampering, a wrong/missing signing key,
            // and a token issued for another machine: treat as no trial so the
            // user can start a fresh one.
            if (p == null || p.Typ != "trial" || p.Machine != _machine || !p.ExpiresUtc.HasValue)
            {
                // Clearing the record and file makes the next StartTrialAsync ask the server for a
                // new token instead of returning this one.
                _trial = null;
                try
                {
                    if (File.Exists(_trialPath)) File.Delete(_trialPath);
                }
                catch (Exception)
                {
                    // best effort; absence is not an error
                }
                return NoLicence();
            }

            DateTime now = _utcNow();
            // Example: last seen at 08:00, a call at 13:00 writes nothing, while one at 14:30
            // moves LastSeenUtc to 14:30 and saves; a failed save is ignored.
            if (now > _trial.LastSeenUtc.AddHours(6))
            {
                // Advance the clock anchor at most every 6 hours rather than on
                // every read, to limit disk writes.
                _trial.LastSeenUtc = now;
                SaveTrial();
            }

            // At exactly the expiry instant the trial has already ended.
            if (now >= p.ExpiresUtc.Value)
                return new LicenseStatus(LicenseState.TrialExpired,
                    "Your free trial ended on " + p.ExpiresUtc.Value.ToLocalTime().ToString("dd MMM yyyy")
                    + ". Buy a licence at https://vendor.example"
                    + ", then enter the key here.",
                    p.ExpiresUtc.Value, null, null);

            // Partial days round up: 2.1 days left shows 3 days, and 0.4 days shows 1, which also
            // selects the singular.
            int left = (int)Math.Ceiling((p.ExpiresUtc.Value - now).TotalDays);
            string s = left == 1 ? "" : "s";
            return new LicenseStatus(LicenseState.Trial,
                "Free trial: " + left + " day" + s + " left. Buy a licence at "
                + "https://vendor.example whenever you are ready, then enter the key here.",
                p.ExpiresUtc.Value, null, null);
        }

        /// <summary>
        /// The flag is set before reading, so a missing, undecryptable or unparsable file is tried
        /// only once; _trial then stays null until StartTrialAsync sets it.
        /// </summary>
        private void EnsureTrialLoaded()
        {
            if (_trialLoaded) return;
            _trialLoaded = true;
            try
            {
                if (!File.Exists(_trialPath))
                    return;
                byte[] enc = File.ReadAllBytes(_trialPath);
                // Unprotect throws for data protected by another user or with other entropy, and
                // the catch turns that into no trial.
                byte[] clear = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
                _trial = JsonSerializer.Deserialize<TrialRecord>(clear);
            }
            catch (Exception)
            {
                _trial = null;
            }
        }

        /// <summary>
        /// Uses the same encryption as the licence store, creates the folder first and reports
        /// failure as false instead of throwing.
        /// </summary>
        private bool SaveTrial()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_trialPath));
                byte[] clear = JsonSerializer.SerializeToUtf8Bytes(_trial);
                byte[] enc = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_trialPath, enc);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// An existing licence or trial, running or expired, is returned without contacting the
        /// server, so a trial starts only when neither exists. Only then are the machine hash and
        /// channel posted, outside the lock.
        /// </summary>
        public Task<LicenseStatus> StartTrialAsync()
        {
            return Task.Run(async () =>
            {
                lock (_sync)
                {
                    EnsureLoaded();
                    // GetStatus takes _sync again, which the lock allows on the same thread.
                    if (_record != null)
                        return GetStatus();
                    LicenseStatus existing = TrialStatus();
                    if (existing.State == LicenseState.Trial || existing.State == LicenseState.TrialExpired)
                        return existing;
                }

                Remote r = await PostAsync("trial", new Dictionary<string, string>
                {
                    { "machine", _machine },
                    { "channel", _channel }
                }).ConfigureAwait(false);

                if (r.NetworkError)
                    return new LicenseStatus(LicenseState.Error, r.NetworkMessage, null, null, null);
                // A successful trial reply has already passed Authenticate's type, nonce, machine
                // and expiry checks, which is also what sets Payload.
                if (!r.Success || r.Payload == null)
                    return new LicenseStatus(LicenseState.Error,
                        string.IsNullOrEmpty(r.Error) ? "The free trial could not be started." : r.Error,
                        null, null, null);

                lock (_sync)
                {
                    // Only the raw token is stored; TrialStatus verifies it again to build the
                    // result.
                    _trial = new TrialRecord { Token = r.Token, LastSeenUtc = _utcNow() };
                    _trialLoaded = true;
                    if (!SaveTrial())
                        return new LicenseStatus(LicenseState.Error,
                            "The trial was accepted but could not be saved on this computer (check folder permissions for %LocalAppData%\\IXNENO).",
                            null, null, null);
                    return TrialStatus();
                }
            });
        }

        // ------------------------------------------------------------ machine hash

        /// <summary>SHA-256, lowercase hex, of "IXNENO.trial.v1|" followed by the trimmed,
        /// lowercased Windows MachineGuid (Cryptography registry key under HKLM,
        /// 64-bit view), UTF-8 encoded; the machine name stands in when the GUID
        /// cannot be read.</summary>
        internal static string ComputeMachineHash()
        {
            string guid = null;
            try
            {
                // Opening the 64-bit view explicitly makes 32-bit and 64-bit processes read the
                // same registry location.
                using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    guid = key?.GetValue("MachineGuid") as string;
                }
            }
            catch (Exception)
            {
                // fall through to the documented fallback below
            }

            // A missing or blank value falls back to the machine name, so the hash then changes if
            // the computer is renamed.
            if (string.IsNullOrWhiteSpace(guid))
                guid = Environment.MachineName;

            using (SHA256 sha = SHA256.Create())
            {
                // The 32-byte hash becomes 64 lowercase hex characters; trimming and lowercasing
                // make differently cased GUIDs hash alike.
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("IXNENO.trial.v1|" + guid.Trim().ToLowerInvariant()));
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // --------------------------------------------------------------- channel

        /// <summary>Reads channel.txt beside this assembly (a file shipped with the
        /// installer), lowercased; "web" when absent, unreadable or not a short
        /// token of letters, digits and dashes.</summary>
        internal static string ReadChannel()
        {
            try
            {
                string dir = Path.GetDirectoryName(
                    typeof(LemonSqueezyLicenseService).Assembly.Location) ?? ".";
                string path = Path.Combine(dir, "channel.txt");
                if (File.Exists(path))
                {
                    // Trimming drops a trailing newline from the file before the pattern check.
                    string s = File.ReadAllText(path).Trim().ToLowerInvariant();
                    if (System.Text.RegularExpressions.Regex.IsMatch(s, "^[a-z0-9-]{1,20}$"))
                        return s;
                }
            }
            catch (Exception)
            {
                // fall through
            }
            return "web";
        }

        // ------------------------------------------------------------------ http

        private static string NewNonce()
        {
            // 16 random bytes encode to 24 Base64 characters ending in ==. The replacements and
            // trimming give a 22-character URL-safe string that passes through form encoding
            // unchanged.
            byte[] bytes = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        /// <summary>POST to the licence server. A confirmed "no" stays a normal reply;
        /// only a missing, unreadable or unparseable reply becomes NetworkError. A
        /// successful reply must carry a validly signed token that echoes our nonce.</summary>
        private async Task<Remote> PostAsync(string action, IDictionary<string, string> form)
        {
            // A fresh value per request; Authenticate accepts a token only if it carries exactly
            // this nonce, so a reply to an earlier request is rejected.
            string nonce = NewNonce();
            // The caller's form is copied so adding the nonce leaves it unchanged; Authenticate
            // later reads key, instance and machine from this copy.
            Dictionary<string, string> data = new Dictionary<string, string>(form);
            data["nonce"] = nonce;
            try
            {
                using (CancellationTokenSource cts = new CancellationTokenSource(OnlineTimeout))
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post,
                    action == "trial" ? TrialUrl : ApiBase + action))
                {
                    request.Content = new FormUrlEncodedContent(data);
                    request.Headers.Accept.ParseAdd("application/json");
                    using (HttpResponseMessage response = await _http.SendAsync(request, cts.Token).ConfigureAwait(false))
                    {
                        // The HTTP status code is not consulted. An error status with a JSON body
                        // is parsed like any reply, and a non-JSON body makes Parse throw
                        // JsonException.
                        string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        return Authenticate(action, data, nonce, Parse(action, body));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Also catches the six-second cancellation, since TaskCanceledException derives
                // from OperationCanceledException.
                return Network("The licensing server did not respond in time. Check your internet connection or proxy.");
            }
            catch (HttpRequestException)
            {
                return Network("Could not reach the licensing server. Check your internet connection or proxy.");
            }
            catch (JsonException)
            {
                return Network("The licensing server returned an unexpected response. Please try again later.");
            }
        }

        private static Remote Network(string message)
        {
            return new Remote { NetworkError = true, NetworkMessage = message };
        }

        /// <summary>A successful reply that cannot be proven to be an answer to THIS
        /// request is never trusted and is reported as a network failure.</summary>
        private Remote Authenticate(string action, IDictionary<string, string> form, string nonce, Remote r)
        {
            // Refusals and every deactivate reply pass unchecked; only a claimed success of
            // activate, validate or trial needs the token.
            if (!r.Success || action == "deactivate") return r;

            TokenPayload p = LicenseToken.Verify(r.Token, _publicKey);
            // The token's type must equal the action name and its nonce the one just sent.
            bool ok = p != null && p.Typ == action && p.Nonce == nonce;
            if (ok && action == "trial")
                ok = p.Machine == form["machine"] && p.ExpiresUtc.HasValue;
            if (ok && action != "trial")
                ok = string.Equals(p.Key, form["license_key"], StringComparison.OrdinalIgnoreCase);
            if (ok && action == "validate")
                ok = p.Instance == form["instance_id"];
            if (!ok)
                return Network("The licensing server's reply could not be verified. Check your internet connection and update IXNENO if this keeps happening.");

            // From here, status, expiry and instance id come from the signed payload and replace
            // what Parse read from the body; store, product, variant and email stay as parsed.
            r.Payload = p;
            if (action != "trial")
            {
                r.KeyStatus = p.Status;
                r.ExpiresUtc = p.ExpiresUtc;
                r.InstanceId = p.Instance;
            }
            return r;
        }

        /// <summary>
        /// Maps each action to the property whose true value marks success; any other action,
        /// deactivate included, maps to deactivated.
        /// </summary>
        internal static string FlagName(string action)
        {
            if (action == "activate") return "activated";
            if (action == "validate") return "valid";
            if (action == "trial") return "started";
            return "deactivated";
        }

        /// <summary>
        /// Missing or wrongly typed properties keep their defaults instead of failing; only a body
        /// that is not JSON at all throws.
        /// </summary>
        private static Remote Parse(string action, string json)
        {
            using (JsonDocument doc = JsonDocument.Parse(json))
            {
                System.Text.Json.JsonElement root = doc.RootElement;
                Remote r = new Remote();

                System.Text.Json.JsonElement flag;
                // Only the JSON literal true counts; a missing flag or the string "true" leaves
                // Success false.
                if (root.TryGetProperty(FlagName(action), out flag) && flag.ValueKind == JsonValueKind.True)
                    r.Success = true;

                r.Token = Str(root, "token");

                System.Text.Json.JsonElement err;
                if (root.TryGetProperty("error", out err) && err.ValueKind == JsonValueKind.String)
                    r.Error = err.GetString();

                System.Text.Json.JsonElement key;
                if (root.TryGetProperty("license_key", out key) && key.ValueKind == JsonValueKind.Object)
                {
                    r.KeyStatus = Str(key, "status");
                    r.ActivationLimit = (int)Num(key, "activation_limit");
                    // A zero, missing or non-numeric activation_usage falls back to
                    // activations_count.
                    r.ActivationsCount = (int)Num(key, "activation_usage");
                    if (r.ActivationsCount == 0)
                        r.ActivationsCount = (int)Num(key, "activations_count");
                    string exp = Str(key, "expires_at");
                    DateTime d;
                    // AssumeUniversal with AdjustToUniversal yields a UTC value whether or not the
                    // text has an offset; unparsable text leaves ExpiresUtc null.
                    if (!string.IsNullOrEmpty(exp) && DateTime.TryParse(exp,
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out d))
                        r.ExpiresUtc = d;
                }

                System.Text.Json.JsonElement meta;
                if (root.TryGetProperty("meta", out meta) && meta.ValueKind == JsonValueKind.Object)
                {
                    r.StoreId = Num(meta, "store_id");
                    r.ProductId = Num(meta, "product_id");
                    r.VariantId = Num(meta, "variant_id");
                    r.Email = Str(meta, "customer_email");
                }

                System.Text.Json.JsonElement instance;
                if (root.TryGetProperty("instance", out instance) && instance.ValueKind == JsonValueKind.Object)
                    r.InstanceId = Str(instance, "id");

                return r;
            }
        }

        /// <summary>
        /// Returns null for a missing property or one that is not a JSON string, JSON null
        /// included.
        /// </summary>
        private static string Str(System.Text.Json.JsonElement e, string name)
        {
            System.Text.Json.JsonElement v;
            return e.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        /// <summary>
        /// Accepts a JSON integer or a numeric string and returns 0 for anything else. Example: 42
        /// and "42" both give 42, while 4.5, true or a missing property give 0.
        /// </summary>
        private static long Num(System.Text.Json.JsonElement e, string name)
        {
            System.Text.Json.JsonElement v;
            if (!e.TryGetProperty(name, out v)) return 0;
            long n;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out n)) return n;
            long p;
            if (v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out p)) return p;
            return 0;
        }

        /// <summary>
        /// Returns null only when the reply's store and product ids equal the fixed values here and
        /// its variant id appears in LicensingConfig.VariantIds; otherwise returns the message
        /// shown to the user.
        /// </summary>
        private static string CheckBinding(Remote r)
        {
            if (r.StoreId != 497521L || r.ProductId != 1439123L
                    || Array.IndexOf(LicensingConfig.VariantIds, r.VariantId) < 0)
                return "This licence key is not for IXNENO Planning Envelope.";
            return null;
        }

        /// <summary>
        /// Tests run in order on the lowercased error text and key status, and the first match
        /// decides, so expired or disabled wording wins over limit and not-found wording. The
        /// moved-to-another-computer error is passed through with its original casing.
        /// </summary>
        private static LicenseStatus FromServerError(Remote r)
        {
            string err = (r.Error ?? string.Empty).ToLowerInvariant();
            string ks = (r.KeyStatus ?? string.Empty).ToLowerInvariant();

            if (ks == "expired" || err.Contains("expired"))
                return new LicenseStatus(LicenseState.Expired,
                    "This licence key has expired. Renew it at https://vendor.example.", null, null, null);
            if (ks == "disabled" || err.Contains("disabled"))
                return new LicenseStatus(LicenseState.Revoked,
                    "This licence key has been disabled. Contact support@vendor.example.", null, null, null);
            if (err.Contains("moved to another computer"))
                return new LicenseStatus(LicenseState.Error, r.Error, null, null, null);
            if (err.Contains("limit"))
                return new LicenseStatus(LicenseState.Error,
                    "This licence is already active on the maximum number of computers. Use \"Deactivate this PC\" on one of them first.",
                    null, null, null);
            if (err.Contains("not found") || err.Contains("invalid"))
                return new LicenseStatus(LicenseState.Error,
                    "That licence key was not recognised. Check it and try again.", null, null, null);
            // Unrecognised errors are shown as the server wrote them.
            return new LicenseStatus(LicenseState.Error,
                string.IsNullOrEmpty(r.Error) ? "The licence could not be activated." : r.Error, null, null, null);
        }

        // ---------------------------------------------------------------- store

        private void EnsureLoaded()
        {
            // Runs once per instance: _loaded is set before reading, so a missing or bad file is
            // not retried.
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (!File.Exists(_storePath)) return;
                byte[] enc = File.ReadAllBytes(_storePath);
                byte[] clear = ProtectedData.Unprotect(enc, Entropy, DataProtectionScope.CurrentUser);
                _record = JsonSerializer.Deserialize<LicenseRecord>(clear);
                // Validate and deactivate both need Key and InstanceId, so a record lacking either
                // is dropped.
                if (_record == null || string.IsNullOrEmpty(_record.Key) || string.IsNullOrEmpty(_record.InstanceId))
                    _record = null; // incomplete: treat as no licence
            }
            catch (Exception)
            {
                _record = null; // corrupt or other-user blob: treat as no licence
            }
        }

        /// <summary>
        /// Overwrites the whole file with the full record and returns false instead of throwing.
        /// RefreshOnline ignores the result, so a failed write there keeps the change in memory
        /// only.
        /// </summary>
        private bool TrySave(LicenseRecord r)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_storePath));
                byte[] clear = JsonSerializer.SerializeToUtf8Bytes(r);
                byte[] enc = ProtectedData.Protect(clear, Entropy, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(_storePath, enc);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Delete failures are ignored; callers clear the in-memory record anyway.
        /// </summary>
        private void TryDelete()
        {
            try { if (File.Exists(_storePath)) File.Delete(_storePath); }
            catch (Exception) { }
        }

        // ---------------------------------------------------------------- helpers

        private static string InstanceName()
        {
            // Lemon Squeezy caps instance_name at 120 characters.
            string n = Environment.MachineName + " (" + Environment.UserName + ")";
            // Example: a 130-character name is cut to its first 120 characters.
            return n.Length <= 120 ? n : n.Substring(0, 120);
        }

        private static string Mask(string key)
        {
            // Keys of eight characters or fewer come back unmasked. A 20-character key keeps its
            // first and last four characters with 12 asterisks between.
            if (string.IsNullOrEmpty(key) || key.Length <= 8) return key;
            return key.Substring(0, 4) + new string('*', key.Length - 8) + key.Substring(key.Length - 4);
        }

        /// <summary>
        /// Outcome of one request. NetworkError marks a reply that is missing, unreadable,
        /// unparsable or unverified, with NetworkMessage as the text to show.
        /// </summary>
        private sealed class Remote
        {
            public bool NetworkError;
            public string NetworkMessage;
            public bool Success;
            public string Error;
            public string KeyStatus;
            public DateTime? ExpiresUtc;
            public long StoreId, ProductId, VariantId;
            public string Email;
            public string InstanceId;
            public int ActivationLimit;
            public int ActivationsCount;
            public string Token;
            public TokenPayload Payload;
        }

        /// <summary>
        /// Serialized as JSON into the encrypted store, so property names form the file format;
        /// renaming one loses that value from existing files.
        /// </summary>
        private sealed class LicenseRecord
        {
            public string Key { get; set; }
            public string InstanceId { get; set; }
            public string Status { get; set; }
            public DateTime? ExpiresUtc { get; set; }
            /// <summary>
            /// Last time the server confirmed the key's state; drives both the 24-hour re-check and
            /// the seven-day limit.
            /// </summary>
            public DateTime LastValidatedUtc { get; set; }
            public DateTime ActivatedUtc { get; set; }
            public string Email { get; set; }
            public string AppVersion { get; set; }
            /// <summary>
            /// Holds the server's error text or CheckBinding's message when Status is invalid;
            /// cleared on a successful validation.
            /// </summary>
            public string InvalidReason { get; set; }
        }

        /// <summary>
        /// The signed token alone decides validity and expiry; the file just stores it with the
        /// last-seen time.
        /// </summary>
        private sealed class TrialRecord
        {
            public string Token { get; set; }

            // Last-known-good clock anchor, stored with the trial record.
            public DateTime LastSeenUtc { get; set; }
        }
    }
}

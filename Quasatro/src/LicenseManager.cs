/*
 * Tracks the app's trial and license state in one record that is loaded lazily and encrypted for
 * the current user with DPAPI. The record holds the trial start, key, server instance id, customer
 * name and the times of the last successful and last attempted validation. Status, Watermark and
 * ExportBlocked are computed from that record and the replaceable clock Now. Activate, Deactivate
 * and CheckNow call the replaceable Server and save their changes under the shared lock. Load
 * reconciles the file with a copy of the trial start kept in the user's registry, and Reset drops
 * the cached record so the next access reloads it.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Quasatro
{
    // Licenze Quasatro: prova 14 giorni, poi il filigrano e l'export si
    // sbloccano con la chiave. Il PC viene segnato con un'impronta anonima
    // (hash della MachineGuid), mai l'identificatore vero.
    //
    // Il client richiede la verifica ogni 30 giorni; senza una verifica
    // riuscita per 60 giorni la licenza decade.
    public static class LicenseManager
    {
        public const int TrialDays = 14;
        public const int CheckEveryDays = 30;
        public const int OfflineGraceDays = 30;

        /// <summary>
        /// Guards the cached record and its changes; the server calls are made outside the lock, so
        /// a slow network does not block readers.
        /// </summary>
        static readonly object sync = new object();
        public static ILicenseServer Server = new LemonSqueezyServer();
        /// <summary>
        /// Every age in this class is computed as Now() minus a stored date, so replacing this
        /// clock shifts all the trial and license checks together.
        /// </summary>
        public static Func<DateTime> Now = () => DateTime.UtcNow;

        /// <summary>
        /// Starting value for LastValidated and LastAttempt on a new record, so their elapsed-day
        /// checks read as long overdue.
        /// </summary>
        static readonly DateTime Never = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        const string RegKey = @"Software\Quasatro";
        /// <summary>
        /// Extra DPAPI entropy shared by the file and the registry value; data protected with
        /// different entropy cannot be unprotected, and Load treats that like a missing file.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Quasatro licenza v1");

        [DataContract]
        class LicenseData
        {
            [DataMember] public DateTime TrialStart;
            [DataMember] public string Key;
            [DataMember] public string InstanceId;
            [DataMember] public string Customer;
            [DataMember] public DateTime LastValidated = Never;
            [DataMember] public DateTime LastAttempt = Never;
        }

        // Dove tenere la licenza; se non impostata, la cartella dati dell'app.
        public static string StorageFolder;
        /// <summary>
        /// This is re-evaluated on each access, so a new StorageFolder affects Save at once but
        /// changes the cached record only after Reset.
        /// </summary>
        static string FilePath =>
            Path.Combine(StorageFolder ?? Program.UserDataFolder, "licenza.dat");

        static LicenseData data;
        static LicenseData Data
        {
            get
            {
                lock (sync)
                {
                    // Loading under the lock keeps two first readers from each running Load and
                    // writing the file and registry twice.
                    if (data == null) data = Load();
                    return data;
                }
            }
        }

        public static void Reset()
        {
            lock (sync) { data = null; }
        }

        // True/False forza il filigrano (e non blocca l'export).
        public static bool? WatermarkOverride;

        // Il filigrano si toglie solo con chiave valida e non scaduta. Se il
        // server tace troppo a lungo, la licenza decade.
        public static LicenseStatus Status
        {
            get
            {
                var d = Data;
                var now = Now();
                // A key also needs an instance id. Example: validated 45 days ago gives 45 <= 60,
                // so Licensed; at 61 days the code falls through to the trial check.
                if (d.Key != null && d.InstanceId != null &&
                    (now - d.LastValidated).TotalDays <= CheckEveryDays + OfflineGraceDays)
                    return LicenseStatus.Licensed;
                // This is a strict less-than, so at exactly 14.0 elapsed days the trial has ended.
                if ((now - d.TrialStart).TotalDays < TrialDays)
                    return LicenseStatus.Trial;
                return LicenseStatus.TrialExpired;
            }
        }

        /// <summary>
        /// Rounds up. 13.2 days elapsed leaves 0.8, shown as 1; 15 days elapsed gives -1, which is
        /// clamped to 0.
        /// </summary>
        public static int TrialDaysLeft =>
            Math.Max(0, (int)Math.Ceiling(TrialDays - (Now() - Data.TrialStart).TotalDays));

        /// <summary>
        /// Without an override, both the trial and the expired trial are watermarked; with an
        /// override, its value wins even over a valid license.
        /// </summary>
        public static bool Watermark =>
            WatermarkOverride == null ? Status != LicenseStatus.Licensed : WatermarkOverride.Value;

        // A prova finita si blocca solo l'export.
        public static bool ExportBlocked =>
            WatermarkOverride == null && Status == LicenseStatus.TrialExpired;

        public static string LicensedTo => Data.Customer;

        public static string MaskedKey
        {
            get
            {
                var k = Data.Key;
                if (k == null) return null;
                // Keys of 8 characters or fewer are returned unmasked; longer keys become eight
                // bullets followed by their last four characters.
                return k.Length <= 8 ? k : new string('•', 8) + k.Substring(k.Length - 4);
            }
        }

        /// <summary>
        /// Whole days left in the 60-day window since the last successful validation, rounded down:
        /// 45.5 days elapsed leaves 14.5, shown as 14.
        /// </summary>
        public static int OfflineDaysLeft =>
            Math.Max(0, (int)Math.Floor((OfflineGraceDays * 2) - (Now() - Data.LastValidated).TotalDays));

        public static bool NeedsCheck
        {
            get
            {
                var d = Data;
                // Needs a stored key, at least 30 days since the last success and at least 12
                // hours since any attempt, so a failing server is not asked again for 12 hours.
                return d.Key != null &&
                       (Now() - d.LastValidated).TotalDays >= CheckEveryDays &&
                       (Now() - d.LastAttempt).TotalHours >= 12;
            }
        }

        /// <summary>
        /// Returns null on success or a message for the user. A key shorter than 8 characters is
        /// refused without contacting the server, and only a successful reply changes the record.
        /// </summary>
        public static string Activate(string key)
        {
            key = (key ?? "").Trim();
            if (key.Length < 8) return "Inserisci la chiave di licenza ricevuta per email.";
            var r = Server.Activate(key, PcName());
            if (!r.Ok) return r.Message;
            lock (sync)
            {
                var d = Data;
                d.Key = key;
                d.InstanceId = r.InstanceId;
                d.Customer = r.CustomerName;
                // Setting both timestamps makes NeedsCheck wait a full 30 days.
                d.LastValidated = d.LastAttempt = Now();
                Save(d);
            }
            return null;
        }

        /// <summary>
        /// Returns null when no key is stored. Only a network failure keeps the key and returns the
        /// message; a server rejection still clears the key locally.
        /// </summary>
        public static string Deactivate()
        {
            var d = Data;
            if (d.Key == null) return null;
            var r = Server.Deactivate(d.Key, d.InstanceId);
            if (!r.Ok && r.NetworkError) return r.Message;
            lock (sync)
            {
                d.Key = null;
                d.InstanceId = null;
                d.Customer = null;
                Save(d);
            }
            return null;
        }

        // Chiave rifiutata dal server: si stacca da sola, così torna la prova.
        // Un errore di rete lascia la chiave com'è.
        public static void CheckNow()
        {
            var d = Data;
            if (d.Key == null) return;
            var r = Server.Validate(d.Key, d.InstanceId);
            lock (sync)
            {
                // The attempt time is recorded even after a network failure, which starts the
                // 12-hour pause in NeedsCheck.
                d.LastAttempt = Now();
                if (r.Ok) d.LastValidated = Now();
                else if (!r.NetworkError) { d.Key = null; d.InstanceId = null; d.Customer = null; }
                Save(d);
            }
        }

        /// <summary>
        /// Reads the MachineGuid from the 64-bit registry view, or uses the computer name if that
        /// fails, then hashes it with SHA-256 after a fixed prefix. The first 6 hash bytes become
        /// 12 uppercase hex digits after "PC-".
        /// </summary>
        public static string PcName()
        {
            string machineId = null;
            try
            {
                using (var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine,
                    Microsoft.Win32.RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (key != null) machineId = key.GetValue("MachineGuid") as string;
            }
            catch (Exception) { }
            if (machineId == null) machineId = Environment.MachineName;
            using (var sha = SHA256.Create())
            {
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes("quasatro:" + machineId));
                return "PC-" + BitConverter.ToString(bytes, 0, 6).Replace("-", "");
            }
        }

        /// <summary>
        /// Any read, decrypt or parse failure leaves d null, so a corrupt file is handled like a
        /// missing one.
        /// </summary>
        static LicenseData Load()
        {
            LicenseData d = null;
            try
            {
                if (File.Exists(FilePath))
                {
                    var raw = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy,
                        DataProtectionScope.CurrentUser);
                    using (var ms = new MemoryStream(raw))
                        d = (LicenseData)new DataContractJsonSerializer(typeof(LicenseData)).ReadObject(ms);
                }
            }
            catch (Exception) { d = null; }

            // File assente o illeggibile: la prova riparte da oggi. La data
            // della prima apertura resta anche nel registro di questo PC, e la
            // prova conta dalla più vecchia: cancellare il file non ridà 14
            // giorni.
            var reg = RegistryTrialStart();
            if (d == null)
            {
                // Example: the file was deleted but the registry holds a date 10 days ago, so the
                // new record keeps that date and 4 trial days remain.
                d = new LicenseData { TrialStart = reg != DateTime.MinValue ? reg : Now() };
            }
            else if (reg != DateTime.MinValue && reg < d.TrialStart)
            {
                d.TrialStart = reg;
            }
            // The registry copy is written when it is missing or later than the record's date, so
            // its stored value only ever moves earlier.
            if (reg == DateTime.MinValue || d.TrialStart < reg) WriteRegistryTrialStart(d.TrialStart);
            // Creates the file on first run; an existing but unreadable file stays as it is until
            // the next Save overwrites it.
            if (!File.Exists(FilePath)) Save(d);
            return d;
        }

        /// <summary>
        /// Serializes the record to JSON and encrypts it for the current user. Every error is
        /// swallowed, so a failed save leaves the change only in memory.
        /// </summary>
        static void Save(LicenseData d)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                byte[] raw;
                using (var ms = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(LicenseData)).WriteObject(ms, d);
                    raw = ms.ToArray();
                }
                File.WriteAllBytes(FilePath, ProtectedData.Protect(raw, Entropy, DataProtectionScope.CurrentUser));
            }
            catch (Exception) { }
        }

        // Con una cartella di salvataggio impostata il registro non si usa.
        static DateTime RegistryTrialStart()
        {
            if (StorageFolder != null) return DateTime.MinValue;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RegKey))
                {
                    var blob = key == null ? null : key.GetValue("t") as byte[];
                    if (blob == null) return DateTime.MinValue;
                    var raw = ProtectedData.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
                    // The value is the 8 bytes of UTC ticks written by WriteRegistryTrialStart;
                    // MinValue means absent or unreadable.
                    return new DateTime(BitConverter.ToInt64(raw, 0), DateTimeKind.Utc);
                }
            }
            catch (Exception) { return DateTime.MinValue; }
        }

        /// <summary>
        /// Converts to UTC before storing the ticks, matching the UTC kind that RegistryTrialStart
        /// reads back. Errors are ignored.
        /// </summary>
        static void WriteRegistryTrialStart(DateTime t)
        {
            if (StorageFolder != null) return;
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RegKey))
                    key.SetValue("t",
                        ProtectedData.Protect(BitConverter.GetBytes(t.ToUniversalTime().Ticks), Entropy,
                            DataProtectionScope.CurrentUser), Microsoft.Win32.RegistryValueKind.Binary);
            }
            catch (Exception) { }
        }
    }
}

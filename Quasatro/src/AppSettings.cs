using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Quasatro
{
    /// <summary>Application settings, persisted as JSON through a DataContract
    /// serializer in impostazioni.json inside the user data folder.
    /// </summary>
    [DataContract]
    public class AppSettings
    {
        static AppSettings current;
        static string FilePath { get { return Path.Combine(Program.UserDataFolder, "impostazioni.json"); } }

        /// <summary>The singleton instance of AppSettings.</summary>
        public static AppSettings Current
        {
            get
            {
                if (current != null) return current;
                try
                {
                    // The serializer skips constructors and field initializers, so a member
                    // missing from the file loads as false or DateTime.MinValue rather than the
                    // defaults declared below.
                    if (File.Exists(FilePath))
                        using (var s = File.OpenRead(FilePath))
                            current = (AppSettings)new DataContractJsonSerializer(typeof(AppSettings)).ReadObject(s);
                }
                catch (Exception) { /* If the file is unreadable or corrupted we use the defaults */ }
                // Reached when the file is absent, unreadable or deserializes to null.
                if (current == null) current = new AppSettings { CheckUpdates = true };
                return current;
            }
        }

        /// <summary>Settings are saved in a ".json" file.</summary>
        public void Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // File.Create truncates an existing file, so a write that fails midway leaves
                // partial JSON, which the next load treats as corrupt.
                using (var s = File.Create(FilePath))
                    new DataContractJsonSerializer(typeof(AppSettings)).WriteObject(s, this);
            }
            catch (Exception) { /* Setting persistence is not a big deal */ }
        }

        /// <summary>Controls if the app checks for updates.</summary>
        [DataMember] public bool CheckUpdates = true;

        /// <summary>The last time the app checked for updates.</summary>
        [DataMember] public DateTime LastUpdateCheck = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}

/*
 * Settings are read from a JSON file in the roaming application-data folder and kept in one static
 * cache that every method here shares. Load returns the cached object once it exists; otherwise it
 * reads the file, uses default settings when the file is missing or cannot be read or parsed, and
 * fills an empty DataPath from SharedDataPath for old shared-mode files. Save replaces the cache
 * before writing, so new settings apply for the session even if the write fails. GetDataRootPath
 * picks the configured data folder and falls back to the default folder when the configured one
 * cannot be created.
 */
using System.IO;
using System.Text.Json;
using tab2bill.Models;

namespace tab2bill.Services
{
    public static class AppSettingsService
    {
        /// <summary>
        /// Null until the first Load, or after InvalidateCache; after that all callers get this
        /// same instance, so changes made to it are seen everywhere, even before Save is called.
        /// </summary>
        private static AppSettingsModel? _cached;

        private static string GetSettingsPath()
        {
            var localPath = Path.Combine(
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                "tab2bill");

            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // access only ensures that the settings file can be written.
            Directory.CreateDirectory(localPath);

            return Path.Combine(localPath, "tab2bill.settings.json");
        }

        public static AppSettingsModel Load()
        {
            if (_cached != null)
                return _cached;

            var path = GetSettingsPath();
            if (!File.Exists(path))
            {
                _cached = new AppSettingsModel();
                return _cached;
            }

            try
            {
                var json = File.ReadAllText(path);
                _cached = JsonSerializer.Deserialize<AppSettingsModel>(json) ?? new AppSettingsModel();
            }
            catch
            {
                // Any read or parse failure, such as malformed JSON, falls back to defaults; the
                // file on disk stays unchanged until the next Save overwrites it.
                _cached = new AppSettingsModel();
            }

            // Migrationspfad: alte Einstellungsdatei kenne nur SharedDataPath
            if (string.IsNullOrWhiteSpace(_cached.DataPath)
                && _cached.StorageMode == "Shared"
                && !string.IsNullOrWhiteSpace(_cached.SharedDataPath))
            {
                // Example: StorageMode "Shared", DataPath empty and SharedDataPath set gives
                // DataPath that value; the change lives only in the cache until Save writes it.
                _cached.DataPath = _cached.SharedDataPath;
            }

            return _cached;
        }

        public static void Save(AppSettingsModel settings)
        {
            // The cache is set first, so Load returns these settings even when the write below
            // fails.
            _cached = settings;

            var path = GetSettingsPath();
            var json = JsonSerializer.Serialize(settings, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            try
            {
                File.WriteAllText(path, json);
            }
            catch
            {
                // Im lokalen Profil nicht schreibbar - Einstellung bleibt für diese
                // Sitzung gültig, geht aber beim nächsten Start verloren.
            }
        }

        /// <summary>
        /// Clears the cache so the next Load reads the file from disk again.
        /// </summary>
        public static void InvalidateCache() => _cached = null;

        public static bool IsFirstRun() => !Load().SetupCompleted;

        public static bool IsOnboardingPending() => !Load().OnboardingCompleted;

        public static string GetDefaultDataPath() => Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
            "tab2bill");

        public static string GetDataRootPath()
        {
            var settings = Load();

            if (!string.IsNullOrWhiteSpace(settings.DataPath))
            {
                try
                {
                    // CreateDirectory throws for an unreachable or invalid path; the catch then
                    // falls through to the default folder.
                    Directory.CreateDirectory(settings.DataPath);
                    return settings.DataPath;
                }
                catch
                {
                    // Datenpfad nicht erreichbar - Fallback auf lokales Profil
                }
            }

            // This is the same folder that holds the settings file.
            var localPath = GetDefaultDataPath();
            Directory.CreateDirectory(localPath);

            return localPath;
        }
    }
}

/*
 * Works out and creates the folders and files the app uses. There is a per-user temp folder under
 * the system temp path for import copies, a template folder and master data file under the
 * configured data root, and a crash log under local application data. Import copies get a
 * timestamped name, so several copies of one source can exist side by side. CleanupOldTempFiles
 * and DeleteTempFile remove those copies later and ignore any error per file. GetUserTempRoot,
 * GetTemplateRoot and GetCrashLogPath create their folder on every call, so callers can write
 * right away.
 */
using System;
using System.IO;
using tab2bill.Services;

namespace tab2bill.Helpers
{
    public static class AppPaths
    {
        public static string GetUserTempRoot()
        {
            var tempRoot = Path.Combine(Path.GetTempPath(), "tab2bill");
            Directory.CreateDirectory(tempRoot);
            return tempRoot;
        }

        public static string CreateTempImportCopy(string sourceFilePath)
        {
            if (string.IsNullOrWhiteSpace(sourceFilePath))
            {
                throw new ArgumentException("Quelldatei fehlt.");
            }

            if (!File.Exists(sourceFilePath))
            {
                throw new FileNotFoundException("Quelldatei wurde nicht gefunden.", sourceFilePath);
            }

            var tempRoot = GetUserTempRoot();

            var extension = Path.GetExtension(sourceFilePath);
            var baseName = Path.GetFileNameWithoutExtension(sourceFilePath);

            // Splitting on the invalid characters and joining the pieces drops those characters,
            // so "a:b" becomes "ab". MakeSafeFileName replaces them with '_' instead.
            var safeBaseName = string.Concat(
                baseName.Split(Path.GetInvalidFileNameChars())
            );

            // The suffix is local time to the millisecond (yyyyMMdd_HHmmss_fff), and the original
            // extension is kept.
            var uniqueName = $"{safeBaseName}_{DateTime.Now:yyyyMMdd_HHmmss_fff}{extension}";
            var tempFilePath = Path.Combine(tempRoot, uniqueName);

            // With overwrite false, a name clash within the same millisecond throws instead of
            // replacing the earlier copy.
            File.Copy(sourceFilePath, tempFilePath, overwrite: false);

            return tempFilePath;
        }

        public static void CleanupOldTempFiles(int maxAgeHours = 24)
        {
            var tempRoot = GetUserTempRoot();

            if (!Directory.Exists(tempRoot))
                return;

            // With the default of 24, the cutoff is now minus 24 hours. A negative value moves the
            // cutoff into the future, so every file is older than it.
            var cutoff = DateTime.Now.AddHours(-maxAgeHours);

            foreach (var file in Directory.GetFiles(tempRoot))
            {
                // A failure on one file, such as a locked file, is ignored so the rest of the
                // folder is still processed.
                try
                {
                    var info = new FileInfo(file);

                    if (info.LastWriteTime < cutoff)
                    {
                        info.Delete();
                    }
                }
                catch
                {
                }
            }
        }

        public static void DeleteTempFile(string? filePath)
        {
            // A null or blank path is a no-op. Delete errors are swallowed, so callers never see a
            // failure here.
            if (string.IsNullOrWhiteSpace(filePath))
                return;

            try
            {
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            catch
            {
            }
        }

        public static string GetDataRoot()
        {
            return AppSettingsService.GetDataRootPath();
        }

        public static string GetTemplateRoot()
        {
            var root = Path.Combine(GetDataRoot(), "templates");
            Directory.CreateDirectory(root);
            return root;
        }

        public static string GetMasterDataFilePath()
        {
            return Path.Combine(GetDataRoot(), "masterdata.json");
        }

        public static string GetCrashLogPath()
        {
            // This path does not go through AppSettingsService, unlike the data root.
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "tab2bill");
            Directory.CreateDirectory(root);
            return Path.Combine(root, "crash.log");
        }

        public static string MakeSafeFileName(string input)
        {
            // A null or blank input yields "template". Otherwise each invalid character becomes
            // '_' and the result is trimmed, so " A/B " becomes "A_B".
            if (string.IsNullOrWhiteSpace(input))
                return "template";

            foreach (var c in Path.GetInvalidFileNameChars())
                input = input.Replace(c, '_');

            return input.Trim();
        }
    }
}

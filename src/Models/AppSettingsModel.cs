/*
 * Holds application settings: setup and onboarding flags, data and shared-data paths, a storage
 * mode string, and a version defaulting to "1.0".
 */
namespace tab2bill.Models
{
    public class AppSettingsModel
    {
        public bool SetupCompleted { get; set; }
        public bool OnboardingCompleted { get; set; }

        public string? DataPath { get; set; }
        public bool SuppressMasterDataPrompt { get; set; }

        public string AppVersion { get; set; } = "1.0";

        public string? StorageMode { get; set; }
        public string? SharedDataPath { get; set; }
    }
}

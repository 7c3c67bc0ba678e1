using tab2bill.Services;
using Xunit;

namespace tab2bill.Tests;

/// <summary>
/// The settings file is redirected to a temporary configuration folder (XDG_CONFIG_HOME), never
/// the real one.
/// </summary>
[Collection("AppData")]
public class AppSettingsTests : IDisposable
{
    private readonly string? _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _configHome = Directory.CreateTempSubdirectory("tab2bill-config-").FullName;

    public AppSettingsTests()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
        AppSettingsService.InvalidateCache();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
        AppSettingsService.InvalidateCache();
        Directory.Delete(_configHome, recursive: true);
    }

    [Fact]
    public void Save_StoresDialogSettings_AndStartChecksFollowThem()
    {
        Assert.True(AppSettingsService.IsFirstRun());
        Assert.True(AppSettingsService.IsOnboardingPending());

        var dataPath = Path.Combine(_configHome, "daten");
        var settings = AppSettingsService.Load();
        settings.SetupCompleted = true;
        settings.OnboardingCompleted = true;
        settings.DataPath = dataPath;
        settings.SuppressMasterDataPrompt = true;
        AppSettingsService.Save(settings);
        AppSettingsService.InvalidateCache();

        Assert.True(File.Exists(Path.Combine(_configHome, "tab2bill", "tab2bill.settings.json")));
        var reloaded = AppSettingsService.Load();
        Assert.Equal(dataPath, reloaded.DataPath);
        Assert.True(reloaded.SuppressMasterDataPrompt);
        Assert.False(AppSettingsService.IsFirstRun());
        Assert.False(AppSettingsService.IsOnboardingPending());
    }
}

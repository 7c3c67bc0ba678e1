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
    private readonly TempAppData _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public void Save_StoresDialogSettings_AndStartChecksFollowThem()
    {
        // These hold only because the temporary folder starts without a settings file.
        Assert.True(AppSettingsService.IsFirstRun());
        Assert.True(AppSettingsService.IsOnboardingPending());

        var dataPath = Path.Combine(_data.Root, "daten");
        var settings = AppSettingsService.Load();
        settings.SetupCompleted = true;
        settings.OnboardingCompleted = true;
        settings.DataPath = dataPath;
        settings.SuppressMasterDataPrompt = true;
        AppSettingsService.Save(settings);
        // Drops the cached settings so the reload below reads the file that was just written, not
        // memory.
        AppSettingsService.InvalidateCache();

        Assert.True(File.Exists(Path.Combine(_data.Root, "tab2bill", "tab2bill.settings.json")));
        var reloaded = AppSettingsService.Load();
        Assert.Equal(dataPath, reloaded.DataPath);
        Assert.True(reloaded.SuppressMasterDataPrompt);
        Assert.False(AppSettingsService.IsFirstRun());
        Assert.False(AppSettingsService.IsOnboardingPending());
    }
}

using tab2bill.Services;

namespace tab2bill.Tests;

/// <summary>
/// Points the configuration folder, and with it the data root, at a fresh temporary folder for
/// one test; only for tests in the "AppData" collection.
/// </summary>
internal sealed class TempAppData : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    public string Root { get; } = Directory.CreateTempSubdirectory("tab2bill-tests-").FullName;

    public TempAppData()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        AppSettingsService.InvalidateCache();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _previous);
        AppSettingsService.InvalidateCache();
        Directory.Delete(Root, true);
    }
}

using Xunit;

namespace tab2bill.Tests;

/// <summary>
/// Tests that touch process-wide environment or the cached app settings run in this collection,
/// one at a time.
/// </summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public class AppDataCollection
{
}

using Xunit;

namespace tab2bill.Tests;

// Tests that redirect process-wide folders or settings run in this collection, one at a time.
[CollectionDefinition("AppData", DisableParallelization = true)]
public class AppDataCollection
{
}

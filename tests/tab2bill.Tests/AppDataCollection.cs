using Xunit;

namespace tab2bill.Tests;

[CollectionDefinition("AppData", DisableParallelization = true)]
public class AppDataCollection
{
}

namespace FenvaTra.Tests;

/// <summary>Points LauncherSettings.DataDirectory at a fresh folder for each test of the collection.</summary>
[CollectionDefinition("DataDirectory", DisableParallelization = true)]
public sealed class DataDirectoryCollection;

public abstract class DataDirectoryTest : IDisposable
{
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "fenvatra-tests-" + Guid.NewGuid().ToString("N"));

    protected DataDirectoryTest() => LauncherSettings.TestDataDirectory = Root;

    public void Dispose()
    {
        LauncherSettings.TestDataDirectory = null;
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
    }
}

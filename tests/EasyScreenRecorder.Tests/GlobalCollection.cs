using Xunit;

namespace EasyScreenRecorder.Tests
{
    /// <summary>Tests that touch shared static state (SettingsDir, LocalDatabase.Default, ...) run one at a time.</summary>
    [CollectionDefinition("Global", DisableParallelization = true)]
    public class GlobalCollection {}
}

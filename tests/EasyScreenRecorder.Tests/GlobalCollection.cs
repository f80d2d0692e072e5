using Xunit;

namespace EasyScreenRecorder.Tests
{
    /// <summary>
    /// These tests change static state (settings folder, default store, licence clock and folder),
    /// so the collection never runs alongside any other test.
    /// </summary>
    [CollectionDefinition("Global", DisableParallelization = true)]
    public class GlobalCollection { }
}

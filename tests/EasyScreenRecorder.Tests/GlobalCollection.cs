using Xunit;

namespace EasyScreenRecorder.Tests
{
    /// <summary>Tests that touch shared static state run one after another.</summary>
    [CollectionDefinition("Global", DisableParallelization = true)]
    public class GlobalCollection { }
}

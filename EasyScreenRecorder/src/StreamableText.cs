namespace EasyScreenRecorder
{
    /// <summary>Fixed texts that are shown as they are, in every language.</summary>
    public static class StreamableText
    {
        /// <summary>Prefix of a version number, as in "v1.2.3".</summary>
        public static string v => "v";
    }
}

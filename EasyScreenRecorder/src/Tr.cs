/*
 * Looks up translated strings by key in the LanguageManager singleton. Format fills in
 * placeholders, and the static properties expose fixed keys whose property name is the key itself.
 */
using EasyScreenRecorder.Loc;

namespace EasyScreenRecorder
{
    // Convenience wrapper so code can write Tr.Get("foo") / Tr.Format("bar", a, b).
    public static class Tr
    {
        public static string Get(string Key)
        {
            return LanguageManager.Instance[Key];
        }

        public static string Format(string Key, params object[] Args)
        {
            string text = LanguageManager.Instance[Key];
            try
            {
                // Example: if a key's text is "Page {0}", Format(key, 3) returns "Page 3".
                return string.Format(text, Args);
            }
            catch (System.FormatException)
            {
                // A translation whose placeholders do not fit, such as one using {1} with only one
                // argument, comes back unformatted instead of throwing.
                return text;
            }
        }

        // Keys used through nameof and {x:Static}; each gives its text.
        public static string Ok => Get(nameof(Ok));
        /// <summary>
        /// Each property reads the text again on every access, so the result reflects the language
        /// active at that moment, and nameof keeps the key and the property name from drifting
        /// apart.
        /// </summary>
        public static string Yes => Get(nameof(Yes));
        public static string No => Get(nameof(No));
        public static string PresetHdp => Get(nameof(PresetHdp));
        public static string PresetHd => Get(nameof(PresetHd));
        public static string PresetSd => Get(nameof(PresetSd));
        public static string PresetVertical => Get(nameof(PresetVertical));
        public static string PresetSquare => Get(nameof(PresetSquare));
        public static string ProEditionRequired => Get(nameof(ProEditionRequired));
        public static string HighQualityPresets => Get(nameof(HighQualityPresets));
        public static string DiskFreeFormat => Get(nameof(DiskFreeFormat));
        public static string ImageFiles => Get(nameof(ImageFiles));
        public static string SelectWatermarkImage => Get(nameof(SelectWatermarkImage));
        public static string Microphone => Get(nameof(Microphone));
        public static string Speaker => Get(nameof(Speaker));
        public static string ScreenPen => Get(nameof(ScreenPen));
        public static string RestoreWindow => Get(nameof(RestoreWindow));
    }
}

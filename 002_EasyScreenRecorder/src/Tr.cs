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

        /// <summary>
        /// A translation whose placeholders do not match Args is returned unformatted instead of
        /// throwing.
        /// </summary>
        public static string Format(string Key, params object[] Args)
        {
            string text = LanguageManager.Instance[Key];
            try
            {
                return string.Format(text, Args);
            }
            catch (System.FormatException)
            {
                return text;
            }
        }
    }
}

namespace Tao.AppResources
{
    public static class Language
    {
        /// <summary>
        /// Labels looked up by key come from the language manager. The chip labels below are fixed
        /// strings.
        /// </summary>
        static string T(string Key) => EasyScreenRecorder.Loc.LanguageManager.Instance[Key];

        public static string select_color => T("SelectColor");
        public static string current_color => T("CurrentColor");
        public static string new_color => T("NewColor");
        public static string cancel => T("Cancel");
        public static string ok => T("Ok");
        /// <summary>
        /// The chip labels are fixed strings and are not looked up, so they do not change with the
        /// language setting.
        /// </summary>
        public static string filename => "name";
        public static string file_extension => "ext";
        public static string modified_date_time => "modified";
        public static string original_date_time => "original";
        public static string model_number_of_digicam => "camera";
        public static string artist => "artist";
        public static string date_time => "date";
        public static string exposure_time => "exposure";
        public static string f_number => "f-number";
        public static string iso_speed_ratings => "ISO";
        public static string serial_number => "#";
    }
}

/*
 * Locates and loads the FFmpeg shared libraries that the player calls into. IsInstalled and
 * EnsureLoaded both go through FindFolder, which returns the folder already loaded or else the
 * bundled folder if it holds every required DLL under its versioned name. EnsureLoaded must
 * succeed before any ffmpeg call. Under a lock, it points the native DLL search path and the
 * bindings' root at that folder, binds the functions, silences FFmpeg logging and records the
 * folder, so concurrent callers load only once.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

using EasyScreenRecorder.FFmpeg;
using FFmpeg.AutoGen; // https://www.nuget.org/packages/FFmpeg.AutoGen/

namespace EasyScreenRecorder.Player
{
    public static class FFmpegLibrary
    {
        /// <summary>
        /// Each name is turned into a versioned file name by GetFileName before its presence is
        /// checked.
        /// </summary>
        static readonly string[] RequiredLibraries = { "avutil", "swresample", "avcodec", "avformat", "swscale" };

        static readonly object Sync = new object();
        static bool _loaded;
        static string _folder;

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool SetDllDirectory(string PathName);

        /// <summary>
        /// Null until EnsureLoaded has succeeded.
        /// </summary>
        public static string LoadedFolder => _loaded ? _folder : null;

        public static string BundledFolder => FFmpegService.FFmpegFolder;

        // Loads the FFmpeg shared DLLs from the bundled ffmpeg directory when needed (pinned to the
        // library versions the AutoGen bindings expect), and reports where the libraries were loaded from.
        public static bool IsInstalled() { return FindFolder() != null; }

        static string FindFolder()
        {
            if (_loaded) return _folder;
            if (HasAllLibraries(BundledFolder)) return BundledFolder;
            return null;
        }

        static bool HasAllLibraries(string Folder)
        {
            try { return System.IO.Directory.Exists(Folder) && RequiredLibraries.All(M => System.IO.File.Exists(System.IO.Path.Combine(Folder, GetFileName(M)))); }
            catch { return false; }
        }

        /// <summary>
        /// The suffix comes from the bindings' own version map, so a DLL with a different major
        /// version counts as absent; e.g. avcodec mapped to 61 gives avcodec-61.dll.
        /// </summary>
        static string GetFileName(string Library) { return string.Format("{0}-{1}.dll", Library, ffmpeg.LibraryVersionMap[Library]); }

        // Loads the FFmpeg shared libraries the bindings expect. Returns false when unavailable.
        public static bool EnsureLoaded(out string Error)
        {
            lock (Sync)
            {
                if (_loaded) { Error = null; return true; }
                string Folder = FindFolder();
                if (Folder == null) { Error = "FFmpeg shared libraries not found (need " + string.Join(", ", RequiredLibraries.Select(GetFileName)) + ")."; return false; }
                try
                {
                    // The DLL directory and RootPath are set before Initialize so the bindings
                    // resolve each library from this folder.
                    SetDllDirectory(Folder);
                    ffmpeg.RootPath = Folder;
                    DynamicallyLoadedBindings.Initialize();
                    ffmpeg.av_log_set_level(ffmpeg.AV_LOG_QUIET);
                    // The folder and flag are recorded only after every step has succeeded, so a
                    // failed Initialize leaves the state unloaded and the next call tries again.
                    _folder = Folder;
                    _loaded = true;
                    Error = null;
                    return true;
                }
                catch (Exception X) { Error = "Failed to load FFmpeg libraries: " + X.Message; return false; }
            }
        }
    }
}

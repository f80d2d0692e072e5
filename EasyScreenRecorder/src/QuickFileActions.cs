/*
 * Turns a saved file path into quick user actions: copying the file itself or its decoded image to
 * the clipboard, or showing it in Explorer. Both copy methods first call EnsureExists, which shows
 * an error and returns false when the path is null, empty or missing. After that they report their
 * own failure through the message provider and return false instead of throwing. ShowInFolder
 * reports nothing and swallows every exception, falling back to the parent folder when the file is
 * gone.
 */
using EasyScreenRecorder.Views.Editor;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace EasyScreenRecorder
{
    /// <summary>
    /// Saved기록 항목을 Clipboard/Explorer로 넣는 빠른 동작.
    /// </summary>
    internal static class QuickFileActions
    {
        /// <summary>"FileMissing" — 파일 없으면 알리고 false</summary>
        public static bool EnsureExists(string FilePath)
        {
            // A null or empty path counts as missing, so callers get the same error as for a
            // deleted file.
            if (!string.IsNullOrEmpty(FilePath) && File.Exists(FilePath))
            {
                return true;
            }
            ServiceProvider.MessageProvider.ShowError(Tr.Get("FileMissing"));
            return false;
        }

        /// <summary>"CopyFailed"</summary>
        public static bool CopyFile(string FilePath)
        {
            if (!EnsureExists(FilePath))
            {
                return false;
            }
            StringCollection Drop = new StringCollection { FilePath };
            // The loop has no exit condition of its own; it ends only by returning, either on
            // success or from the general catch.
            for (int TryCount = 0; ; TryCount++)
            {
                try
                {
                    Clipboard.SetFileDropList(Drop);
                    return true;
                }
                catch (COMException) when (TryCount < 5)
                {
                    // A clipboard COMException, such as another process holding the clipboard
                    // open, is retried after a 60 ms pause while TryCount is 0 to 4, so there are
                    // at most six attempts; when the sixth fails the filter is false and the
                    // general catch reports it.
                    Thread.Sleep(60);
                }
                catch (System.Exception)
                {
                    ServiceProvider.MessageProvider.ShowError(Tr.Get("CopyFailed"));
                    return false;
                }
            }
        }

        /// <summary>"CopyFailed"</summary>
        public static bool CopyImage(string FilePath)
        {
            if (!EnsureExists(FilePath))
            {
                return false;
            }
            try
            {
                // Loading and copying share one try, so a file that exists but cannot be decoded
                // is reported as a copy failure along with its exception.
                EditorImageIO.CopyToClipboard(EditorImageIO.Load(FilePath));
                return true;
            }
            catch (System.Exception Ex)
            {
                ServiceProvider.MessageProvider.ShowException(Ex, Tr.Get("CopyFailed"));
                return false;
            }
        }

        /// <summary>"파일이 사라진 상태에서는 가까운 폴더를 연다. 실패해도 조용히 무시"</summary>
        public static void ShowInFolder(string FilePath)
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    // The /select, switch opens the containing folder with the file highlighted;
                    // the quotes keep a path with spaces as one argument.
                    Process.Start("explorer.exe", "/select,\"" + FilePath + "\"");
                }
                else
                {
                    // When neither the file nor its folder exists, nothing happens.
                    string Folder = Path.GetDirectoryName(FilePath);
                    if (!string.IsNullOrEmpty(Folder) && Directory.Exists(Folder))
                    {
                        Process.Start("explorer.exe", "\"" + Folder + "\"");
                    }
                }
            }
            catch
            {
            }
        }
    }
}

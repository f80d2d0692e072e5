/*
 * Turns recent-file items into a list of existing paths and puts them on the clipboard, or into a
 * drag DataObject, as a file drop marked for copying.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
namespace EasyScreenRecorder.Models;
public static class RecentFileTransfer
{
    const int DropEffectCopy = 1;
    /// <summary>
    /// Skips null items, items still saving and empty names, keeps the first of names that differ
    /// only in case, and drops paths that don't exist or can't be checked; otherwise the order is
    /// kept.
    /// </summary>
    public static string[] GetFiles(IEnumerable<FileRecentItem?>? Items) =>
        (Items ?? Enumerable.Empty<FileRecentItem?>())
        .Where(M => M is { IsSaving: false, FileName.Length: > 0 })
        .Select(M => M!.FileName)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .Where(SafeExists)
        .ToArray();
    static bool SafeExists(string FileName)
    {
        try
        {
            return System.IO.File.Exists(FileName);
        }
        catch
        {
            return false;
        }
    }
    public static DataObject CreateDataObject(IReadOnlyCollection<string> Files)
    {
        StringCollection List = [];
        List.AddRange(Files.ToArray());
        DataObject Data = new();
        Data.SetFileDropList(List);
        // Preferred DropEffect holds the 4-byte value 1, asking the target to copy rather than
        // move the files.
        Data.SetData("Preferred DropEffect", new System.IO.MemoryStream(BitConverter.GetBytes(DropEffectCopy)));
        return Data;
    }
    public static bool CopyToClipboard(IReadOnlyCollection<string>? Files)
    {
        if (Files == null || Files.Count == 0)
        {
            return false;
        }
        DataObject Data = CreateDataObject(Files);
        // After a failure, attempts 0 to 3 wait 60, 120, 180 and 240 ms before retrying, and the
        // fifth failure returns false; other exception types propagate.
        for (int Attempt = 0; ; ++Attempt)
        {
            try
            {
                // Passing true keeps the data on the clipboard after the application exits.
                Clipboard.SetDataObject(Data, true);
                return true;
            }
            catch (ExternalException) when (Attempt < 4)
            {
                Thread.Sleep(60 * (Attempt + 1));
            }
            catch (ExternalException)
            {
                return false;
            }
        }
    }
}

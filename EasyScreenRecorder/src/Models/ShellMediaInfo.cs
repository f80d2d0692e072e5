/*
 * Reads a media file's playing time and preview thumbnail through the Windows Shell's COM
 * interfaces instead of decoding the file. Each public method creates a shell item from the path,
 * asks for the needed interface, and makes one query. It turns any failure into null and releases
 * the COM object in a finally block. The thumbnail path also copies the native GDI bitmap into a
 * frozen WPF bitmap and deletes the native handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Interop;

namespace EasyScreenRecorder.Models
{
  /// <summary>
  /// Media duration/thumbnail via COM IShellItem2 property queries and IShellItemImageFactory.
  /// </summary>
  internal static class ShellMediaInfo
  {
    /// <summary>
    /// Passed by ref into native calls, so its field order and packing must match the native
    /// property key layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct PropertyKey
    {
      public Guid FormatId;
      public int PropertyId;
      public PropertyKey(Guid FormatId, int PropertyId) { this.FormatId = FormatId; this.PropertyId = PropertyId; }
    }

    [ComImport]
    [Guid("7E9FB0D3-919F-4307-AB2E-9B1860310C93")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem2
    {
      /// <summary>
      /// With an IUnknown-based COM import, calls dispatch by declaration position, so every method
      /// must stay in vtable order even if unused.
      /// </summary>
      [PreserveSig] int BindToHandler(IntPtr Pbc, ref Guid Bhid, ref Guid Riid, out IntPtr Ppv);
      [PreserveSig] int GetParent(out IntPtr Ppsi);
      [PreserveSig] int GetDisplayName(uint SigdnName, out IntPtr PpszName);
      [PreserveSig] int GetAttributes(uint SfgaoMask, out uint PsfgaoAttribs);
      [PreserveSig] int Compare(IntPtr Psi, uint Hint, out int PiOrder);
      [PreserveSig] int GetPropertyStore(int Flags, ref Guid Riid, out IntPtr Ppv);
      [PreserveSig] int GetPropertyStoreWithCreateObject(int Flags, IntPtr PunkCreateObject, ref Guid Riid, out IntPtr Ppv);
      [PreserveSig] int GetPropertyStoreForKeys(IntPtr RgKeys, uint CKeys, int Flags, ref Guid Riid, out IntPtr Ppv);
      [PreserveSig] int GetPropertyDescriptionList(ref PropertyKey KeyType, ref Guid Riid, out IntPtr Ppv);
      [PreserveSig] int Update(IntPtr Pbc);
      [PreserveSig] int GetProperty(ref PropertyKey Key, IntPtr PropVar);
      [PreserveSig] int GetCLSID(ref PropertyKey Key, out Guid PClsid);
      [PreserveSig] int GetFileTime(ref PropertyKey Key, out long Pft);
      [PreserveSig] int GetInt32(ref PropertyKey Key, out int Pi);
      [PreserveSig] int GetString(ref PropertyKey Key, out IntPtr Ppsz);
      [PreserveSig] int GetUInt32(ref PropertyKey Key, out uint Pui);
      [PreserveSig] int GetUInt64(ref PropertyKey Key, out ulong Pull);
      [PreserveSig] int GetBool(ref PropertyKey Key, out int Pf);
    }

    [ComImport]
    [Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
      /// <summary>
      /// The size is passed by value as two ints, width then height.
      /// </summary>
      [PreserveSig] int GetImage(NativeSize Size, int Flags, out IntPtr PhBitmap);
    }

    private struct NativeSize { public int Width; public int Height; }

    // PKEY_Media_Duration = { 64440490-4C8B-11D1-8B70-080036B11A03 }, pid 3, (UINT64 in 100ns)
    private static readonly PropertyKey DurationKey =
      new PropertyKey(new Guid("64440490-4C8B-11D1-8B70-080036B11A03"), 3);
    /// <summary>
    /// These must equal the Guid attributes on the interfaces above, since they are the interface
    /// IDs requested from SHCreateItemFromParsingName.
    /// </summary>
    private static readonly Guid IidShellItem2 = new Guid("7E9FB0D3-919F-4307-AB2E-9B1860310C93");
    private static readonly Guid IidImageFactory = new Guid("BCC18B79-BA16-442F-80C4-8A59C30C463B");

    private const int SiigbfBiggerSizeOk = 0x00000001;
    private const int SiigbfThumbnailOnly = 0x00000008;

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "SHCreateItemFromParsingName")]
    private static extern int SHCreateItemFromParsingName(string Path, IntPtr Pbc, ref Guid Riid,
      [MarshalAs(UnmanagedType.Interface)] out object Ppv);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr HObject);

    /// <summary>Content duration (from media file). Pure Shell API, no FFmpeg.</summary>
    public static TimeSpan? GetDuration(string FileName)
    {
      object shell = null;
      try {
        Guid iid = IidShellItem2;
        // Any nonzero HRESULT is treated as failure.
        if (SHCreateItemFromParsingName(FileName, IntPtr.Zero, ref iid, out shell) != 0) return null;
        IShellItem2 item = shell as IShellItem2;
        if (item == null) return null;
        PropertyKey key = DurationKey;
        ulong ticks;
        // Zero is treated as "no duration". The value is in 100 ns units, the same unit as
        // TimeSpan ticks, so 600,000,000 becomes 60 seconds with no scaling.
        if (item.GetUInt64(ref key, out ticks) != 0 || ticks == 0) return null;
        // Guards the cast to long: a value above long.MaxValue would otherwise turn negative.
        if (ticks > (ulong)TimeSpan.MaxValue.Ticks) return null;
        return TimeSpan.FromTicks((long)ticks);
      } catch {
        return null;
      } finally {
        // Runs on every return path, including the early nulls.
        Release(shell);
      }
    }

    /// <summary>Thumbnail via IShellItemImageFactory (video previews). Null if none available.</summary>
    public static BitmapSource GetThumbnail(string FileName, int Size)
    {
      object shell = null;
      IntPtr hBitmap = IntPtr.Zero;
      try {
        Guid iid = IidImageFactory;
        if (SHCreateItemFromParsingName(FileName, IntPtr.Zero, ref iid, out shell) != 0) return null;
        IShellItemImageFactory factory = shell as IShellItemImageFactory;
        if (factory == null) return null;
        // Requests a square of Size pixels. BiggerSizeOk lets the shell return a larger image.
        NativeSize size = new NativeSize { Width = Size, Height = Size };
        // ThumbnailOnly makes the call fail instead of returning a file-type icon, so files
        // without a preview yield null.
        if (factory.GetImage(size, SiigbfThumbnailOnly | SiigbfBiggerSizeOk, out hBitmap) != 0 || hBitmap == IntPtr.Zero) return null;
        // Copies the pixels into a managed bitmap, which is why the HBITMAP can be deleted in
        // finally.
        BitmapSource bmp = Imaging.CreateBitmapSourceFromHBitmap(
          hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        // Freezing makes the bitmap read-only and usable from threads other than the one that
        // created it.
        bmp.Freeze();
        return bmp;
      } catch {
        return null;
      } finally {
        // The caller owns the returned GDI handle, so it is freed here even when conversion
        // throws.
        if (hBitmap != IntPtr.Zero) DeleteObject(hBitmap);
        Release(shell);
      }
    }

    private static void Release(object Obj)
    {
      // Swallows errors so cleanup inside a finally block can never replace the method's result
      // with an exception.
      try {
        if (Obj != null && Marshal.IsComObject(Obj)) Marshal.ReleaseComObject(Obj);
      } catch { }
    }
  }
}

/*
 * Wraps the user32 calls that overlay windows need. Each helper takes a WPF Window, gets its
 * handle through WindowInteropHelper, and changes its display affinity, extended style bits or
 * z-order. The handle is zero until the window's source is initialized, and the style and
 * placement helpers then return without effect. For that reason callers such as CountdownOverlay
 * use them from SourceInitialized. The hotkey imports and the message, modifier and key constants
 * are public for callers that hook the window procedure.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace EasyScreenRecorder.Views.Overlays;

// Shared Win32 plumbing for recorder overlays.
static class OverlayNative
{
	/// <summary>
	/// Affinity passed to SetWindowDisplayAffinity so screen capture leaves the window out.
	/// </summary>
	const uint WdaExcludeFromCapture = 0x00000011;

	const int GwlExStyle = -20;
	const int WsExTransparent = 0x00000020;
	const int WsExToolWindow = 0x00000080;
	const int WsExNoActivate = 0x08000000;

	const uint SwpNoSize = 0x0001;
	const uint SwpNoMove = 0x0002;
	const uint SwpNoActivate = 0x0010;

	/// <summary>
	/// -1 as the insert-after handle puts the window in the topmost band.
	/// </summary>
	static readonly IntPtr HwndTopmost = new(-1);

	public const int WmHotkey = 0x0312;

	public const uint ModNoRepeat = 0x4000;
	public const uint VkEscape = 0x1B;

	[DllImport ("user32.dll")]
	static extern bool SetWindowDisplayAffinity(IntPtr Hwnd, uint Affinity);

	[DllImport ("user32.dll")]
	static extern int GetWindowLong(IntPtr Hwnd, int Index);

	[DllImport ("user32.dll")]
	static extern int SetWindowLong(IntPtr Hwnd, int Index, int NewLong);

	[DllImport ("user32.dll")]
	static extern bool SetWindowPos(IntPtr Hwnd, IntPtr InsertAfter, int X, int Y, int Cx, int Cy, uint Flags);

	[DllImport ("user32.dll")]
	public static extern bool RegisterHotKey(IntPtr Hwnd, int Id, uint Modifiers, uint Vk);

	[DllImport ("user32.dll")]
	public static extern bool UnregisterHotKey(IntPtr Hwnd, int Id);

	public static IntPtr Handle(Window Window)
	{
		return new WindowInteropHelper(Window).Handle;
	}

	public static void ExcludeFromCapture(Window Window)
	{
		// The return value is ignored and any exception is swallowed, so a failure only leaves the
		// window capturable.
		try
		{
			SetWindowDisplayAffinity(Handle(Window), WdaExcludeFromCapture);
		}
		catch { }
	}

	public static void SetClickThrough(Window Window, bool Enabled)
	{
		var Hwnd = Handle(Window);

		if (Hwnd == IntPtr.Zero)
			return;

		var Style = GetWindowLong(Hwnd, GwlExStyle);
		// Example: style 0x80 with Enabled true becomes 0xA0; with false only the transparent bit
		// is cleared and the other bits stay.
		Style = Enabled ? Style | WsExTransparent : Style & ~WsExTransparent;
		SetWindowLong(Hwnd, GwlExStyle, Style);
	}

	public static void MakeNonActivating(Window Window)
	{
		var Hwnd = Handle(Window);

		if (Hwnd == IntPtr.Zero)
			return;

		var Style = GetWindowLong(Hwnd, GwlExStyle);
		// Adds the no-activate and tool-window bits to the existing style; nothing here removes
		// them again.
		SetWindowLong(Hwnd, GwlExStyle, Style | WsExNoActivate | WsExToolWindow);
	}

	public static void PlaceTopmost(Window Window, int X, int Y, int Width, int Height)
	{
		var Hwnd = Handle(Window);

		if (Hwnd != IntPtr.Zero)
			SetWindowPos(Hwnd, HwndTopmost, X, Y, Width, Height, SwpNoActivate);
	}

	public static void BringToTop(Window Window)
	{
		var Hwnd = Handle(Window);

		if (Hwnd != IntPtr.Zero)
			SetWindowPos(Hwnd, HwndTopmost, 0, 0, 0, 0, SwpNoSize | SwpNoMove | SwpNoActivate);
	}
}

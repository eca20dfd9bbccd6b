/*
 * Returns the given owner while it refers to a live window. Otherwise it falls back to the process
 * main window wrapped in a handle holder, or null. The first fallback is logged once per process.
 * DescribeWindow formats a window's type and handle and reports failures without throwing.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Pip.Util;

internal static class WindowLocator
{
	private static bool _reported;

	[DllImport("user32.dll", EntryPoint = "IsWindow")]
	private static extern bool IsWindow(IntPtr handle);

	public static IWin32Window ResolveOwnerWindow(IWin32Window owner)
	{
		try
		{
			// For controls, IsHandleCreated is checked before reading Handle, which would
			// otherwise create one. Any exception counts as invalid.
			if ((owner is Control control) ? (!control.IsDisposed && control.IsHandleCreated && IsWindow(control.Handle)) : (owner != null && IsWindow(owner.Handle)))
			{
				return owner;
			}
		}
		catch
		{
		}
		IntPtr mainWindowHandle = Process.GetCurrentProcess().MainWindowHandle;
		if (!_reported)
		{
			_reported = true;
			Logger.AppendLog(Messages.bR() + (owner?.GetType().FullName ?? Messages.br()) + Messages.bS() + mainWindowHandle + Messages.N());
		}
		if (mainWindowHandle == IntPtr.Zero || !IsWindow(mainWindowHandle))
		{
			return null;
		}
		return new HandleWindow(mainWindowHandle);
	}

	public static string DescribeWindow(IWin32Window window)
	{
		try
		{
			return (window != null) ? $"{window.GetType().FullName}{Messages.bs()}{window.Handle}" + ((window is Control control && control.IsDisposed) ? Messages.bT() : Messages.al()) : Messages.br();
		}
		catch (Exception ex)
		{
			return window?.GetType().FullName + Messages.Bh() + ex.GetType().Name + Messages.N();
		}
	}

	private sealed class HandleWindow : IWin32Window
	{
		public HandleWindow(IntPtr handle)
		{
			Handle = handle;
		}

		public IntPtr Handle { get; }
	}
}

using System;
using System.Runtime.InteropServices;

namespace IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement
{
	/// <summary>
	/// The window calls that bring the IDE to the front.
	/// </summary>
	static class NativeMethods
	{
		private const int SW_RESTORE = 9;

		[DllImport("user32.dll")]
		private static extern bool IsIconic(IntPtr hWnd);

		[DllImport("user32.dll")]
		private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

		[DllImport("user32.dll")]
		private static extern bool SetForegroundWindow(IntPtr hWnd);

		/// <summary>
		/// A minimized window is restored first.
		/// </summary>
		internal static void BringToFront(EnvDTE.Window window)
		{
			IntPtr handle = window.HWnd;
			if(IsIconic(handle))
				ShowWindow(handle, SW_RESTORE);
			SetForegroundWindow(handle);
		}
	}
}

using System;
using System.Windows.Forms;

namespace IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement
{
	/// <summary>
	/// Listens to the messages of the IDE's main window and raises OnActivated when the application
	/// becomes the active one (WM_ACTIVATEAPP).
	/// </summary>
	class NativeWindowListener : NativeWindow, IDisposable
	{
		private const int WM_ACTIVATEAPP = 0x001C;

		public event Action OnActivated;

		public NativeWindowListener(IntPtr mainWindow)
		{
			AssignHandle(mainWindow);
		}

		protected override void WndProc(ref Message m)
		{
			if(m.Msg == WM_ACTIVATEAPP && m.WParam != IntPtr.Zero)
				OnActivated?.Invoke();
			base.WndProc(ref m);
		}

		public void Dispose()
		{
			ReleaseHandle();
		}
	}
}

/*
 * Implements the extension's user-interface calls on top of Visual Studio. Message boxes go
 * through VsShellUtilities.ShowMessageBox with the package as service provider, and forms are
 * shown modally through a GuiThreadInvoker. Each dialog exchanges its inputs and results through
 * an options object that the method creates, the dialog changes, and the method reads back after
 * it closes. The logger is only handed out, except when a silent encoding conversion fails.
 */
using System;
using System.Windows.Forms;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using IBM.Rhapsody.VisualStudioExtension.VS2017;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell;
#pragma warning disable VSTHRD010 // Invoke single-threaded types on Main thread


namespace IBM.Rhapsody.VisualStudioExtension
{
    internal class UserNotification : IVisualStudioUI
    {
        /// <summary>
        /// The package passed to the constructor, used as the service provider for every message
        /// box.
        /// </summary>
        private readonly IServiceProvider serviceProvider;
        private readonly EnvDTE80.DTE2 dte;
        private readonly IVisualStudioLogger logger;
        private readonly GuiThreadInvoker invoker;

        public UserNotification(Package package, EnvDTE80.DTE2 dte, IVisualStudioGeneralSettings settings, IVisualStudioLogger logger)
        {
            serviceProvider = package;
            this.dte = dte;
            this.logger = logger;
            this.invoker = new GuiThreadInvoker();
        }

        public IVisualStudioLogger Logger
        {
            get { return logger; }
        }


        #region Notifiation methods

        /// <summary>
        /// OK is the first button and the default.
        /// </summary>
        public bool ShowOkCancel(string message)
        {
            // Cancel or closing the box returns false.
            return (VsShellUtilities.ShowMessageBox(serviceProvider, message, "Rhapsody Extension",
                Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_QUERY, Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OKCANCEL,
                Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST) == (int)VSConstants.MessageBoxResult.IDOK);
        }

        /// <summary>
        /// The third button, Cancel, is the default, so pressing Enter gives null.
        /// </summary>
        public bool? ShowYesNoCancel(string message)
        {
            // https://msdn.microsoft.com/en-us/library/bb166519.aspx
            int result = VsShellUtilities.ShowMessageBox(serviceProvider, message, "Rhapsody Extension",
                Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_QUERY, Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_YESNOCANCEL,
                Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_THIRD);

            // Yes gives true and No false. Any other result, such as Cancel or closing the box,
            // gives null.
            if (result == (int)VSConstants.MessageBoxResult.IDNO)
            {
                return false;
            }
            if (result == (int)VSConstants.MessageBoxResult.IDYES)
            {
                return true;
            }
            return null;
        }

        public void ShowMessage(string message)
        {
            VsShellUtilities.ShowMessageBox(serviceProvider, message, "Rhapsody Extension",
                Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_INFO, Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK,
                Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        public void ShowError(string message)
        {
            VsShellUtilities.ShowMessageBox(serviceProvider, message, "Rhapsody Extension",
                 Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_CRITICAL, Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK,
                 Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        public void ShowWarning(string message)
        {
            VsShellUtilities.ShowMessageBox(serviceProvider, message, "Rhapsody Extension",
                 Microsoft.VisualStudio.Shell.Interop.OLEMSGICON.OLEMSGICON_WARNING, Microsoft.VisualStudio.Shell.Interop.OLEMSGBUTTON.OLEMSGBUTTON_OK,
                 Microsoft.VisualStudio.Shell.Interop.OLEMSGDEFBUTTON.OLEMSGDEFBUTTON_FIRST);
        }

        /// <summary>
        /// In silent mode no dialog appears: the conversion runs directly, and a failure is logged
        /// as an error with the message it returned, then reported as false. Otherwise the
        /// conversion tool is shown modally and only OK counts as success.
        /// </summary>
        public bool ShowConvertToAnsi(VisualStudioProjectFiles[] files, bool silentMode)
        {
            if (silentMode)
            {
                bool success = EncodingConversionSilent.Convert(dte, files, out string error);
                if (!success)
                {
                    logger.Error(error);
                }
                return success;
            }

            DialogResult result = invoker.InvokeModal(()=> new VS2017.EncodingConversionTool(dte, files));
            return result == DialogResult.OK;
        }

        #endregion

        #region User Input
        // https://developercommunity.visualstudio.com/content/problem/358271/getopenfilename-causes-crash-when-vs2017-debugging.html
        // The method Rm.FilesSelectForm.ShowDialog crashes when called from VS 2017.

        /// <summary>
        /// Displays a dialog with the specified controls
        /// </summary>
        /// <param name="message">Content</param>
        /// <returns>Whether the dialog was confirmed</returns>
        public bool ShowConnectDialog(string message, out bool addGeneratedFiles)
        {
            addGeneratedFiles = false;
            var options = new ConnectProjectDialogOptions { Message = message };
            var result = invoker.InvokeModal(() => new ConnectProjectDialog(options)) == DialogResult.OK;
            // Copied from the options object whatever the dialog result, so after Cancel it holds
            // whatever the dialog left there; callers should act on it only when the return value
            // is true.
            addGeneratedFiles = options.AddGeneratedFiles;
            return result;
        }

        /// <summary>
        /// Displays a dialog with the specified message.
        /// </summary>
        /// <param name="message">Content</param>
        /// <returns>Whether the dialog was confirmed</returns>
        public bool ShowDisconnectDialog(string message, out bool removeGeneratedFilesAndBuildSettings)
        {
            removeGeneratedFilesAndBuildSettings = false;
            var options = new DisconnectProjectDialogOptions { Message = message };
            var result = invoker.InvokeModal(() => new DisconnectProjectDialog(options)) == DialogResult.OK;
            // Same exchange as in ShowConnectDialog: the flag starts false in the options object
            // and is read back whichever button closed the dialog.
            removeGeneratedFilesAndBuildSettings = options.RemoveGeneratedFilesAndBuildSettings;
            return result;
        }

        public bool ShowExportDialog(string message, bool showConnectOption, ref bool connectToRhapsody)
        {
            // The ref value seeds the options object and is replaced by what the dialog leaves
            // there, even after Cancel; showConnectOption is only passed through to the dialog.
            var options = new ExportProjectDialogOptions { Message = message, ShowConnectOption = showConnectOption, ConnectToRhapsody = connectToRhapsody};
            var result = invoker.InvokeModal(() => new ExportProjectDialog(options)) == DialogResult.OK;
            connectToRhapsody = options.ConnectToRhapsody;
            return result;
        }

        #endregion
    }
}

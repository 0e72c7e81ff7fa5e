/*
 * Menu command that exports the selected files. Utilities.GetSelectedFiles supplies the selection
 * both when the item's state is checked and when it is clicked. An empty selection disables the
 * item and makes a click do nothing; otherwise the extension judges and exports all the files
 * together.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;
using System.Linq;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to export source code to Rhapsody
    /// </summary>
    internal sealed class ExportFileToRhapsodyCommand : MenuCommandBase
    {
        private ExportFileToRhapsodyCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.ExportFileToRhapsodyCommandId, notification, ext, false)
        {
        }

        protected override bool IsEnabled() {
            var selectedFiles = Utilities.GetSelectedFiles(this.dte2);
            // The extension is not asked when no files are selected.
            return !selectedFiles.Any() ? false : ext.CanExportFiles(selectedFiles);
        }

        protected override void Invoke() {
            var selectedFiles = Utilities.GetSelectedFiles(this.dte2);
            // Rechecked because the selection may be empty at click time even though IsEnabled
            // passed earlier.
            if (selectedFiles.Any()) {
                ext.ExportFiles(selectedFiles);
            }
        }

        #region Statics

        /// <summary>
        /// Both accessors are private, so only Initialize uses the instance.
        /// </summary>
        private static ExportFileToRhapsodyCommand Instance { get; set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new ExportFileToRhapsodyCommand(package, ext, notification);
        }

        #endregion
    }
}

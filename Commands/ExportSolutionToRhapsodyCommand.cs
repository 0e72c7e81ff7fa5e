/*
 * Menu command that exports the whole solution; the extension supplies both the enabled state and
 * the action, and no selection is read. The false flag in the constructor means the state is
 * recomputed only when Visual Studio queries the item.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to export source code to Rhapsody
    /// </summary>
    internal sealed class ExportSolutionToRhapsodyCommand : MenuCommandBase
    {
        /// <summary>
        /// false leaves RefreshUI unsubscribed.
        /// </summary>
        private ExportSolutionToRhapsodyCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.ExportSolutionToRhapsodyCommandId, notification, ext, false)
        {
        }

        protected override bool IsEnabled() {
            return ext.CanExportSolution();
        }

        protected override void Invoke() {
            ext.ExportSolution();
        }

        #region Statics

        private static ExportSolutionToRhapsodyCommand Instance { get; set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new ExportSolutionToRhapsodyCommand(package, ext, notification);
        }

        #endregion
    }
}

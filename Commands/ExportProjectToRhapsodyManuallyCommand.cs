/*
 * Menu command for the manual export path of a selected project. Enabling uses the same
 * CanExportProjects check over every selected project as the automatic export. The click, however,
 * hands only the first selected name to ExportProjectManually.
 */
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;
using System.Linq;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to export source code to Rhapsody
    /// </summary>
    internal sealed class ExportProjectToRhapsodyManuallyCommand : MenuCommandBase
    {
        private ExportProjectToRhapsodyManuallyCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.ExportProjectToRhapsodyManuallyCommandId, notification, ext, false)
        {
        }

        protected override bool IsEnabled() {
            var selectedProjects = Utilities.GetSelectedProjectNames(this.dte2);
            // Uses the same test as the automatic project export, applied to the whole selection.
            return !selectedProjects.Any() ? false : ext.CanExportProjects(selectedProjects);
        }

        protected override void Invoke() {
            var selectedProjects = Utilities.GetSelectedProjectNames(this.dte2);
            // Only the first selected project is exported manually, even when several passed the
            // enabled check; an empty selection does nothing.
            if(selectedProjects.Any())
                ext.ExportProjectManually(selectedProjects.FirstOrDefault());
        }

        #region Statics

        private static ExportProjectToRhapsodyManuallyCommand Instance { get; set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new ExportProjectToRhapsodyManuallyCommand(package, ext, notification);
        }

        #endregion

    }
}

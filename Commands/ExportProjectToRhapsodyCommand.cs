/*
 * Menu command that exports all selected projects through the extension in one call. IsEnabled
 * disables the item for an empty selection and otherwise defers to CanExportProjects with the full
 * name array. Invoke re-reads the selection and passes it on unchanged.
 */
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;
using System.Linq;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to export source code to Rhapsody
    /// </summary>
    internal sealed class ExportProjectToRhapsodyCommand : MenuCommandBase
    {
        private ExportProjectToRhapsodyCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.ExportProjectToRhapsodyCommandId, notification, ext, false)
        {
        }

        protected override bool IsEnabled() {
            var selectedProjects = Utilities.GetSelectedProjectNames(this.dte2);
            // An empty selection short-circuits to false before the extension is called.
            return !selectedProjects.Any() ? false : ext.CanExportProjects(selectedProjects);
        }

        protected override void Invoke() {
            // The selection is taken fresh at click time, not from the array IsEnabled saw.
            ext.ExportProjects(Utilities.GetSelectedProjectNames(this.dte2));
        }

        #region Statics

        private static ExportProjectToRhapsodyCommand Instance { get; set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new ExportProjectToRhapsodyCommand(package, ext, notification);
        }

        #endregion
    }
}

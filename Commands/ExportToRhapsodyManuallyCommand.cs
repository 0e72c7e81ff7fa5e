/*
 * Menu command for the manual export of the extension's active project. It shares
 * CanExportActiveProject with the automatic export, so both items are enabled together. Its
 * constructor passes true, so the state also updates on the extension's RefreshUI event.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;
using System.Windows.Forms;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to export active project to Rhapsody
    /// </summary>
    internal sealed class ExportToRhapsodyManuallyCommand : MenuCommandBase
    {
        private ExportToRhapsodyManuallyCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.ExportToRhapsodyManuallyCommandId, notification, ext, true)
        {
        }

        protected override bool IsEnabled() {
            // Same condition as ExportToRhapsodyCommand; only the action on click differs.
            return ext.CanExportActiveProject();
        }

        protected override void Invoke() {
            ext.ExportActiveProjectManually();
        }

        #region Statics

        private static ExportToRhapsodyManuallyCommand Instance { get; set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new ExportToRhapsodyManuallyCommand(package, ext, notification);
        }

        #endregion

    }
}

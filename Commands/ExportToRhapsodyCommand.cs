/*
 * Menu command that exports the extension's active project through the extension's automatic path.
 * Its constructor passes true, so besides Visual Studio's status query the enabled state is re-run
 * each time the extension raises RefreshUI. Exceptions are logged by MenuCommandBase.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to export source code to Rhapsody
    /// </summary>
    internal sealed class ExportToRhapsodyCommand : MenuCommandBase
    {
        /// <summary>
        /// true subscribes Ext_RefreshUI to the extension's RefreshUI event.
        /// </summary>
        private ExportToRhapsodyCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.ExportToRhapsodyCommandId, notification, ext, true)
        {
        }

        protected override bool IsEnabled() {
            return ext.CanExportActiveProject();
        }

        protected override void Invoke() {
            ext.ExportActiveProject(false);
        }


        #region Statics

        private static ExportToRhapsodyCommand Instance { get; set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new ExportToRhapsodyCommand(package, ext, notification);
        }

        #endregion

    }
}

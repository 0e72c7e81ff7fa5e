/*
 * Menu command that connects exactly one selected project through the extension, using the
 * extension's current RhapsodyConfiguration. MenuCommandBase calls IsEnabled each time Visual
 * Studio queries the item's status and calls Invoke on click. Because the constructor passes
 * false, the enabled state is not recomputed on RefreshUI.
 */
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to start Rhapsody and connect the selected project to it
    /// </summary>
    internal sealed class ConnectProjectToRhapsodyCommand : MenuCommandBase
    {
        /// <summary>
        /// Passing false means Ext_RefreshUI is never subscribed, so the item is re-evaluated only
        /// in BeforeQueryStatus.
        /// </summary>
        private ConnectProjectToRhapsodyCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.ConnectProjectToRhapsodyCommandId, notification, ext, false)
        {
        }

        protected override bool IsEnabled() {
            var projects = Utilities.GetSelectedProjectNames(this.dte2);
            // With zero or several selected projects the extension is not consulted and the item
            // is disabled.
            return projects.Length == 1 && ext.CanConnectProject(projects[0]);
        }

        protected override void Invoke() {
            var projects = Utilities.GetSelectedProjectNames(this.dte2);
            // The selection is read again at click time; if several projects are selected, the
            // click does nothing.
            if (projects.Length == 1) {
                ext.ConnectProject(ext.RhapsodyConfiguration, projects[0]);
            }
        }

        #region Statics

        public static ConnectProjectToRhapsodyCommand Instance { get; private set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new ConnectProjectToRhapsodyCommand(package, ext, notification);
        }
        #endregion
    }
}

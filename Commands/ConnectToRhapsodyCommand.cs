/*
 * Menu command that works on the extension's active project rather than on the selection,
 * connecting it when the extension allows. Its constructor passes true, so MenuCommandBase also
 * re-runs IsEnabled whenever the extension raises RefreshUI, besides the normal status query.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to start Rhapsody and connect the active project to it
    /// </summary>
    internal sealed class ConnectToRhapsodyCommand : MenuCommandBase
    {
        /// <summary>
        /// true hooks Ext_RefreshUI, which updates menuItem.Enabled only when the value actually
        /// changes.
        /// </summary>
        private ConnectToRhapsodyCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.ConnectToRhapsodyCommandId, notification, ext, true)
        {
        }

        protected override bool IsEnabled() {
            return ext.CanConnectActiveProject();
        }

        protected override void Invoke() {
            ext.ConnectActiveProject(false);
        }

        #region Statics
        public static ConnectToRhapsodyCommand Instance { get; private set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new ConnectToRhapsodyCommand(package, ext, notification);
        }
        #endregion
    }
}

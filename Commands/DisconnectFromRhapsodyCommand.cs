/*
 * Menu command that disconnects the extension's active project when the extension allows it. Its
 * constructor passes true, so the enabled state is refreshed both on Visual Studio's status query
 * and whenever the extension raises RefreshUI. Exceptions from either call are logged by
 * MenuCommandBase.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to disconnect a project from Rhapsody
    /// </summary>
    internal sealed class DisconnectFromRhapsodyCommand : MenuCommandBase
    {
        /// <summary>
        /// true subscribes to RefreshUI so the item's state follows the active project without
        /// waiting for a menu query.
        /// </summary>
        private DisconnectFromRhapsodyCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.DisconnectFromRhapsodyCommandId, notification, ext, true)
        {
        }

        protected override bool IsEnabled() {
            return ext.CanDisconnectActiveProject();
        }

        protected override void Invoke() {
            ext.DisconnectActiveProject(false);
        }

        #region Statics

        public static DisconnectFromRhapsodyCommand Instance { get; private set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new DisconnectFromRhapsodyCommand(package, ext, notification);
        }

        #endregion
    }
}

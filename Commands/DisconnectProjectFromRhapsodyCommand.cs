/*
 * Menu command that disconnects every selected project in one extension call. IsEnabled disables
 * it when nothing is selected and otherwise asks the extension about the whole name array. Invoke
 * re-reads the selection at click time and passes all names at once.
 */
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;
using System.Linq;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    internal sealed class DisconnectProjectFromRhapsodyCommand : MenuCommandBase
    {
        private DisconnectProjectFromRhapsodyCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.DisconnectProjectFromRhapsodyCommandId, notification, ext, false)
        {
        }

        protected override bool IsEnabled() {
            var selectedProjects = Utilities.GetSelectedProjectNames(this.dte2);
            // An empty selection disables the item without consulting the extension.
            return !selectedProjects.Any() ? false : ext.CanDisconnect(selectedProjects);
        }

        protected override void Invoke() {
            var selectedProjects = Utilities.GetSelectedProjectNames(this.dte2);
            // The whole selection is handed over in one call rather than project by project.
            ext.Disconnect(selectedProjects);
        }

        #region Statics

        /// <summary>
        /// Both accessors are private, so only Initialize touches the instance.
        /// </summary>
        private static DisconnectProjectFromRhapsodyCommand Instance { get; set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new DisconnectProjectFromRhapsodyCommand(package, ext, notification);
        }

        #endregion
    }
}

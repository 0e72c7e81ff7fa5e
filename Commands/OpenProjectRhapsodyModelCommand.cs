/*
 * Menu command that opens the model file of exactly one selected project. IsEnabled and Invoke
 * both read the selection through Utilities.GetSelectedProjectNames. Any count other than one
 * disables the item and makes a click do nothing. State is refreshed only on Visual Studio's
 * status query.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to open the Rhapsody model within the selected project
    /// </summary>
    internal sealed class OpenProjectRhapsodyModelCommand : MenuCommandBase
    {
        private OpenProjectRhapsodyModelCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.OpenProjectRhapsodyModelCommandId, notification, ext, false)
        {
        }

        protected override bool IsEnabled() {
            var selectedProjects = Utilities.GetSelectedProjectNames(this.dte2);
            // The extension is consulted only when exactly one project is selected.
            return selectedProjects.Length == 1 && ext.CanOpenRhapsodyModel(selectedProjects[0]);
        }

        protected override void Invoke() {
            var selectedProjects = Utilities.GetSelectedProjectNames(this.dte2);
            // Checked again because the selection may have changed since IsEnabled ran.
            if (selectedProjects.Length == 1) {
                ext.OpenRhapsodyModel(selectedProjects[0]);
            }
        }

        #region Statics
        public static OpenProjectRhapsodyModelCommand Instance { get; private set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new OpenProjectRhapsodyModelCommand(package, ext, notification);
        }
        #endregion
    }
}

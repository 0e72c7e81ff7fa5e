/*
 * Menu command that makes the single selected project the extension's active project. IsEnabled
 * compares the selected name with ext.ActiveProject, so the item is greyed out when that project
 * is already active. Invoke re-reads the selection and hands the name to SetActiveProjectAsync.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to set the selected project as the active project
    /// </summary>
    internal sealed class SetAsActiveProjectCommand : MenuCommandBase
    {
        private SetAsActiveProjectCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.SetAsActiveProjectCommandId, notification, ext, false)
        {
        }

        protected override bool IsEnabled() {
            var projects = Utilities.GetSelectedProjectNames(this.dte2);
            // Needs exactly one selected project whose name differs from the extension's
            // ActiveProject string.
            return projects.Length == 1 && projects[0] != ext.ActiveProject;
        }

        protected override void Invoke() {
            var projects = Utilities.GetSelectedProjectNames(this.dte2);
            // Rechecked at click time; any other selection count does nothing.
            if (projects.Length == 1) {
                ext.SetActiveProjectAsync(projects[0]);
            }
        }

        #region Statics
        public static SetAsActiveProjectCommand Instance { get; private set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new SetAsActiveProjectCommand(package, ext, notification);
        }
        #endregion
    }
}

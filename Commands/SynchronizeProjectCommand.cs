/*
 * Menu command that synchronizes all selected projects in one extension call. An empty selection
 * disables it without asking the extension. Otherwise CanSynchronizeProject judges the whole name
 * array, and Invoke passes a freshly read selection.
 */
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    internal sealed class SynchronizeProjectCommand : MenuCommandBase
    {
        private SynchronizeProjectCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.SynchronizeProjectCommandId, notification, ext, false)
        {
        }

        protected override bool IsEnabled()
        {
            var projectNames = Utilities.GetSelectedProjectNames(dte2);
            // Zero selected projects short-circuits to false.
            return projectNames.Length == 0 ? false : ext.CanSynchronizeProject(projectNames);
        }

        protected override void Invoke()
        {
            // The selection is re-read at click time rather than reused from IsEnabled.
            ext.SynchronizeProject(Utilities.GetSelectedProjectNames(dte2));
        }

        #region statics
        public static SynchronizeProjectCommand Instance { get; private set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification)
        {
            Instance = new SynchronizeProjectCommand(package, ext, notification);
        }
        #endregion
    }
}

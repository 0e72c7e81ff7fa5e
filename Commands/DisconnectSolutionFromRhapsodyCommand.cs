/*
 * Menu command that disconnects the entire solution, with no selection involved. Enabled state and
 * action both come straight from the extension. The constructor passes false, so the state is
 * refreshed only when Visual Studio queries the item's status.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to disconnect the solution from Rhapsody
    /// </summary>
    internal sealed class DisconnectSolutionFromRhapsodyCommand : MenuCommandBase
    {
        /// <summary>
        /// false leaves RefreshUI unsubscribed; the state is recomputed only in BeforeQueryStatus.
        /// </summary>
        private DisconnectSolutionFromRhapsodyCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.DisconnectSolutionFromRhapsodyCommandId, notification, ext, false)
        {
        }

        /// <summary>
        /// Solution-wide check; the current selection plays no part.
        /// </summary>
        protected override bool IsEnabled() {
            return ext.CanDisconnectSolution();
        }

        protected override void Invoke() {
            ext.DisconnectSolution();
        }

        #region Statics

        private static DisconnectSolutionFromRhapsodyCommand Instance { get; set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new DisconnectSolutionFromRhapsodyCommand(package, ext, notification);
        }

        #endregion
    }
}

/*
 * Menu command that opens the model belonging to the extension's active project. Its constructor
 * passes true, so MenuCommandBase re-evaluates CanOpenActiveProjectRhapsodyModel both on Visual
 * Studio's status query and whenever the extension raises RefreshUI.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to open the Rhapsody model within the active project
    /// </summary>
    internal sealed class OpenRhapsodyModelCommand : MenuCommandBase
    {
        /// <summary>
        /// true makes the item track the extension's RefreshUI notifications.
        /// </summary>
        private OpenRhapsodyModelCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.OpenRhapsodyModelCommandId, notification, ext, true)
        {
        }

        protected override bool IsEnabled() {
            return ext.CanOpenActiveProjectRhapsodyModel();
        }

        protected override void Invoke() {
            ext.OpenActiveProjectRhapsodyModel();
        }

        #region Statics
        public static OpenRhapsodyModelCommand Instance { get; private set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new OpenRhapsodyModelCommand(package, ext, notification);
        }
        #endregion
    }
}

/*
 * Menu command that opens the model files of the whole solution through the extension; no
 * selection is read. The false flag in the constructor means the enabled state is computed only
 * when Visual Studio queries the item's status.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to open all Rhapsody model files in the active solution
    /// </summary>
    internal sealed class OpenSolutionRhapsodyModelCommand : MenuCommandBase
    {
        /// <summary>
        /// false leaves RefreshUI unsubscribed, unlike the active-project variant.
        /// </summary>
        private OpenSolutionRhapsodyModelCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.OpenSolutionRhapsodyModelCommandId, notification, ext, false)
        {
        }

        protected override bool IsEnabled() {
            return ext.CanOpenRhapsodySolutionModels();
        }

        protected override void Invoke() {
            ext.OpenRhapsodySolutionModels();
        }
        #region Statics
        public static OpenSolutionRhapsodyModelCommand Instance { get; private set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new OpenSolutionRhapsodyModelCommand(package, ext, notification);
        }
        #endregion

    }
}

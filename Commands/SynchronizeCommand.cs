/*
 * Menu command that synchronizes the extension's active project. Its constructor passes true, so
 * the enabled state is recomputed on Visual Studio's status query and whenever the extension
 * raises RefreshUI. Exceptions are logged and shown by MenuCommandBase.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    internal sealed class SynchronizeCommand : MenuCommandBase
    {
        /// <summary>
        /// true subscribes Ext_RefreshUI.
        /// </summary>
        private SynchronizeCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.SynchronizeCommandId, notification, ext, true)
        {
        }

        protected override bool IsEnabled()
        {
            return ext.CanSynchronizeActiveProject();
        }

        protected override void Invoke()
        {
            ext.SynchronizeActiveProject(false);
        }

        #region statics

        public static SynchronizeCommand Instance { get; private set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification)
        {
            Instance = new SynchronizeCommand(package, ext, notification);
        }

        #endregion


    }
}

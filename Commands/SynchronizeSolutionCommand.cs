/*
 * Menu command that synchronizes the entire solution; the extension alone decides whether it is
 * enabled and performs the work. The false flag keeps the state from following RefreshUI, so it is
 * updated only on Visual Studio's status query.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    internal sealed class SynchronizeSolutionCommand : MenuCommandBase
    {
        /// <summary>
        /// false leaves RefreshUI unsubscribed.
        /// </summary>
        private SynchronizeSolutionCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.SynchronizeSolutionCommandId, notification, ext, false)
        {
        }

        protected override bool IsEnabled()
        {
            return ext.CanSynchronizeSolution();
        }

        protected override void Invoke()
        {
            ext.SynchronizeSolution();
        }

        #region statics

        public static SynchronizeSolutionCommand Instance { get; private set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification)
        {
            Instance = new SynchronizeSolutionCommand(package, ext, notification);
        }

        #endregion
    }
}

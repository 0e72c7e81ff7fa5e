/*
 * Menu command that locates the code at the current editor position through the extension.
 * Utilities.GetSelectedText is called both to decide whether the item is enabled and again on
 * click. Its output is a project name, a full file path and a line, and these three values are
 * forwarded to the extension.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to locate the selected code in Rhapsody
    /// </summary>
    internal sealed class LocateInRhapsodyCommand : MenuCommandBase
    {
        private LocateInRhapsodyCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.LocateInRhapsodyCommandId, notification, ext, false)
        {
        }

        protected override bool IsEnabled() {
            // When GetSelectedText returns false, its out values are ignored and the item is
            // disabled.
            if (Utilities.GetSelectedText(this.dte,
                out string projectName, out string fullPathName, out int line)) {
                return ext.CanLocateInRhapsody(projectName, fullPathName, line);
            }
            return false;
        }

        protected override void Invoke() {
            // The lookup is repeated at click time; a false result makes the click do nothing.
            if (Utilities.GetSelectedText(this.dte,
                out string projectName, out string fullPathName, out int line)) {
                ext.LocateInRhapsody(projectName, fullPathName, line);
            }
        }

        #region Statics
        public static LocateInRhapsodyCommand Instance { get; private set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new LocateInRhapsodyCommand(package, ext, notification);
        }
        #endregion
    }
}

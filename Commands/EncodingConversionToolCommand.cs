/*
 * Menu command that opens the encoding conversion tool. The extension decides whether the item is
 * enabled, but the click is handled by the UserNotification object rather than by the extension.
 * State is refreshed only on Visual Studio's status query.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    internal sealed class EncodingConversionToolCommand : MenuCommandBase
    {
        private EncodingConversionToolCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.EncodingConversionToolCommandId, notification, ext, false)
        {
        }
        protected override bool IsEnabled() {
            return ext.CanOpenConvertToAnsiTool();
        }

        /// <summary>
        /// notification is dereferenced without ?. here, so this command needs a non-null
        /// UserNotification at construction.
        /// </summary>
        protected override void Invoke() {
            notification.ShowConvertToAnsi(null, false);
        }

        #region Statics
        public static EncodingConversionToolCommand Instance { get; private set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new EncodingConversionToolCommand(package, ext, notification);
        }
        #endregion
    }
}

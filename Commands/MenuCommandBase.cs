using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Base class for menu commands with a single menu item.
    /// </summary>
    internal abstract class MenuCommandBase : CommandBase
    {
        /// <summary>
        /// a reference to the extension, controls all the logic of the extension
        /// </summary>
        protected readonly IRhapsodyExtensionForUI ext;
        OleMenuCommand menuItem;

        /// <summary>
        /// When needToRefresh is true the command subscribes to RefreshUI for its lifetime, which
        /// keeps the command referenced by ext.
        /// </summary>
        protected MenuCommandBase(Microsoft.VisualStudio.Shell.Package package, int CommandId, UserNotification notification, IRhapsodyExtensionForUI ext, bool needToRefresh) : base(package, notification)
        {
            this.ext = ext;
            // ext is dereferenced here only when needToRefresh is true.
            if (needToRefresh)
                this.ext.RefreshUI += Ext_RefreshUI;

            // If the command service is missing, menuItem stays null and Ext_RefreshUI skips the
            // update.
            var commandService = this.ServiceProvider.GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (null != commandService)
            {
                var menuCommandID = new CommandID(VSPackageConstants.CommandSet, CommandId);
                menuItem = new OleMenuCommand(this.MenuItemCallback, menuCommandID);
                menuItem.BeforeQueryStatus += MenuItem_BeforeQueryStatus;
                commandService.AddCommand(menuItem);
            }
        }

        /// <summary>
        /// Update the enabled state of the menu item when the extension asks for a refresh
        /// </summary>
        private void Ext_RefreshUI() {
            // IsEnabled runs even when menuItem is null, and nothing here catches an exception it
            // throws.
            var enabled = IsEnabled();
            // The property is set only when the value actually changes.
            if (this.menuItem != null && this.menuItem.Enabled != enabled)
                this.menuItem.Enabled = enabled;
        }

        /// <summary>
        /// Enable or disable the menu item before displaying it
        /// </summary>
        private void MenuItem_BeforeQueryStatus(object sender, EventArgs e) {
            var menuItem = (OleMenuCommand)sender;
            try
            {
                // Any exception while computing the state disables the item instead of breaking
                // the menu.
                menuItem.Enabled = IsEnabled();
            }
            catch (Exception ex)
            {
                notification?.Logger?.Error(ex);
                // Errors here are logged but not shown to the user, because this runs every time
                // the menu is displayed.
                menuItem.Enabled = false;
            }
        }


        /// <summary>
        /// This function is called when the user clicks the menu item.
        /// </summary>
        private void MenuItemCallback(object sender, EventArgs e) {
            try
            {
                Invoke();
            }
            catch (Exception ex)
            {
                notification?.Logger?.Error(ex);
                // Click failures are shown to the user as well as logged.
                notification?.ShowError(ex.Message);
            }
        }

        protected abstract bool IsEnabled();
        protected abstract void Invoke();
    }
}

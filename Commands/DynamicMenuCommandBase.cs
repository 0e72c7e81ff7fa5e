/*
 * Base for menus whose entries are produced at run time. One DynamicItemMenuCommand is registered
 * under the root ID and claims every ID from root to root + items.Length − 1. On a status query
 * with MatchedCommandId 0, the list is rebuilt through the subclass's GetItems and entry 0 is set
 * up. A query with another matched ID maps to index ID − root in the cached list. For example,
 * with root 16384 and 3 items, IDs 16384 to 16386 match, and a query for 16386 uses index 2.
 */
using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Design;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Base class for dynamic (list of items) menu commands.
    /// </summary>
    internal abstract class DynamicMenuCommandBase : CommandBase
    {
        /// <summary>
        /// The root ID; each entry's ID is this value plus its index.
        /// </summary>
        private int commandId;
        /// <summary>
        /// Starts empty rather than null so IsValidDynamicItem and both handlers can read Length
        /// before the first rebuild.
        /// </summary>
        string[] items = new string[0];

        protected DynamicMenuCommandBase(Microsoft.VisualStudio.Shell.Package package, int CommandId, UserNotification notification) : base(package, notification) {
            this.commandId = CommandId;
            // If the service is not available, no command is added and the handlers below are not
            // wired to any menu.
            var commandService = (OleMenuCommandService)this.ServiceProvider.GetService(typeof(IMenuCommandService));
            if (commandService != null) {
                // IsValidDynamicItem is the match predicate, so the claimed ID range grows and
                // shrinks with the cached items.
                var menuItem = new DynamicItemMenuCommand(new CommandID(VSPackageConstants.CommandSet, CommandId), this.IsValidDynamicItem, OnInvokedDynamicItem, OnBeforeQueryStatusDynamicItem);
                commandService.AddCommand(menuItem);
            }
        }
        private bool IsValidDynamicItem(int cmdId) {
            // With root 16384 and 3 items, 16387 fails because 16387 − 16384 = 3 is not less than
            // 3; IDs below the root fail the first test.
            return cmdId >= this.commandId && cmdId - this.commandId < this.items.Length;
        }

        private void OnInvokedDynamicItem(object sender, EventArgs args) {
            var menuCommand = (DynamicItemMenuCommand)sender;
            // An entry that is checked is not invoked again.
            if (menuCommand.Checked) return; // this's the active selection
            // MatchedCommandId 0 is treated as the root, index 0. Otherwise the index is ID minus
            // root, for example 16385 − 16384 = 1.
            int index = menuCommand.MatchedCommandId == 0 ? 0 : menuCommand.MatchedCommandId - this.commandId;
            if (index >= 0 && index < this.items.Length) {
                // Exceptions from the subclass are logged and shown to the user instead of
                // reaching Visual Studio.
                try {
                    this.Invoke(index, menuCommand.Text);
                }
                catch (Exception ex) {
                    notification?.Logger?.Error(ex);
                    notification?.ShowError(ex.Message);
                }
            }
        }
        private void OnBeforeQueryStatusDynamicItem(object sender, EventArgs args)
        {
            var menuCommand = (DynamicItemMenuCommand)sender;

            // A matched ID of 0 is taken as a query of the first entry, and only this path calls
            // GetItems.
            if (menuCommand.MatchedCommandId == 0) {
                // A null result counts as an empty list. The root entry is then hidden and
                // IsValidDynamicItem rejects every ID.
                this.items = this.GetItems() ?? new string[0];
                if (this.items.Length != 0) {
                    menuCommand.Text = this.items[0];
                    menuCommand.Enabled = this.IsEnabled(0, this.items[0]);
                    menuCommand.Checked = false;
                    menuCommand.Visible = true;
                } else {
                    menuCommand.Text = string.Empty;
                    menuCommand.Enabled = false;
                    menuCommand.Checked = false;
                    menuCommand.Visible = false;
                }
            } else {
                // Uses the items cached by the last rebuild; an index outside that list hides the
                // entry.
                int index = menuCommand.MatchedCommandId - this.commandId;
                if (index >= 0 && index < this.items.Length) {
                    menuCommand.Text = this.items[index];
                    menuCommand.Enabled = this.IsEnabled(index, this.items[index]);
                    menuCommand.Checked = false;
                    menuCommand.Visible = true;
                } else {
                    menuCommand.Enabled = false;
                    menuCommand.Text = string.Empty;
                    menuCommand.Checked = false;
                    menuCommand.Visible = false;
                }
            }
            // Reset so that a later query arriving without a fresh match is treated as a root
            // query again.
            menuCommand.MatchedCommandId = 0;
        }

        #region abstract methods

        /// <summary>
        /// Called for each shown entry with its index and text; false greys the entry out.
        /// </summary>
        protected abstract bool IsEnabled(int index, string text);
        /// <summary>
        /// Receives the same index used for the entry's text.
        /// </summary>
        protected abstract void Invoke(int index, string text);
        /// <summary>
        /// Called only on a root query; the order returned defines the indexes passed to IsEnabled
        /// and Invoke.
        /// </summary>
        protected abstract string[] GetItems();
        #endregion
    }
}

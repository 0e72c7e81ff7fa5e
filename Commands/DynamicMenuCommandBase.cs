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
        private int commandId;
        /// <summary>
        /// Starts empty so that no ID matches before the first status query fills the list.
        /// </summary>
        string[] items = new string[0];

        protected DynamicMenuCommandBase(Microsoft.VisualStudio.Shell.Package package, int CommandId, UserNotification notification) : base(package, notification) {
            this.commandId = CommandId;
            var commandService = (OleMenuCommandService)this.ServiceProvider.GetService(typeof(IMenuCommandService));
            // Without the command service the menu is never registered, and the handlers never
            // run.
            if (commandService != null) {
                var menuItem = new DynamicItemMenuCommand(new CommandID(VSPackageConstants.CommandSet, CommandId), this.IsValidDynamicItem, OnInvokedDynamicItem, OnBeforeQueryStatusDynamicItem);
                commandService.AddCommand(menuItem);
            }
        }
        private bool IsValidDynamicItem(int cmdId) {
            // Accepts root through root + Length - 1; with 3 items and root 16384 this is
            // 16384..16386.
            return cmdId >= this.commandId && cmdId - this.commandId < this.items.Length;
        }

        private void OnInvokedDynamicItem(object sender, EventArgs args) {
            var evenemer = (DynamicItemMenuCommand)sender;
            // Checked items are never invoked. Every status path below sets Checked to false, so
            // this check only matters if something else sets it.
            if (evenemer.Checked) return; // this's the active selection
            // A zero match means the root item, which is index 0.
            int index = evenemer.MatchedCommandId == 0 ? 0 : evenemer.MatchedCommandId - this.commandId;
            if (index >= 0 && index < this.items.Length) {
                try {
                    this.Invoke(index, evenemer.Text);
                }
                catch (Exception ex) {
                    notification?.Logger?.Error(ex);
                    notification?.ShowError(ex.Message);
                }
            }
        }
        private void OnBeforeQueryStatusDynamicItem(object sender, EventArgs args)
        {
            var evenemer = (DynamicItemMenuCommand)sender;

            // The root query comes first when the menu opens, so the list is rebuilt only there.
            // Later item queries reuse it, keeping all indexes consistent within one opening.
            if (evenemer.MatchedCommandId == 0) {
                // A null result from GetItems is treated as an empty list.
                this.items = this.GetItems() ?? new string[0];
                if (this.items.Length != 0) {
                    evenemer.Text = this.items[0];
                    evenemer.Enabled = this.IsEnabled(0, this.items[0]);
                    evenemer.Checked = false;
                    evenemer.Visible = true;
                } else {
                    // An empty list hides even the root placeholder.
                    evenemer.Text = string.Empty;
                    evenemer.Enabled = false;
                    evenemer.Checked = false;
                    evenemer.Visible = false;
                }
            } else {
                int index = evenemer.MatchedCommandId - this.commandId;
                if (index >= 0 && index < this.items.Length) {
                    evenemer.Text = this.items[index];
                    evenemer.Enabled = this.IsEnabled(index, this.items[index]);
                    evenemer.Checked = false;
                    evenemer.Visible = true;
                } else {
                    evenemer.Enabled = false;
                    evenemer.Text = string.Empty;
                    evenemer.Checked = false;
                    evenemer.Visible = false;
                }
            }
            // Reset so that the next query without a match is read as the root.
            evenemer.MatchedCommandId = 0;
        }

        #region abstract methods

        protected abstract bool IsEnabled(int index, string text);
        protected abstract void Invoke(int index, string text);
        protected abstract string[] GetItems();
        #endregion
    }
}

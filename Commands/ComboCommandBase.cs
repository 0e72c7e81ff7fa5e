using Microsoft.VisualStudio.Shell;
using System;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Base class for drop-down combos. Visual Studio asks the list command for the items of the
    /// drop-down, and asks the combo command either for its current value (no input) or to take
    /// the user's choice (input).
    /// </summary>
    internal abstract class ComboCommandBase : CommandBase
    {
        /// <summary>
        /// a reference to the extension, controls all the logic of the extension
        /// </summary>
        protected readonly IRhapsodyExtensionForUI ext;

        protected ComboCommandBase(Package package, int comboCommandId, int comboListCommandId, UserNotification notification, IRhapsodyExtensionForUI ext) : base(package, notification)
        {
            this.ext = ext;
            var commandService = this.ServiceProvider.GetService(typeof(IMenuCommandService)) as OleMenuCommandService;
            if (null != commandService)
            {
                var combo = new OleMenuCommand(this.ComboCallback, new CommandID(VSPackageConstants.CommandSet, comboCommandId));
                combo.BeforeQueryStatus += Combo_BeforeQueryStatus;
                commandService.AddCommand(combo);
                commandService.AddCommand(new OleMenuCommand(this.ComboListCallback, new CommandID(VSPackageConstants.CommandSet, comboListCommandId)));
            }
        }

        private void Combo_BeforeQueryStatus(object sender, EventArgs e)
        {
            var combo = (OleMenuCommand)sender;
            try
            {
                combo.Enabled = IsEnabled();
            }
            catch (Exception ex)
            {
                notification?.Logger?.Error(ex);
                combo.Enabled = false;
            }
        }

        /// <summary>
        /// Gives the current value, or takes the text the user chose.
        /// </summary>
        private void ComboCallback(object sender, EventArgs e)
        {
            try
            {
                if (e is OleMenuCmdEventArgs args)
                {
                    if (args.InValue != null)
                    {
                        Value = args.InValue.ToString();
                    }
                    else if (args.OutValue != IntPtr.Zero)
                    {
                        Marshal.GetNativeVariantForObject(Value, args.OutValue);
                    }
                }
            }
            catch (Exception ex)
            {
                notification?.Logger?.Error(ex);
                notification?.ShowError(ex.Message);
            }
        }

        /// <summary>
        /// Gives the items of the drop-down.
        /// </summary>
        private void ComboListCallback(object sender, EventArgs e)
        {
            try
            {
                if (e is OleMenuCmdEventArgs args && args.OutValue != IntPtr.Zero)
                {
                    Marshal.GetNativeVariantForObject(GetValues(), args.OutValue);
                }
            }
            catch (Exception ex)
            {
                notification?.Logger?.Error(ex);
            }
        }

        protected abstract bool IsEnabled();
        protected abstract string[] GetValues();
        protected abstract string Value { get; set; }
    }
}

/*
 * Dynamic menu listing the components the extension offers for the whole solution; clicking an
 * entry connects the solution with that Config. GetItems refreshes the cached configurations array
 * whenever the list is rebuilt, and IsEnabled and Invoke index into the same array. Each entry
 * gets its own enabled state.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;
using System.Linq;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Command to start Rhapsody and connect the solution to it
    /// </summary>
    internal sealed class ConnectSolutionToRhapsodyDynamicCommand : DynamicMenuCommandBase
    {
        private IRhapsodyExtensionForUI ext;
        /// <summary>
        /// Menu entry i corresponds to configurations[i]; the field stays null until GetItems runs.
        /// </summary>
        Config[] configurations;

        private ConnectSolutionToRhapsodyDynamicCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.ConnectSolutionToRhapsodyDynamicCommandId, notification)
        {
            this.ext = ext;
        }

        protected override bool IsEnabled(int index, string text) {
            // The extension is asked once per entry, so single entries can be greyed out while
            // others stay enabled.
            return (0 <= index && index < this.configurations.Length) && ext.CanConnectSolution(this.configurations[index]);
        }

        protected override void Invoke(int index, string text) {
            if ((index >= 0) && (index < this.configurations.Length)) {
                ext.ConnectSolution(this.configurations[index]);
            }
        }

        protected override string[] GetItems() {
            // Fetched anew on each rebuild so the list reflects the solution's current state.
            this.configurations = ext.GetNewComponentsForSolution();
            return Utilities.ToText(this.configurations).ToArray();
        }

        #region Statics

        public static ConnectSolutionToRhapsodyDynamicCommand Instance { get; private set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new ConnectSolutionToRhapsodyDynamicCommand(package, ext, notification);
        }

        #endregion
    }
}

/*
 * Dynamic menu with one entry per configuration the selected projects can be connected with;
 * clicking an entry connects the whole selection using that Config. GetItems runs when the base
 * class rebuilds the list. It caches the selected project names, the extension's verdict on
 * connecting them, and a Config array whose order matches the item texts. IsEnabled and Invoke
 * then use this cache to turn an item index back into a Config.
 */
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using System.ComponentModel.Design;
using System.Linq;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    internal sealed class ConnectProjectToRhapsodyDynamicCommand : DynamicMenuCommandBase
    {
        private IRhapsodyExtensionForUI ext;
        /// <summary>
        /// Parallel to the texts from GetItems: menu entry i stands for configurations[i]. It is
        /// null until GetItems first runs.
        /// </summary>
        Config[] configurations;
        string[] selectedProjects;
        /// <summary>
        /// Computed once per GetItems call for the whole selection, so every entry in the list
        /// shares this one enabled state.
        /// </summary>
        bool enabled;

        private ConnectProjectToRhapsodyDynamicCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.ConnectProjectToRhapsodyDynamicCommandId, notification)
        {
            this.ext = ext;
        }

        protected override bool IsEnabled(int index, string text) {
            // The selectedProjects null test short-circuits before configurations is read, which
            // covers calls made before GetItems has run.
            return (this.selectedProjects != null) && (0 <= index && index < this.configurations.Length) && this.enabled;
        }

        protected override void Invoke(int index, string text) {
            if ((this.selectedProjects != null) && (index >= 0) && (index < this.configurations.Length)) {
                var currentConfig = this.configurations[index];
                ext.ConnectProject(currentConfig, this.selectedProjects);
            }
        }

        protected override string[] GetItems() {
            this.selectedProjects = Utilities.GetSelectedProjectNames(this.dte2);
            this.enabled = ext.CanConnectProject(this.selectedProjects);
            // With one project its own configurations are listed. With none or several, the
            // extension is asked for new components covering all of them.
            if (this.selectedProjects.Length == 1)
            {
                this.configurations = ext.GetProjectConfigurations(this.selectedProjects[0]);
            }
            else
            {
                this.configurations = ext.GetNewComponentsForProjects(this.selectedProjects);
            }
            // Text order matches the configurations array, and the base class maps entry i to
            // command ID root + i.
            return Utilities.ToText(this.configurations).ToArray();
        }

        #region Statics

        public static ConnectProjectToRhapsodyDynamicCommand Instance { get; private set; }

        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) {
            Instance = new ConnectProjectToRhapsodyDynamicCommand(package, ext, notification);
        }

        #endregion
    }
}

using Microsoft.VisualStudio.Shell;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    /// <summary>
    /// Combo box listing the solution's projects, grouped by the model they are connected to, after
    /// an empty first entry. Choosing a line makes its project the active one; a group header
    /// clears it.
    /// </summary>
    internal sealed class ActiveProjectComboCommand : ComboCommandBase
    {
        #region Statics

        public static ActiveProjectComboCommand Instance { get; private set; }
        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification)
        {
            Instance = new ActiveProjectComboCommand(package, ext, notification);
        }
        #endregion
        public ActiveProjectComboCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.ActiveProjectComboCommandId, VSPackageConstants.ActiveProjectComboListCommandId, notification, ext)
        {
        }

        #region Abstracts
        protected override bool IsEnabled() {
            return ext.ActiveProjectEnabled;
        }

        protected override string[] GetValues() {
            return ext.GetActiveProjects();
        }

        protected override string Value {
            get => ext.ActiveProject;
            // The extension parses the display text back into a project name.
            set => ext.SetActiveProjectAsync(value);
        }
        #endregion
    }
}

/*
 * Combo box listing the active project's configurations behind a blank first entry that means no
 * configuration. GetValues caches the Config array it lists, and the Value setter treats its
 * string as an index into that list. Index 0 clears the configuration and index n selects
 * configurations[n − 1]. With two configurations the list is blank, first, second: "2" picks
 * configurations[1], while "3" is ignored.
 */
using Microsoft.VisualStudio.Shell;

namespace IBM.Rhapsody.VisualStudioExtension.Commands
{
    internal sealed class RhapsodyConfigurationComboCommand : ComboCommandBase
    {
        /// <summary>
        /// Filled by GetValues; the setter depends on it having run first.
        /// </summary>
        Config[] configurations;

        #region Statics

        public static RhapsodyConfigurationComboCommand Instance { get; private set; }
        public static void Initialize(Package package, IRhapsodyExtensionForUI ext, UserNotification notification)
        {
            Instance = new RhapsodyConfigurationComboCommand(package, ext, notification);
        }
        #endregion
        public RhapsodyConfigurationComboCommand(Package package, IRhapsodyExtensionForUI ext, UserNotification notification) : base(package, VSPackageConstants.RhapsodyConfigurationComboCommandId, VSPackageConstants.RhapsodyConfigurationComboListCommandId, notification, ext)
        {
        }

        #region Abstracts
        protected override bool IsEnabled() {
            return ext.RhapsodyConfigurationEnabled;
        }

        protected override string[] GetValues() {
            this.configurations = ext.GetActiveProjectConfigurations();
            var result = Utilities.ToText(this.configurations);
            // The blank slot at position 0 shifts every configuration down by one, which the
            // setter undoes with index − 1.
            result.Insert(0, string.Empty);
            return result.ToArray();
        }

        protected override string Value {
            // An empty string when nothing is set, matching the blank first entry.
            get => ext.RhapsodyConfiguration?.Name ?? string.Empty;
            set {
                if (int.TryParse(value, out int index)) {
                    // The upper bound is inclusive because of the blank slot: with 2
                    // configurations, 0 to 2 are accepted. Values that are not numbers are
                    // ignored.
                    if (index >= 0 && index <= this.configurations.Length) {
                        if (index == 0) {
                            ext.SetRhapsodyConfigurationAsync(null);
                        } else
                            ext.SetRhapsodyConfigurationAsync(this.configurations[index - 1]);
                    }
                }
            }
        }
        #endregion
    }
}

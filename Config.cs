/*
 * Holds one Rhapsody configuration as read-only strings plus a 64-bit flag. It is either copied
 * from an IRhapsodyConfiguration or built as a placeholder whose Name is the new-configuration
 * marker. The two placeholder constructors differ only in whether the component is the
 * new-component marker or a given component and its GUID. IsNewConfig and IsNewComponent compare
 * against those markers, and Equals and GetHashCode let instances serve as value keys.
 */
using System;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;

namespace IBM.Rhapsody.VisualStudioExtension
{
    public class Config
    {
        /// <summary>
        /// Marker values stored in Name and Component for entries that do not exist in Rhapsody
        /// yet; the Is* properties detect placeholders by exact comparison with these strings.
        /// </summary>
        private const String NewComponent = "[New component]";
        private const String NewConfig = "[New configuration]";
		
        public readonly String Guid;
        public readonly String Name;
        public readonly String Component;
        public readonly String ComponentGuid;
        public readonly String RhapsodyProjectName;
        public readonly String RhapsodyId;
        public readonly String RhapsodyLanguage;
        public readonly bool Rhapsody64Bit;

        public bool IsNewConfig
        {
            get { return Name == NewConfig; }
        }

        public bool IsNewComponent
        {
            get { return Component == NewComponent; }
        }

        /// <summary>
        /// Placeholder for a new configuration in a new component: Guid is empty and ComponentGuid
        /// stays null, which GetHashCode tolerates.
        /// </summary>
        public Config(String RhapsodyId, String RhapsodyProjectName, RhapsodyLanguage language, bool Rhapsody64Bit)
        {
            this.Guid = String.Empty;
            this.Name = NewConfig;
            this.RhapsodyId = RhapsodyId;
            this.Component = NewComponent;
            this.RhapsodyProjectName = RhapsodyProjectName;
            this.RhapsodyLanguage = language.ToString();
            this.Rhapsody64Bit = Rhapsody64Bit;

        }

        /// <summary>
        /// Placeholder for a new configuration under an existing component; component and
        /// componentGuid pass through Utils.ThrowIfEmpty, and its return value is what gets stored.
        /// </summary>
        public Config(String RhapsodyId, String RhapsodyProjectName, RhapsodyLanguage language, bool Rhapsody64Bit,
                      String component, String componentGuid)
        {
            this.Guid = String.Empty;
            this.Name = NewConfig;
            this.RhapsodyId = RhapsodyId;
            this.Component = Utils.ThrowIfEmpty(component, "component", "Config");
            this.ComponentGuid = Utils.ThrowIfEmpty(componentGuid, "componentGuid", "Config");
            this.RhapsodyProjectName = RhapsodyProjectName;
            this.RhapsodyLanguage = language.ToString();
            this.Rhapsody64Bit = Rhapsody64Bit;
        }

        public Config(IRhapsodyConfiguration configuration)
        {
            Utils.ThrowIfNull(configuration, "configuration", "Config");
            this.Guid = configuration.Guid;
            this.Name = configuration.Name;
            this.Component = configuration.ComponentName;
            this.ComponentGuid = configuration.ComponentGuid;
            this.RhapsodyProjectName = configuration.ProjectName;
            this.RhapsodyId = configuration.RhapsodyId;
            this.RhapsodyLanguage = configuration.Language.ToString();
            this.Rhapsody64Bit = configuration.Rhapsody64Bit;
        }

        /// <summary>
        /// Compares every string field but not Rhapsody64Bit, so two configurations that differ
        /// only in bitness are equal.
        /// </summary>
        public override bool Equals(Object obj)
        {
            Config other = obj as Config;
            return ((other != null) &&
                    (this.Guid == other.Guid) &&
                    (this.Name == other.Name) &&
                    (this.Component == other.Component) &&
                    (this.ComponentGuid == other.ComponentGuid) &&
                    (this.RhapsodyProjectName == other.RhapsodyProjectName) &&
                    (this.RhapsodyId == other.RhapsodyId) &&
                    (this.RhapsodyLanguage == other.RhapsodyLanguage));
        }

        public override int GetHashCode()
        {
            // XORs the same fields that Equals compares, so equal instances get equal hashes;
            // ComponentGuid is the only field replaced by an empty string when null.
            return this.Guid.GetHashCode() ^
                   this.Name.GetHashCode() ^
                   this.Component.GetHashCode() ^
                   (this.ComponentGuid ?? String.Empty).GetHashCode() ^
                   this.RhapsodyProjectName.GetHashCode() ^
                   this.RhapsodyId.GetHashCode() ^
                   this.RhapsodyLanguage.GetHashCode();
        }
    }
}

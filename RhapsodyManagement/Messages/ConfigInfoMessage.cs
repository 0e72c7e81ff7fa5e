/*
 * Message describing one configuration and its build settings: names from both sides, build and
 * link commands, flags, symbols, paths, libraries and dependent configuration ids. Every field is
 * kept as the raw string sent, including the language and the dependency list. The only exception
 * is the update-build-settings flag, which Validate converts to a bool. Validate never rejects the
 * message.
 */
namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages
{
    public class ConfigInfoMessage : IRhapsodyMessage
    {
        const string FIELD_CONFIG_GUID = "rhpConfigGUID";
        const string FIELD_IDE_PROJECT_NAME = "ideProjectName";
        const string FIELD_INCLUDE_PATH = "ideIncludePathSymbols";
        const string FIELD_LANGUAGE = "lang";

        const string FIELD_RHP_PROJECT_NAME = "rhpProjectName";
        const string FIELD_COMPONENT_NAME = "rhpComponentName";
        const string FIELD_CONFIG_NAME = "rhpConfigName";

        const string FIELD_BUILD_COMMAND = "ideBuildCommand";
        const string FIELD_BUILD_ARGUMENTS = "ideBuildArguments";
        const string FIELD_ADDITIONAL_PATH = "additionalPath";
        const string FIELD_COMPILER_FLAGS = "ideCompilerFlags";
        const string FIELD_LINKER_FLAGS = "ideLinkerFlags";
        const string FIELD_PREP_DEF_SYMBOLS = "idePrepDefSymbols";
        const string FIELD_INCLUDE_DIRECTORIES = "ideIncludeDirectories";
        const string FIELD_LIBRARIES = "ideLibraries";
        const string FIELD_USER_VARIABLES = "ideUserVariables";
        const string FIELD_LINK_COMMAND = "ideLinkCommand";
        const string FIELD_UPDATE_BUILD_SETTINGS = "ideUpdateBuildSettings";

        const string FIELD_SOURCE_PATH = "rhpSourcePath";
        const string FIELD_PATH = "rhpPath";
        const string FIELD_DEPENDED_CONFIGS_ID = "dependedConfigsIDs";

        [MessageField(FIELD_CONFIG_GUID)]
        public readonly string ConfigGUID;

        [MessageField(FIELD_IDE_PROJECT_NAME)]
        public readonly string VisualStudioProjectName;

        [MessageField(FIELD_INCLUDE_PATH)]
        public readonly string IncludePathSymbols;

        /// <summary>
        /// Kept as raw text; unlike CreateProjectMessage, nothing here maps it to RhapsodyLanguage.
        /// </summary>
        [MessageField(FIELD_LANGUAGE)]
        public readonly string Language;

        [MessageField(FIELD_RHP_PROJECT_NAME)]
        public readonly string RhapsodyProjectName;

        [MessageField(FIELD_COMPONENT_NAME)]
        public readonly string ComponentName;

        [MessageField(FIELD_CONFIG_NAME)]
        public readonly string ConfigName;

        [MessageField(FIELD_BUILD_COMMAND)]
        public readonly string BuildCommand;

        [MessageField(FIELD_BUILD_ARGUMENTS)]
        public readonly string BuildArguments;

        [MessageField(FIELD_ADDITIONAL_PATH)]
        public readonly string AdditionalPath;

        [MessageField(FIELD_COMPILER_FLAGS)]
        public readonly string CompilerFlags;

        [MessageField(FIELD_LINKER_FLAGS)]
        public readonly string LinkerFlags;

        [MessageField(FIELD_PREP_DEF_SYMBOLS)]
        public readonly string PrepDefSymbols;

        [MessageField(FIELD_INCLUDE_DIRECTORIES)]
        public readonly string IncludeDirectories;

        [MessageField(FIELD_LIBRARIES)]
        public readonly string Libraries;

        [MessageField(FIELD_USER_VARIABLES)]
        public readonly string UserVariables;

        [MessageField(FIELD_LINK_COMMAND)]
        public readonly string LinkCommand;

        [MessageField(FIELD_SOURCE_PATH)]
        public readonly string SourcePath;

        [MessageField(FIELD_PATH)]
        public readonly string Path;

        /// <summary>
        /// Held as one unsplit string; no splitting into separate ids happens in this class.
        /// </summary>
        [MessageField(FIELD_DEPENDED_CONFIGS_ID)]
        public readonly string DependedConfigsIDs;

        /// <summary>
        /// Whether this is empty, null or any text other than "true", UpdateBuildSettings stays
        /// false.
        /// </summary>
        [MessageField(FIELD_UPDATE_BUILD_SETTINGS)]
        readonly string UpdateBuildSettingsRaw = string.Empty;

        public bool UpdateBuildSettings
        {
            get;
            private set;
        }

        bool IRhapsodyMessage.Validate()
        {
            // Case-insensitive whole-string comparison: "true" or "TRUE" sets the flag, while "1",
            // "yes" or " true" with a leading space do not. The property is only ever set to true
            // here, so it otherwise keeps its default of false.
            if (string.Compare(UpdateBuildSettingsRaw, "true", true) == 0)
            {
                UpdateBuildSettings = true;
            }

            // Returns true regardless of content, so missing or odd build settings never fail
            // validation.
            return true;
        }
    }
}

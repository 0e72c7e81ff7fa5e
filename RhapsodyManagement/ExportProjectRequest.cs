namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    /// <summary>
    /// The sources and build settings of a C or C++ project to reverse engineer into a
    /// configuration.
    /// </summary>
    public class ExportCppProjectRequest
    {
        public readonly string ConfigurationGuid;
        public readonly string[] Files;
        public readonly string[] AdditionalIncludeDirectories;
        public readonly string[] PreprocessorDefinitions;
        public readonly string[] UndefinePreprocessorDefinitions;
        public readonly string EntryPoint;
        public readonly string PrecompiledHeaderInclude;
        public readonly bool HasEntryPoint;

        public ExportCppProjectRequest(string configurationGuid, string[] files, string[] additionalIncludeDirectories,
            string[] preprocessorDefinitions, string[] undefinePreprocessorDefinitions, string entryPoint,
            string precompiledHeaderInclude, bool hasEntryPoint)
        {
            ConfigurationGuid = configurationGuid;
            Files = files;
            AdditionalIncludeDirectories = additionalIncludeDirectories;
            PreprocessorDefinitions = preprocessorDefinitions;
            UndefinePreprocessorDefinitions = undefinePreprocessorDefinitions;
            EntryPoint = entryPoint;
            PrecompiledHeaderInclude = precompiledHeaderInclude;
            HasEntryPoint = hasEntryPoint;
        }
    }

    /// <summary>
    /// A C# project is reverse engineered from its project file.
    /// </summary>
    public class ExportCSharpProjectRequest
    {
        public readonly string ConfigurationGuid;
        public readonly string ProjectFile;

        public ExportCSharpProjectRequest(string configurationGuid, string projectFile)
        {
            ConfigurationGuid = configurationGuid;
            ProjectFile = projectFile;
        }
    }

    /// <summary>
    /// The project the IDE created on the model's request, sent back to the model.
    /// </summary>
    public class CreateVisualStudioProjectResponse
    {
        public readonly string ProjectPath;
        public readonly string Workspace;
        public readonly string ProjectName;
        public readonly string ComponentID;
        public readonly string ConfigurationID;

        public CreateVisualStudioProjectResponse(string projectPath, string workspace, string projectName, string componentID, string configurationID)
        {
            ProjectPath = projectPath;
            Workspace = workspace;
            ProjectName = projectName;
            ComponentID = componentID;
            ConfigurationID = configurationID;
        }
    }
}

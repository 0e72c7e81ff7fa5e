namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    /// <summary>
    /// What the IDE tells the model when a project is connected to a configuration.
    /// </summary>
    public abstract class ConnectionRequest
    {
        public readonly string ProjectName;
        public readonly string SolutionFileName;
        public readonly string ProjectDirectory;
        public readonly bool Project64Bit;
        public readonly string VisualStudioVersion;
        /// <summary>
        /// Runs the conversion of the active configuration to an IDE configuration first.
        /// </summary>
        public readonly bool ConvertConfigToVisualStudio;
        public readonly bool ShowTabConfiguration;
        /// <summary>
        /// Sets the configuration's directory to the project directory.
        /// </summary>
        public readonly bool UpdateConfigDirectory;

        protected ConnectionRequest(string projectName, string solutionFileName, string projectDirectory, bool project64Bit,
            string visualStudioVersion, bool convertConfigToVisualStudio, bool showTabConfiguration, bool updateConfigDirectory)
        {
            ProjectName = projectName;
            SolutionFileName = solutionFileName;
            ProjectDirectory = projectDirectory;
            Project64Bit = project64Bit;
            VisualStudioVersion = visualStudioVersion;
            ConvertConfigToVisualStudio = convertConfigToVisualStudio;
            ShowTabConfiguration = showTabConfiguration;
            UpdateConfigDirectory = updateConfigDirectory;
        }
    }

    public class CorCppConnectionRequest : ConnectionRequest
    {
        public readonly string EntryPoint;
        public readonly string PrecompiledHeaderInclude;
        /// <summary>
        /// The project brings its own entry point, so the model generates no main.
        /// </summary>
        public readonly bool GenerationSchemeNone;

        public CorCppConnectionRequest(string projectName, string solutionFileName, string projectDirectory, bool project64Bit,
            string entryPoint, string precompiledHeaderInclude, bool generationSchemeNone, string visualStudioVersion,
            bool convertConfigToVisualStudio, bool showTabConfiguration, bool updateConfigDirectory)
            : base(projectName, solutionFileName, projectDirectory, project64Bit, visualStudioVersion,
                  convertConfigToVisualStudio, showTabConfiguration, updateConfigDirectory)
        {
            EntryPoint = entryPoint;
            PrecompiledHeaderInclude = precompiledHeaderInclude;
            GenerationSchemeNone = generationSchemeNone;
        }
    }

    public class CSharpConnectionRequest : ConnectionRequest
    {
        public CSharpConnectionRequest(string projectName, string solutionFileName, string projectDirectory, bool project64Bit,
            string visualStudioVersion, bool convertConfigToVisualStudio, bool showTabConfiguration, bool updateConfigDirectory)
            : base(projectName, solutionFileName, projectDirectory, project64Bit, visualStudioVersion,
                  convertConfigToVisualStudio, showTabConfiguration, updateConfigDirectory)
        {
        }
    }

    /// <summary>
    /// The connected configuration, and the model path relative to the project directory where
    /// possible.
    /// </summary>
    public class ConnectionResponse
    {
        public string ConfigurationGuid;
        public string ConfigurationFullName;
        public string RelativeOrAbsoluteModelPath;
    }
}

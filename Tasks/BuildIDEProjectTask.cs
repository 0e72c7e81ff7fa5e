/*
 * Task that builds, in Visual Studio, the project connected to a given Rhapsody configuration. It
 * translates Rhapsody's build type into the matching Visual Studio build type, looks the project
 * up by configuration GUID, and logs an error instead of building when no project is connected to
 * that configuration.
 */
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
    class BuildIDEProjectTask : TaskBase
    {
        private readonly BuildMessage message;

        public BuildIDEProjectTask(IVisualStudioManager visualStudio, BuildMessage message)
            : base(visualStudio)
        {
            this.message = message.ThrowIfNull("message", "BuildIDEProjectTask");
        }
        /// <summary>
        /// Unknown build types map to Unknown instead of throwing.
        /// </summary>
        private VisualStudioBuildType ToVisualStudio(RhapsodyBuildType buildType)
        {
            switch (buildType)
            {
                case RhapsodyBuildType.Clean:
                    return VisualStudioBuildType.Clean;
                case RhapsodyBuildType.Full:
                    return VisualStudioBuildType.Full;
                case RhapsodyBuildType.Incremental:
                    return VisualStudioBuildType.Incremental;
                default:
                    return VisualStudioBuildType.Unknown;
            }

        }
        /// <summary>
        /// The project is found through the configuration GUID that the project records when
        /// connected. The build type is mapped one to one for Clean, Full and Incremental.
        /// </summary>
        protected override void doExecute()
        {
            var project = visualStudio.GetProjectByRhapsodyConfigurationGuid(message.ConfigGUID);

            if (project != null)
            {
                // An unrecognized Rhapsody build type is still passed on, as
                // VisualStudioBuildType.Unknown, and how that case is handled is left to the Build
                // call.
                visualStudio.Build(ToVisualStudio(message.BuildType), project);
            }
            else
            {
                visualStudio.Logger.Error($"Failed to build Rhapsody configuration '{message.ConfigGUID}'. No project connected to this configuration was found.");
            }
        }
    }    
} 

using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
    /// <summary>
    /// Builds the project connected to the Rhapsody configuration named in the message.
    /// </summary>
    class BuildIDEProjectTask : TaskBase
    {
        private readonly BuildMessage message;

        public BuildIDEProjectTask(IVisualStudioManager visualStudio, BuildMessage message)
            : base(visualStudio)
        {
            this.message = message.ThrowIfNull("message", "BuildIDEProjectTask");
        }
        /// <summary>
        /// Unknown build types map to UNDEFINED instead of throwing.
        /// </summary>
        private VisualStudioBuildType ToVisualStudio(RhapsodyBuildType buildType)
        {
            switch (buildType)
            {
                case RhapsodyBuildType.BUILD_ONLY:
                    return VisualStudioBuildType.BUILD_PROJECT_ONLY;
                case RhapsodyBuildType.BUILD:
                    return VisualStudioBuildType.BUILD_PROJECT;
                case RhapsodyBuildType.REBUILD:
                    return VisualStudioBuildType.REBUILD_PROJECT;
                default:
                    return VisualStudioBuildType.UNDEFINED;
            }

        }
        protected override void doExecute()
        {
            // The project is found by configuration GUID; if none is connected, an error is logged
            // and nothing is built.
            var project = visualStudio.GetProjectByRhapsodyConfigurationGuid(message.ConfigGUID);

            if (project != null)
            {
                visualStudio.Build(ToVisualStudio(message.BuildType), project);
            }
            else
            {
                visualStudio.Logger.Error($"Failed to build Rhapsody configuration '{message.ConfigGUID}'. No project connected to this configuration was found.");
            }
        }
    }    
} 

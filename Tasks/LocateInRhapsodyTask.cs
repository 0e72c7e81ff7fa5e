/*
 * Sends a file and line from a Visual Studio project to the Rhapsody instance connected to that
 * project so it can locate the matching element, then brings that instance's window to the front.
 * The project is found by name and its configuration GUID is resolved through the factory. Each
 * failed step logs a Warning, except an empty GUID on a connected project, which ends the task
 * silently.
 */
namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
    using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
    using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

    internal class LocateInRhapsodyTask : TaskBase
    {
        #region members

        private readonly string projectName;
        private readonly string fileFullName;
        private readonly int lineNumber;

        private readonly IRhapsodyFactory rhapsodyFactory;
        private readonly IRhapsodyExtensionForTasks ext;

        #endregion

        #region constructor

        public LocateInRhapsodyTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, string projectName, string fileFullName, int lineNumber, IRhapsodyExtensionForTasks ext) 
        : base(visualStudio)
        {
            // No argument is checked here; a null factory only surfaces when doExecute reaches
            // FindByConfig.
            this.rhapsodyFactory = rhapsodyFactory;
            this.projectName = projectName;
            this.fileFullName = fileFullName;
            this.lineNumber = lineNumber;
            this.ext = ext;
        }

        #endregion

        #region TaskBase implementation

        protected override void doExecute()
        {
            IProject p = visualStudio.GetProjectByName(projectName);
            if(!(p is null))
            {
                if (p.IsConnectedToRhapsody())
                {
                    string config_guid = p.GetConnectedConfigGuid();
                    // An empty GUID skips both the locate call and any log entry.
                    if (Utils.NotEmpty(config_guid))
                    {
                        IRhapsodyInstance ri = rhapsodyFactory.FindByConfig(config_guid);
                        if (!(ri is null))
                        {
                            // Locating runs before bringing the window forward, and both calls go
                            // to the same instance.
                            ri.LocateInRhapsody(fileFullName, lineNumber);
                            ri.BringRhapsodyToFront();
                        }
                        else
                        {
                            this.visualStudio.Logger.Warning(string.Format("Locate in Rhapsody failed for the file '{0}'. The corresponding Rhapsody configuration was not found or the Rhapsody instance is not longer available.", this.fileFullName));
                        }
                    }
                }
                else
                {
                    visualStudio.Logger.Warning(string.Format("Locate in Rhapsody failed. The project '{0}' is not connected to a Rhapsody model.", projectName));
                }
            }            
            else
            {
                visualStudio.Logger.Warning(string.Format("Locate in Rhapsody failed. The project '{0}' was not found.", projectName));
            }

        }

        #endregion
    }
}

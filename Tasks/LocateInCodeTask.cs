/*
 * Handles a locate request from Rhapsody. It finds the instance by id, maps that instance's active
 * configuration to the Visual Studio project connected to it, and opens the message's file at its
 * line in that project. Visual Studio is brought to the front whether or not a project was found.
 * An instance that no longer exists only writes a Trace entry.
 */
using System;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
    using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
    using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
    using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;

    internal class LocateInCodeTask : TaskBase
    {
        #region members

        private readonly IRhapsodyFactory rhapsodyFactory;
        private readonly string rhapsodyId;
        private readonly LocateMessage message;
        private const string me = "LocateInCodeTask";
        #endregion

        #region constructor

        public LocateInCodeTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, string rhapsodyId, LocateMessage message)
        : base(visualStudio)
        {
            // Constructor checks reject a null factory or message and an empty instance id before
            // the task can run.
            this.rhapsodyFactory = Utils.ThrowIfNull(rhapsodyFactory, "rhapsodyFactory", me);
            this.rhapsodyId = Utils.ThrowIfEmpty(rhapsodyId, "rhapsodyId", me);
            this.message = Utils.ThrowIfNull(message, "message", me);
        }

        #endregion

        #region TaskBase implementation

        protected override void doExecute()
        {
            IRhapsodyInstance ri = rhapsodyFactory.FindById(rhapsodyId);
            if(!(ri is null))
            {
                string config_guid = ri.ActiveConfigurationGuid;
                IProject p = visualStudio.GetProjectByRhapsodyConfigurationGuid(config_guid);
                if (!(p is null))
                {
                    // The path is lower-cased and forward slashes become backslashes before
                    // ShowDocument; for example C:/Src/A.cpp becomes c:\src\a.cpp.
                    string file = message.FilePath.ToLower();
                    file = file.Replace("/", @"\");
                    p.ShowDocument(file, message.LineNumber);
                }
                else
                {
                    visualStudio.Logger.Info("Locate in code failed, no Visual Studio project is connected to the active Rhapsody configuration.");
                }
                // The returned value is neither awaited nor checked; the method returns right
                // after starting it.
                visualStudio.BringToFrontAsync();
                return;
            }

            visualStudio.Logger.Trace("Locate in code failed, the Rhapsody instance is no longer available.");

            return;
        }

        #endregion
    }
}

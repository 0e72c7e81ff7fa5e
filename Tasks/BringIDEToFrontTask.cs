/*
 * Task that answers a Rhapsody request to bring Visual Studio to the front and, when possible,
 * ties a project to the Rhapsody model. After raising the IDE, it looks up the Rhapsody instance
 * by id and reads its active configuration. It asks that configuration which solution is attached
 * to it and opens the solution if none is loaded. When the open solution matches, it finds the
 * requested project, and if that project is not yet connected it asks the user and calls the
 * supplied connectProject callback with the user's choice. Each lookup that fails ends the task
 * with a logged warning instead of an exception.
 */
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using System;
using System.IO;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
    class BringIDEToFrontTask : TaskBase
    {
        private readonly BringToFrontMessage message;
        private readonly IRhapsodyFactory rhapsodyFactory;
        private readonly string rhapsodyId;
        private readonly IRhapsodyExtensionForTasks ext;
        /// <summary>
        /// Callback that does the connecting. The bool argument carries the ignore-behavior-errors
        /// choice returned by the connect dialog.
        /// </summary>
        private readonly Action<IProject, IRhapsodyConfiguration, /*ignoreBehaviorErrors*/bool> connectProject;
        private const string me = "BringIDEToFrontTask";
        public BringIDEToFrontTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, string rhapsodyId, BringToFrontMessage message, IRhapsodyExtensionForTasks ext, Action<IProject, IRhapsodyConfiguration, bool> connectProject)
            :base(visualStudio)
        {
            // Checked by hand rather than with ThrowIfNull, which is called as an extension method
            // on the value. The ext argument is stored without any check and may be null.
            if (connectProject == null)
                throw new ArgumentNullException("connectProject", me);

            this.message = message.ThrowIfNull("message", me);
            this.rhapsodyFactory = rhapsodyFactory.ThrowIfNull("rhapsodyFactory", me);
            this.rhapsodyId = rhapsodyId.ThrowIfEmpty("rhapsodyId", me);
            this.ext = ext;
            this.connectProject = connectProject;
        }

        /// <summary>
        /// The IDE is brought forward first and unconditionally. Every further step needs a project
        /// path in the message, and each failed lookup along the way logs a warning and stops.
        /// </summary>
        protected override void doExecute()
        {
            visualStudio.BringToFrontAsync();
            if (message.ProjectPath.NotEmpty())
            {
                var rhpService = rhapsodyFactory.FindById(rhapsodyId);
                if (rhpService != null)
                {
                    var rhpConfig = rhpService.ActiveConfiguration;
                    if (rhpConfig != null)
                    {
                        // A Rhapsody configuration has one VS solution connected (attached tag).

                        string solutionPath, projectPath;
                        // The solution and project paths come from the configuration's attached
                        // tag. An empty solution path skips opening a solution, and a warning is
                        // logged.
                        rhpService.GetConnectedVisualStudioProject(rhpConfig, out solutionPath, out projectPath);

                        // A solution is opened only when none is loaded. If a different solution
                        // is already open, it stays open, the comparison below fails, and the
                        // project step is skipped without a message.
                        if (solutionPath.NotEmpty())
                        {
                            // open solution if solution is current not loaded
                            if (!visualStudio.HasSolution())
                            {
                                if (File.Exists(solutionPath))
                                {
                                    visualStudio.Logger.Info($"Opening the solution: {solutionPath}");
                                    visualStudio.OpenSolution(solutionPath);
                                }
                                else
                                    visualStudio.Logger.Warning($"Failed to open the solution, can't find the file: {solutionPath}");
                            }
                        }
                        else
                            visualStudio.Logger.Warning("Failed to open a solution. The active rhapsody configuration does not have the 'IDESolution' tag set.");

                        // find solution matching rhapsody configuration (attached tag)
                        if (solutionPath.CompareCaseInsensitive(visualStudio.GetSolutionFileName()))
                        {
                            // find target project
                            if (message.ProjectPath.NotEmpty())
                            {
                                var prj = visualStudio.GetProjectByPath(message.ProjectPath);
                                if (prj != null)
                                {
                                    // The dialog is shown only for projects that are not yet
                                    // connected, because of the short-circuit and. The
                                    // ignoreBehaviorErrors flag it returns goes straight to
                                    // connectProject. If the user declines, nothing happens.
                                    var config = rhpService.ActiveConfiguration;
                                    // can we connect the project to rhapsody configuration?
                                    if (!prj.IsConnectedToRhapsody() &&
                                        visualStudio.ShowConnectDialog(
                                            string.Format("The project '{0}' is not connected to Rhapsody model. Would you like to connect it to the Rhapsody configuration '{1}'?", prj.Name, config.FullName), out bool ignoreBehaviorErrors))
                                    {
                                        // finally connect project to rhapsody configuration
                                        connectProject(prj, config, ignoreBehaviorErrors);
                                    }
                                }
                                else
                                    visualStudio.Logger.Warning(string.Format("Bringing IDE to front failed, the project '{0}' was not found in the solution '{1}'.", message.ProjectPath, solutionPath));
                            }
                            else
                                visualStudio.Logger.Warning(string.Format("Bringing IDE to front failed, the project path is missing."));
                        }
                    }
                    else
                        visualStudio.Logger.Warning("Bringing IDE to front failed, no active Rhapsody configuration was found.");
                }
                else
                    visualStudio.Logger.Warning("Bringing IDE to front failed, the corresponding rhapsody instance is no longer available.");
            }
        }
    }
}

/*
 * Follows a project rename: when the active project has the old name, the active name becomes the
 * new one and the selected configuration is reset.
 */
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	internal class RenameActiveProjectTask : TaskBase
	{
		private readonly IRhapsodyExtensionForTasks ext;
		private readonly string ProjectName;
		private readonly string OldProjectName;

		public RenameActiveProjectTask(IVisualStudioManager visualStudio, IRhapsodyExtensionForTasks ext, 
			string ProjectName, string OldProjectName)
			: base(visualStudio)
		{
			this.ext = ext;
			this.ProjectName = ProjectName;
			this.OldProjectName = OldProjectName;
		}

		protected override void doExecute()
		{
			if (ext.ActiveProject != OldProjectName)
			{
				return;
			}
			ext.ActiveProject = ProjectName;
			// Setting null drops the configuration chosen under the old name, so one must be set
			// again.
			ext.RhapsodyConfiguration = null;
		}
	}
}

/*
 * Clears the shared active project, but only when it still names the given project, so a different
 * active project is left untouched.
 */
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	internal class ClearActiveProjectTask : TaskBase
	{
		private readonly IRhapsodyExtensionForTasks ext;
		private readonly string ProjectName;

		public ClearActiveProjectTask(IVisualStudioManager visualStudio, 
			IRhapsodyExtensionForTasks ext, string ProjectName)
			: base(visualStudio)
		{
			this.ext = ext;
			this.ProjectName = ProjectName;
		}

		protected override void doExecute()
		{
			// Ordinal, case-sensitive match; the selected configuration is left as it is.
			if (ext.ActiveProject == ProjectName)
			{
				ext.ActiveProject = string.Empty;
			}
		}
	}
}

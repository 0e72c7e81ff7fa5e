/*
 * Makes the given project name the shared active project, replacing any previous one.
 */
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	internal class SetAsActiveProjectTask : TaskBase
	{
		private readonly IRhapsodyExtensionForTasks ext;
		private readonly string ProjectName;

		private const string me = "SetDefaultActiveProjectTask";

		public SetAsActiveProjectTask(IVisualStudioManager visualStudio, IRhapsodyExtensionForTasks ext, string ProjectName)
			: base(visualStudio)
		{
			this.ext = Utils.ThrowIfNull(ext, nameof(ext), me);
			this.ProjectName = ProjectName;
		}

		protected override void doExecute()
		{
			// The name is not validated; an empty one counts as no active project for the other
			// tasks.
			ext.ActiveProject = ProjectName;
		}
	}
}

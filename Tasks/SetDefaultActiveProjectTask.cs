/*
 * Picks an active project only when none is set, preferring the first project connected to
 * Rhapsody and otherwise the first project GetProjects returns.
 */
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using System.Linq;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	internal class SetDefaultActiveProjectTask : TaskBase
	{
		private readonly IRhapsodyExtensionForTasks ext;

		private const string me = "SetDefaultActiveProjectTask";

		public SetDefaultActiveProjectTask(IVisualStudioManager visualStudio, IRhapsodyExtensionForTasks ext)
			: base(visualStudio)
		{
			this.ext = Utils.ThrowIfNull(ext, nameof(ext), me);
		}

		protected override void doExecute()
		{
			if (Utils.IsEmpty(ext.ActiveProject))
			{
				var projects = visualStudio.GetProjects();

				IProject prj = projects.FirstOrDefault(x => x.IsConnectedToRhapsody()) ?? 
					projects.FirstOrDefault();
				// ActiveProject is checked again after the project query, so a name set meanwhile
				// is kept rather than overwritten.
				if (prj != null && Utils.IsEmpty(ext.ActiveProject))
				{
					ext.ActiveProject = prj.Name;
				}
			}
		}
	}
}

/*
 * Stores the given configuration as the shared Rhapsody configuration, replacing whatever was
 * selected.
 */
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	internal class SetRhapsodyConfigurationTask : TaskBase
	{
		private readonly IRhapsodyExtensionForTasks ext;
		private readonly Config config;

		private const string me = "SetDefaultActiveProjectTask";

		public SetRhapsodyConfigurationTask(IVisualStudioManager visualStudio, IRhapsodyExtensionForTasks ext, Config config)
			: base(visualStudio)
		{
			this.ext = Utils.ThrowIfNull(ext, nameof(ext), me);
			this.config = config;
		}

		protected override void doExecute()
		{
			// The value is not checked, so passing null clears the selection, as
			// RenameActiveProjectTask also does.
			ext.RhapsodyConfiguration = config;
		}
	}
}

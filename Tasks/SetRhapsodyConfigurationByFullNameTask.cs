/*
 * Selects a Rhapsody configuration by its full name: the instance is looked up by id, its
 * configurations are searched for the first exact, case-sensitive name match, and the result is
 * wrapped in a new Config and stored as the shared configuration.
 */
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using System.Linq;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	internal class SetRhapsodyConfigurationByFullNameTask : TaskBase
	{
		private readonly string rhapsodyId;
		private readonly IRhapsodyFactory rhapsodyFactory;
		private readonly IRhapsodyExtensionForTasks ext;
		private readonly string configFullName;

		private const string me = "SetRhapsodyConfigurationByFullNameTask";

		public SetRhapsodyConfigurationByFullNameTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, string rhapsodyId, IRhapsodyExtensionForTasks ext, string configFullName)
			: base(visualStudio)
		{
			this.rhapsodyId = rhapsodyId;
			this.rhapsodyFactory = Utils.ThrowIfNull(rhapsodyFactory, nameof(rhapsodyFactory), me);
			this.ext = Utils.ThrowIfNull(ext, nameof(ext), me);
			this.configFullName = configFullName;
		}

		protected override void doExecute()
		{
			IRhapsodyInstance inst = rhapsodyFactory.FindById(rhapsodyId);
			if (inst != null)
			{
				// With duplicate full names, the first in GetConfigurations order wins.
				var config = inst.GetConfigurations().FirstOrDefault(x => x.FullName == configFullName);
				if (config != null)
				{
					ext.RhapsodyConfiguration = new Config(config);
				}
				else
				{
					// Both failure paths only log an error, so the previously selected
					// configuration stays in place.
					visualStudio.Logger.Error($"Unable to set configuration, the configuration '{configFullName}' " +
						$"was not found.");
				}
			}
			else
			{
				visualStudio.Logger.Error($"Unable to set configuration, the rhapsody instance {rhapsodyId} is " +
					"no loger available.");
			}
		}
	}
}

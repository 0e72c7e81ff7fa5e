/*
 * Saves the dirty documents tied to one Rhapsody configuration when an instance asks, provided
 * that instance still exists and has roundtrip enabled.
 */
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	internal class SaveAllInIDETask : TaskBase
	{
		private readonly SaveAllMessage message;
		private readonly IRhapsodyFactory rhapsodyFactory;
		private readonly string rhapsodyId;

		private const string me = "SaveAllInIDETask";

		public SaveAllInIDETask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, string rhapsodyId,
			SaveAllMessage message)
			: base(visualStudio)
		{
			this.message = Utils.ThrowIfNull(message, nameof(message), me);
			this.rhapsodyFactory = Utils.ThrowIfNull(rhapsodyFactory, nameof(rhapsodyFactory), me);
			this.rhapsodyId = Utils.ThrowIfEmpty(rhapsodyId, nameof(rhapsodyId), me);
		}

		protected override void doExecute()
		{
			if (Utils.NotEmpty(message.ConfigGUID))
			{
				IRhapsodyInstance inst = rhapsodyFactory.FindById(rhapsodyId);
				// A missing instance or disabled roundtrip ends the task silently, with nothing
				// logged or shown.
				if (inst != null && inst.IsRoundtripEnabled)
				{
					// The out result of the save is discarded, so a failed save is not reported
					// here.
					visualStudio.SaveDirtyDocuments(new[] { message.ConfigGUID }, out _);
				}
			}
		}
	}
}

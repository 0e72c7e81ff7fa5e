/*
 * Base for all tasks: Execute runs the subclass's doExecute and turns any exception into a logged
 * error plus a shown message, so callers never see the failure.
 */
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using System;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	internal abstract class TaskBase
	{
		protected readonly IVisualStudioManager visualStudio;

		public TaskBase(IVisualStudioManager visualStudio)
		{
			this.visualStudio = Utils.ThrowIfNull(visualStudio, nameof(visualStudio), nameof(TaskBase));
		}

		public void Execute()
		{
			try
			{
				doExecute();
			}
			catch (Exception exc)
			{
				visualStudio.Logger?.Error(exc);
				visualStudio.ShowMessage(exc.Message);
			}
		}

		protected abstract void doExecute();
	}
}

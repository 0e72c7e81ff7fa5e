using System;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;

namespace IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement
{
	/// <summary>
	/// Runs the IDE event notifications one at a time, in order, on MessageHandler's worker thread,
	/// so that subscribers never run inside the IDE's own event. A failing notification is logged.
	/// </summary>
	class VisualStudioEventHandler : MessageHandler
	{
		public VisualStudioEventHandler(IVisualStudioLogger logger) : base(new Logger(logger))
		{
		}

		internal void AddEvent(Action action)
		{
			AddMessage(action);
		}

		/// <summary>
		/// Hands the worker's log calls to the IDE logger.
		/// </summary>
		private class Logger : IRhapsodyLogger
		{
			private readonly IVisualStudioLogger logger;

			public Logger(IVisualStudioLogger logger)
			{
				this.logger = logger;
			}

			public void Error(Exception exception) => logger.Error(exception);
			public void Error(string message) => logger.Error(message);
			public void Warning(string message) => logger.Warning(message);
			public void Info(string message) => logger.Info(message);
			public void Trace(string message) => logger.Trace(message);
		}
	}
}

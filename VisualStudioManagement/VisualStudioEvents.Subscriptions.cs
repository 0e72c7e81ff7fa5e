/*
 * Hooks the IDE's events to the handler methods, which are declared in the other part of this
 * partial class. The event source objects are kept in fields, because an EnvDTE event object that
 * is collected stops delivering its events. Dispose detaches exactly what the constructor attached
 * and then releases the window listener and the queue.
 */
namespace IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement
{
	/// <summary>
	/// Subscribes the handlers to the IDE's solution, document, window, project item and VC project
	/// engine events and to the main window's activation, and unsubscribes them on Dispose.
	/// </summary>
	partial class VisualStudioEvents
	{
		internal VisualStudioEvents(EnvDTE80.DTE2 app, VisualStudioManager manager, ProjectsCollection projects, IVisualStudioLogger logger)
		{
			this.manager = manager;
			this.projects = projects;
			this.logger = logger;
			// The queue exists before any subscription, so an event that arrives at once already
			// has somewhere to go.
			eventHandler = new VisualStudioEventHandler(logger);

			EnvDTE.Events events = app.Events;
			solutionEvents = events.SolutionEvents;
			solutionEvents.Opened += solutionEvents_Opened;
			solutionEvents.AfterClosing += solutionEvents_AfterClosing;
			solutionEvents.ProjectAdded += solutionEvents_ProjectAdded;
			solutionEvents.ProjectRemoved += solutionEvents_ProjectRemoved;
			solutionEvents.ProjectRenamed += solutionEvents_ProjectRenamed;

			// A null argument asks for the events of all documents; the same holds for windows
			// below.
			documentEvents = events.get_DocumentEvents(null);
			documentEvents.DocumentClosing += documentEvents_DocumentClosing;
			documentEvents.DocumentOpened += documentEvents_DocumentOpened;
			documentEvents.DocumentSaved += documentEvents_DocumentSaved;

			windowEvents = events.get_WindowEvents(null);
			windowEvents.WindowActivated += windowsEvents_WindowActivated;

			// ProjectItemsEvents is only available on Events2, not on the older Events interface.
			projectItemsEvents = ((EnvDTE80.Events2)events).ProjectItemsEvents;
			projectItemsEvents.ItemAdded += projectItemsEvents_ItemAdded;
			projectItemsEvents.ItemRemoved += projectItemsEvents_ItemRemoved;
			projectItemsEvents.ItemRenamed += projectItemsEvents_ItemRenamed;

			// The as cast gives null when the object is not a VCProjectEngineEvents. The
			// subscription is then skipped, and Dispose checks for null the same way.
			vsEngineEvents = events.GetObject("VCProjectEngineEventsObject") as Microsoft.VisualStudio.VCProjectEngine.VCProjectEngineEvents;
			if(vsEngineEvents != null)
				vsEngineEvents.ItemRenamed += VsEngineEvents_ItemRenamed;

			// Activation of the whole application is taken from the main window's messages,
			// through its handle.
			win = new NativeWindowListener(app.MainWindow.HWnd);
			win.OnActivated += win_OnActivated;
		}

		public void Dispose()
		{
			// The flag makes a second Dispose call do nothing, so no handler is removed twice.
			if(!disposed)
			{
				disposed = true;
				solutionEvents.Opened -= solutionEvents_Opened;
				solutionEvents.AfterClosing -= solutionEvents_AfterClosing;
				solutionEvents.ProjectAdded -= solutionEvents_ProjectAdded;
				solutionEvents.ProjectRemoved -= solutionEvents_ProjectRemoved;
				solutionEvents.ProjectRenamed -= solutionEvents_ProjectRenamed;
				documentEvents.DocumentClosing -= documentEvents_DocumentClosing;
				documentEvents.DocumentOpened -= documentEvents_DocumentOpened;
				documentEvents.DocumentSaved -= documentEvents_DocumentSaved;
				windowEvents.WindowActivated -= windowsEvents_WindowActivated;
				projectItemsEvents.ItemAdded -= projectItemsEvents_ItemAdded;
				projectItemsEvents.ItemRemoved -= projectItemsEvents_ItemRemoved;
				projectItemsEvents.ItemRenamed -= projectItemsEvents_ItemRenamed;
				if(vsEngineEvents != null)
					vsEngineEvents.ItemRenamed -= VsEngineEvents_ItemRenamed;
				win.OnActivated -= win_OnActivated;
				// The handle is released only after the handler is detached.
				win.Dispose();
				eventHandler.Dispose();
			}
		}
	}
}

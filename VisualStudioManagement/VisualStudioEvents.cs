/*
 * Subscribes to Visual Studio document, window, project-item, solution and project-engine
 * notifications and re-raises them as the extension's own events with IDocument and IProject
 * arguments. Each handler hands a lambda to eventHandler.AddEvent, so subscribers run later rather
 * than inside the IDE callback. Solution and project handlers refresh the shared projects
 * collection right away, before queuing, so deferred lookups through projects.getProject see the
 * current project set. Most document lookups happen inside the deferred lambda, and items that do
 * not map to a known project raise nothing.
 */
using System;
using System.IO;

namespace IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement
{
	partial class VisualStudioEvents : IVisualStudioEvents, IDisposable
	{
		VisualStudioEventHandler eventHandler;
		NativeWindowListener win;
		EnvDTE.DocumentEvents documentEvents;
		EnvDTE.WindowEvents windowEvents;
		EnvDTE.ProjectItemsEvents projectItemsEvents;
		EnvDTE.SolutionEvents solutionEvents;
		Microsoft.VisualStudio.VCProjectEngine.VCProjectEngineEvents vsEngineEvents;
		VisualStudioManager manager;
		bool disposed = false;

		ProjectsCollection projects;
		IVisualStudioLogger logger;

		public event DocumentAction DocumentSaved;
		public event DocumentAction DocumentOpened;
		public event DocumentClosingAction DocumentClosing;
		public event DocumentAction DocumentAdded;
		public event DocumentAction DocumentRemoved;
		public event DocumentRenamedAction DocumentRenamed;
		public event Action ApplicationActivated;
		public event DocumentAction WindowActivated;
		public event Action SolutionClosed;
		public event Action SolutionOpened;
		public event ProjectRenamedAction ProjectRenamed;
		public event ProjectAction ProjectRemoved;
		public event ProjectAction ProjectAdded;

		/// <summary>
		/// Only renames of VC project objects refresh the projects collection, and this handler
		/// raises no event.
		/// </summary>
		void VsEngineEvents_ItemRenamed(object Item, object ItemParent, string OldName)
		{
			if(Item is Microsoft.VisualStudio.VCProjectEngine.VCProject)
				projects.Refresh();
		}

		/// <summary>
		/// FullName and Saved are read while the document is still open, before the deferred call
		/// runs after the close; a null document is dropped here rather than queued.
		/// </summary>
		void documentEvents_DocumentClosing(EnvDTE.Document document)
		{
			if(document != null)
			{
				string fullName = document.FullName;
				bool saved = document.Saved;
				eventHandler.AddEvent(() =>
				{
					try
					{
						// Only this event's subscribers are guarded: an exception is logged by its
						// message and not rethrown.
						if(DocumentClosing != null)
							DocumentClosing(fullName, saved);
					}
					catch(Exception ex)
					{
						logger.Trace("Failed to invoke DocumentClosing event, due to the exception: " + ex.Message);
					}
				});
			}
		}

		void solutionEvents_Opened()
		{
			// Refreshed before queuing so SolutionOpened subscribers see the newly loaded
			// projects.
			projects.Refresh();

			eventHandler.AddEvent(() =>
			{
				if(SolutionOpened != null)
					SolutionOpened();
			});
		}


		void solutionEvents_ProjectRenamed(EnvDTE.Project Project, string OldName)
		{
			projects.Refresh();

			// OldName is reduced to a bare name, e.g. "C:\a\Old.vcxproj" gives "Old".
			eventHandler.AddEvent(() =>
			{
				if(ProjectRenamed != null)
					ProjectRenamed(new VisualStudioProject(manager, Project), Path.GetFileNameWithoutExtension(OldName));
			});
		}

		void solutionEvents_ProjectRemoved(EnvDTE.Project Project)
		{
			projects.Refresh();

			eventHandler.AddEvent(() =>
			{
				if(ProjectRemoved != null)
					ProjectRemoved(new VisualStudioProject(manager, Project));
			});
		}

		void solutionEvents_ProjectAdded(EnvDTE.Project project)
		{
			// The wrapper is built once and shared by the manager's callback and the ProjectAdded
			// subscribers. manager.ProjectAdded runs now, and its returned callback, which may be
			// null, runs deferred before the subscribers.
			VisualStudioProject proj = new VisualStudioProject(manager, project);
			Action callback = manager.ProjectAdded(proj);

			eventHandler.AddEvent(() =>
			{
				if (callback != null)
					callback();

				if (ProjectAdded != null)
					ProjectAdded(proj);
			});
		}

		void solutionEvents_AfterClosing()
		{
			// Refreshed before queuing, as in the other solution handlers.
			projects.Refresh();

			eventHandler.AddEvent(() =>
			{
				if(SolutionClosed != null)
					SolutionClosed();
			});
		}

		void win_OnActivated()
		{
			eventHandler.AddEvent(() =>
			{
				if(ApplicationActivated != null)
					ApplicationActivated();
			});
		}

		void projectItemsEvents_ItemRenamed(EnvDTE.ProjectItem projectItem, string OldName)
		{
			eventHandler.AddEvent(() =>
			{
				// The document is resolved when the deferred call runs, not when the item event
				// fired. Non-C/C++ files and items outside a known project yield null, and then
				// nothing is raised.
				IDocument document = getDocument(projectItem);

				if(document != null)
				{
					if(DocumentRenamed != null)
					{
						DocumentRenamed(document, OldName);
					}
				}
			});
		}

		void projectItemsEvents_ItemRemoved(EnvDTE.ProjectItem projectItem)
		{
			eventHandler.AddEvent(() =>
			{
				IDocument document = getDocument(projectItem);
				if(document != null)
				{
					if(DocumentRemoved != null)
					{
						DocumentRemoved(document);
					}
				}
			});
		}

		void projectItemsEvents_ItemAdded(EnvDTE.ProjectItem projectItem)
		{
			eventHandler.AddEvent(() =>
			{
				IDocument document = getDocument(projectItem);
				if(document != null)
				{
					if(DocumentAdded != null)
					{
						DocumentAdded(document);
					}
				}
			});
		}

		void windowsEvents_WindowActivated(EnvDTE.Window GotFocus, EnvDTE.Window LostFocus)
		{
			eventHandler.AddEvent(() =>
			{
				// A null GotFocus, or a window with no Document, raises nothing.
				EnvDTE.Document document = GotFocus != null ? GotFocus.Document : null;
				if(document != null)
				{
					IDocument doc = getDocument(document);
					if(doc != null)
					{
						if(WindowActivated != null)
						{
							WindowActivated(doc);
						}
					}
				}
			});
		}

		void documentEvents_DocumentOpened(EnvDTE.Document document)
		{
			eventHandler.AddEvent(() =>
			{
				IDocument doc = getDocument(document);
				if(doc != null)
				{
					if(DocumentOpened != null)
					{
						DocumentOpened(doc);
					}
				}
			});

		}

		void documentEvents_DocumentSaved(EnvDTE.Document document)
		{
			eventHandler.AddEvent(() =>
			{
				IDocument doc = getDocument(document);
				if(doc != null)
				{
					if(DocumentSaved != null)
					{
						DocumentSaved(doc);
					}
				}
			});
		}

		IDocument getDocument(EnvDTE.ProjectItem projectItem)
		{
			// Only the first file name is used: get_FileNames is one-based, so index 1 is the
			// item's first file. A C/C++ check on that path decides whether a result is returned.
			if(projectItem != null)
				if(projectItem.FileCount > 0)
					if(projectItem.ContainingProject != null)
					{
						string fullPath = projectItem.get_FileNames(1);
						VisualStudioProject project = projects.getProject(projectItem.ContainingProject);

						if(project != null && project.IsCorCppFile(fullPath))
							return new VisualStudioFile(fullPath, project);
					}
			return null;
		}

		IDocument getDocument(EnvDTE.Document document)
		{
			// Unlike the project-item overload, this makes no file-type check, so any document in
			// a known project is wrapped.
			if(document != null && document.ProjectItem != null && document.ProjectItem.ContainingProject != null)
			{
				VisualStudioProject project = projects.getProject(document.ProjectItem.ContainingProject);
				if(project != null)
				{
					return new VisualStudioDocument(document, project);
				}
			}
			return null;
		}
	}
}

/*
 * Connects two event sources: Visual Studio IDE events from visualStudio.Events, and requests and
 * notifications raised by the Rhapsody factory. The constructor subscribes one handler per event,
 * and Dispose detaches the same set, so every event hooked up in one place must be unhooked in the
 * other. Most handlers do little themselves: they wrap the event arguments, the sending instance's
 * Id and the shared collaborators into a task object and hand it to the shared taskRunner. A few
 * call the extension or the IDE manager directly. Reconnecting and bringing the IDE to the front
 * pass callbacks that queue a follow-up connect task, so connecting happens as a second step.
 */
using System;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;
using IBM.Rhapsody.VisualStudioExtension.Tasks;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension
{
	/// <summary>
	/// Dispose only removes subscriptions; it does not dispose the IDE manager, the factory, the
	/// task runner or the extension it was given.
	/// </summary>
	internal class EventsDispatcher : IDisposable
	{
		private readonly IVisualStudioManager visualStudio;
		private readonly IRhapsodyFactory rhapsodyFactory;
		private readonly DMCAManager dmca;
		/// <summary>
		/// Used by every handler that queues work, and also handed into each ConnectToRhapsodyTask
		/// created by the connect callbacks.
		/// </summary>
		private readonly TaskRunner taskRunner;
		private readonly RhapsodyExtension extension;
		/// <summary>
		/// Cached at construction so that Dispose detaches from the same events object the
		/// constructor attached to, even if visualStudio.Events later returns a different one.
		/// </summary>
		private readonly IVisualStudioEvents events;
		/// <summary>
		/// Set on the first Dispose call, so any later call returns without trying to remove
		/// handlers a second time.
		/// </summary>
		private bool disposed = false;

		/// <summary>
		/// Each handler is live as soon as its += line runs. Every subscription here has a matching
		/// removal in Dispose, so adding a new event needs a line in both places.
		/// </summary>
		public EventsDispatcher(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, RhapsodyExtension extension, TaskRunner taskRunner, DMCAManager dmca)
		{
			this.visualStudio = visualStudio;
			this.rhapsodyFactory = rhapsodyFactory;
			this.taskRunner = taskRunner;
			this.extension = extension;
			this.dmca = dmca;
			events = visualStudio.Events;
			events.ApplicationActivated += VisualStudio_ApplicationActivated;
			events.SolutionClosed += VisualStudio_SolutionClosed;
			events.SolutionOpened += VisualStudio_SolutionOpened;
			events.ProjectRenamed += VisualStudio_ProjectRenamed;
			events.ProjectRemoved += VisualStudio_ProjectRemoved;
			events.ProjectAdded += VisualStudio_ProjectAdded;

			rhapsodyFactory.BringToFront += RhapsodyFactory_BringToFront;
			rhapsodyFactory.CreateProject += RhapsodyFactory_CreateProject;
			rhapsodyFactory.Build += RhapsodyFactory_Build;
			rhapsodyFactory.ConfigInfo += RhapsodyFactory_ConfigInfo;
			rhapsodyFactory.Edit += RhapsodyFactory_Edit;
			rhapsodyFactory.Locate += RhapsodyFactory_Locate;
			rhapsodyFactory.Refresh += RhapsodyFactory_Refresh;
			rhapsodyFactory.RemoveProject += RhapsodyFactory_RemoveProject;
			rhapsodyFactory.OpenRunDialog += RhapsodyFactory_OpenRunDialog;
			rhapsodyFactory.NotifyProjectCreated += RhapsodyFactory_NotifyProjectCreated;
			rhapsodyFactory.NotifyProjectOpened += RhapsodyFactory_NotifyProjectOpened;
			rhapsodyFactory.NotifyProjectClosed += RhapsodyFactory_NotifyProjectClosed;
			rhapsodyFactory.NotifyRhapsodyClosing += RhapsodyFactory_NotifyRhapsodyClosing;
			rhapsodyFactory.NotifyRhapsodyClosed += RhapsodyFactory_NotifyRhapsodyClosed;
			rhapsodyFactory.NotifyRhapsodyOpened += RhapsodyFactory_NotifyRhapsodyOpened;
			rhapsodyFactory.NotifyActiveConfigurationChanged += RhapsodyFactory_NotifyActiveConfigurationChanged;
			rhapsodyFactory.NotifyActiveComponentChanged += RhapsodyFactory_NotifyActiveComponentChanged;
			rhapsodyFactory.SetActiveProject += RhapsodyFactory_SetActiveProject;
			rhapsodyFactory.SetActiveConfiguration += RhapsodyFactory_SetActiveConfiguration;
			rhapsodyFactory.ConnectActiveProject += RhapsodyFactory_ConnectActiveProject;
			rhapsodyFactory.DisconnectActiveProject += RhapsodyFactory_DisconnectActiveProject;
			rhapsodyFactory.LocateInRhapsody += RhapsodyFactory_LocateInRhapsody;
			rhapsodyFactory.UpdateDocument += RhapsodyFactory_UpdateDocument;
			rhapsodyFactory.SetTroubleshootingLogFolder += RhapsodyFactory_SetTroubleshootingLogFolder;
			rhapsodyFactory.SynchronizeActiveProject += RhapsodyFactory_SynchronizeActiveProject;
			rhapsodyFactory.ExportActiveProject += RhapsodyFactory_ExportActiveProject;
			rhapsodyFactory.CloseVisualStudio += RhapsodyFactory_CloseVisualStudio;
		}

		/// <summary>
		/// Visual Studio quits only when solutionFile matches the open solution's file name under
		/// Utils.CompareCaseInsensitive. A close request naming a different solution is ignored.
		/// </summary>
		private void RhapsodyFactory_CloseVisualStudio(IRhapsodyInstance rhapsody, string solutionFile)
		{
			if(Utils.CompareCaseInsensitive(solutionFile, visualStudio.GetSolutionFileName()))
				visualStudio.Quit();
		}

		private void RhapsodyFactory_ExportActiveProject(IRhapsodyInstance rhapsody)
		{
			extension.ExportActiveProject(true);
		}

		private void RhapsodyFactory_SynchronizeActiveProject(IRhapsodyInstance rhapsody)
		{
			extension.SynchronizeActiveProject(true);
		}

		private void RhapsodyFactory_SetTroubleshootingLogFolder(IRhapsodyInstance rhapsody, string loggingFolder)
		{
			visualStudio.Logger.SetLoggingFolder(loggingFolder);
		}

		/// <summary>
		/// The document is not updated here; the target path and the content file are wrapped into
		/// an UpdateDocumentTask for taskRunner.
		/// </summary>
		private void RhapsodyFactory_UpdateDocument(IRhapsodyInstance rhapsody, string documentPath, string contentFile)
		{
			taskRunner.AddTask(new UpdateDocumentTask(visualStudio, documentPath, contentFile));
		}

		private void RhapsodyFactory_LocateInRhapsody(IRhapsodyInstance rhapsody, string projectName, string fileName, int lineNumber)
		{
			extension.LocateInRhapsody(projectName, fileName, lineNumber);
		}

		private void RhapsodyFactory_DisconnectActiveProject(IRhapsodyInstance rhapsody)
		{
			extension.DisconnectActiveProject(true);
		}

		private void RhapsodyFactory_ConnectActiveProject(IRhapsodyInstance rhapsody)
		{
			extension.ConnectActiveProject(true);
		}

		/// <summary>
		/// Passes rhapsody.Id with the full configuration name, tying the task to the instance that
		/// raised the event. rhapsody is dereferenced here without the null check that
		/// RhapsodyFactory_RemoveProject makes.
		/// </summary>
		private void RhapsodyFactory_SetActiveConfiguration(IRhapsodyInstance rhapsody, string configurationFullName)
		{
			taskRunner.AddTask(new SetRhapsodyConfigurationByFullNameTask(visualStudio, rhapsodyFactory, rhapsody.Id, extension, configurationFullName));
		}

		private void RhapsodyFactory_SetActiveProject(IRhapsodyInstance rhapsody, string projectName)
		{
			taskRunner.AddTask(new SetAsActiveProjectTask(visualStudio, extension, projectName));
		}

		/// <summary>
		/// Removes every handler the constructor added, in the same order. The flag is set before
		/// any removal, so a repeated call returns at once.
		/// </summary>
		public void Dispose()
		{
			if(!disposed)
			{
				disposed = true;
				events.ApplicationActivated -= VisualStudio_ApplicationActivated;
				events.SolutionClosed -= VisualStudio_SolutionClosed;
				events.SolutionOpened -= VisualStudio_SolutionOpened;
				events.ProjectRenamed -= VisualStudio_ProjectRenamed;
				events.ProjectRemoved -= VisualStudio_ProjectRemoved;
				events.ProjectAdded -= VisualStudio_ProjectAdded;
				rhapsodyFactory.BringToFront -= RhapsodyFactory_BringToFront;
				rhapsodyFactory.CreateProject -= RhapsodyFactory_CreateProject;
				rhapsodyFactory.Build -= RhapsodyFactory_Build;
				rhapsodyFactory.ConfigInfo -= RhapsodyFactory_ConfigInfo;
				rhapsodyFactory.Edit -= RhapsodyFactory_Edit;
				rhapsodyFactory.Locate -= RhapsodyFactory_Locate;
				rhapsodyFactory.Refresh -= RhapsodyFactory_Refresh;
				rhapsodyFactory.RemoveProject -= RhapsodyFactory_RemoveProject;
				rhapsodyFactory.OpenRunDialog -= RhapsodyFactory_OpenRunDialog;
				rhapsodyFactory.NotifyProjectCreated -= RhapsodyFactory_NotifyProjectCreated;
				rhapsodyFactory.NotifyProjectOpened -= RhapsodyFactory_NotifyProjectOpened;
				rhapsodyFactory.NotifyProjectClosed -= RhapsodyFactory_NotifyProjectClosed;
				rhapsodyFactory.NotifyRhapsodyClosing -= RhapsodyFactory_NotifyRhapsodyClosing;
				rhapsodyFactory.NotifyRhapsodyClosed -= RhapsodyFactory_NotifyRhapsodyClosed;
				rhapsodyFactory.NotifyRhapsodyOpened -= RhapsodyFactory_NotifyRhapsodyOpened;
				rhapsodyFactory.NotifyActiveConfigurationChanged -= RhapsodyFactory_NotifyActiveConfigurationChanged;
				rhapsodyFactory.NotifyActiveComponentChanged -= RhapsodyFactory_NotifyActiveComponentChanged;
				rhapsodyFactory.SetActiveProject -= RhapsodyFactory_SetActiveProject;
				rhapsodyFactory.SetActiveConfiguration -= RhapsodyFactory_SetActiveConfiguration;
				rhapsodyFactory.ConnectActiveProject -= RhapsodyFactory_ConnectActiveProject;
				rhapsodyFactory.DisconnectActiveProject -= RhapsodyFactory_DisconnectActiveProject;
				rhapsodyFactory.LocateInRhapsody -= RhapsodyFactory_LocateInRhapsody;
				rhapsodyFactory.UpdateDocument -= RhapsodyFactory_UpdateDocument;
				rhapsodyFactory.SetTroubleshootingLogFolder -= RhapsodyFactory_SetTroubleshootingLogFolder;
				rhapsodyFactory.SynchronizeActiveProject -= RhapsodyFactory_SynchronizeActiveProject;
				rhapsodyFactory.ExportActiveProject -= RhapsodyFactory_ExportActiveProject;
				rhapsodyFactory.CloseVisualStudio -= RhapsodyFactory_CloseVisualStudio;
			}
		}

		/// <summary>
		/// A newly opened Rhapsody goes through the same reconnect path as an opened solution or an
		/// opened Rhapsody project.
		/// </summary>
		private void RhapsodyFactory_NotifyRhapsodyOpened(IRhapsodyInstance rhapsody)
		{
			Reconnect();
		}

		/// <summary>
		/// After Rhapsody closes, only a UI refresh is queued; this handler queues no disconnect
		/// task.
		/// </summary>
		private void RhapsodyFactory_NotifyRhapsodyClosed(IRhapsodyInstance rhapsody)
		{
			taskRunner.AddTask(new RefreshUITask(visualStudio));
		}

		/// <summary>
		/// Runs on every activation of the IDE, not once, so a GenerateFileToIDETask is queued each
		/// time the application is activated.
		/// </summary>
		private void VisualStudio_ApplicationActivated()
		{
			taskRunner.AddTask(new GenerateFileToIDETask(visualStudio, rhapsodyFactory));
		}

		private void RhapsodyFactory_Refresh(IRhapsodyInstance rhapsody, RefreshMessage message)
		{
			taskRunner.AddTask(new RefreshIDEProjectTask(visualStudio, rhapsodyFactory, rhapsody.Id, message));
		}

		/// <summary>
		/// Locate and Edit both queue a LocateInCodeTask with the message unchanged, so this class
		/// handles the two requests the same way.
		/// </summary>
		private void RhapsodyFactory_Locate(IRhapsodyInstance rhapsody, LocateMessage message)
		{
			taskRunner.AddTask(new LocateInCodeTask(visualStudio, rhapsodyFactory, rhapsody.Id, message));
		}

		private void RhapsodyFactory_Edit(IRhapsodyInstance rhapsody, LocateMessage message)
		{
			taskRunner.AddTask(new LocateInCodeTask(visualStudio, rhapsodyFactory, rhapsody.Id, message));
		}

		private void RhapsodyFactory_ConfigInfo(IRhapsodyInstance rhapsody, ConfigInfoMessage message)
		{
			taskRunner.AddTask(new UpdatePropertiesTask(visualStudio, rhapsodyFactory, rhapsody.Id, message));
		}

		/// <summary>
		/// Unlike most Rhapsody handlers, the build task receives neither the factory nor the
		/// sender's Id, only the IDE manager and the message.
		/// </summary>
		private void RhapsodyFactory_Build(IRhapsodyInstance instance, BuildMessage message)
		{
			taskRunner.AddTask(new BuildIDEProjectTask(visualStudio, message));
		}

		private void RhapsodyFactory_CreateProject(IRhapsodyInstance instance, CreateProjectMessage message)
		{
			taskRunner.AddTask(new CreateProjectTask(visualStudio, rhapsodyFactory, instance.Id, message, extension));
		}

		private void RhapsodyFactory_NotifyRhapsodyClosing(IRhapsodyInstance rhapsody)
		{
		}

		private void RhapsodyFactory_NotifyProjectClosed(IRhapsodyInstance rhapsody)
		{
		}

		/// <summary>
		/// Bringing the IDE forward takes two stages. BringIDEToFrontTask receives a callback, and
		/// when it invokes that callback with a project, a configuration and an addGeneratedFiles
		/// flag, a ConnectToRhapsodyTask for that one project is queued on the same runner.
		/// </summary>
		private void RhapsodyFactory_BringToFront(IRhapsodyInstance instance, BringToFrontMessage message)
		{
			taskRunner.AddTask(new BringIDEToFrontTask(visualStudio, rhapsodyFactory, instance.Id, message, extension, (project, config, addGeneratedFiles) => 
				{
					// The project goes in as a one-element name array, and the raw config is
					// wrapped in a new Config.
					taskRunner.AddTask(new ConnectToRhapsodyTask(visualStudio, rhapsodyFactory, new string[] { project.Name }, new Config(config), extension, taskRunner, addGeneratedFiles));
				}));
		}

		private void RhapsodyFactory_NotifyActiveComponentChanged(IRhapsodyInstance rhapsody)
		{
		}

		private void RhapsodyFactory_NotifyActiveConfigurationChanged(IRhapsodyInstance rhapsody)
		{
		}

		private void RhapsodyFactory_NotifyProjectOpened(IRhapsodyInstance rhapsody)
		{
			Reconnect();
		}

		private void RhapsodyFactory_NotifyProjectCreated(IRhapsodyInstance rhapsody)
		{
		}

		private void RhapsodyFactory_OpenRunDialog(IRhapsodyInstance rhapsody)
		{
			taskRunner.AddTask(new OpenRunDialogTask(visualStudio));
		}

		/// <summary>
		/// Does nothing when either argument is null or when Utils.NotEmpty rejects the ConfigGUID.
		/// Otherwise it queues a DisconnectFromRhapsodyTask for that GUID, with false as the last
		/// argument.
		/// </summary>
		private void RhapsodyFactory_RemoveProject(IRhapsodyInstance rhapsody, RemoveProjectMessage message)
		{
			if(rhapsody != null && message != null)
			{
				if(Utils.NotEmpty(message.ConfigGUID))
				{
					taskRunner.AddTask(new DisconnectFromRhapsodyTask(visualStudio, rhapsodyFactory, extension, message.ConfigGUID, false));
				}
			}
		}

		/// <summary>
		/// Sets the active project name to an empty string rather than null, then ends the profiler
		/// session that VisualStudio_SolutionOpened started.
		/// </summary>
		private void VisualStudio_SolutionClosed()
		{
			extension.ActiveProject = string.Empty;
			Profiler.EndSession();
		}

		/// <summary>
		/// The profiler session starts first, keyed by the solution file name.
		/// SetDefaultActiveProjectTask is then handed to taskRunner before Reconnect adds its
		/// reconnect task.
		/// </summary>
		private void VisualStudio_SolutionOpened()
		{
			Profiler.StartSession(visualStudio.GetSolutionFileName());
			taskRunner.AddTask(new SetDefaultActiveProjectTask(visualStudio, extension));
			Reconnect();
		}

		/// <summary>
		/// Shared by the solution-opened, Rhapsody-opened and Rhapsody project-opened events.
		/// ReconnectToRhapsodyTask gets a callback that, on each call, queues a
		/// ConnectToRhapsodyTask for the single project it reports. This is the same follow-up that
		/// BringToFront uses.
		/// </summary>
		private void Reconnect()
		{
			taskRunner.AddTask(new ReconnectToRhapsodyTask(visualStudio, rhapsodyFactory, (project, config, addGeneratedFiles) =>
			{
				taskRunner.AddTask(new ConnectToRhapsodyTask(visualStudio, rhapsodyFactory, new string[] { project.Name }, new Config(config), extension, taskRunner, addGeneratedFiles));
			}));
		}

		private void VisualStudio_ProjectAdded(IProject project)
		{
		}

		/// <summary>
		/// Only the removed project's name is passed to ClearActiveProjectTask, not the IProject
		/// itself.
		/// </summary>
		private void VisualStudio_ProjectRemoved(IProject project)
		{
			taskRunner.AddTask(new ClearActiveProjectTask(visualStudio, extension, project.Name));
		}

		/// <summary>
		/// Passes project.Name as the new name and oldName as the previous one, in that order.
		/// </summary>
		private void VisualStudio_ProjectRenamed(IProject project, string oldName)
		{
		    taskRunner.AddTask(new RenameActiveProjectTask(visualStudio, extension, project.Name, oldName));
		}
	}
}

using System.Linq;
using System.Text;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	/// <summary>
	/// Disconnects the Visual Studio project from Rhapsody.
	/// </summary>
	internal class DisconnectFromRhapsodyTask : TaskBase
	{
		/// <summary>
		/// The GUID of the Rhapsody configuration to disconnect.
		/// </summary>
		private readonly string ConfigGuid;

		/// <summary>
		/// The names of the projects to disconnect.
		/// </summary>
		private readonly string[] ProjectNames;

		/// <summary>
		/// Extension for tasks.
		/// </summary>
		private readonly IRhapsodyExtensionForTasks ext;

		/// <summary>
		/// A Rhapsody application management factory to manage Rhapsody instances that are already open.
		/// </summary>
		private readonly IRhapsodyFactory rhapsodyFactory;

		/// <summary>
		/// Specifies if the extension is in silent or normal mode.
		/// </summary>
		private readonly bool silentMode;

		/// <summary>
		/// Constructs the task to disconnect the specified projects from Rhapsody.
		/// </summary>
		/// <param name="visualStudio">The Visual Studio management interface.</param>
		/// <param name="rhapsodyFactory">A Rhapsody application management factory to manage Rhapsody instances that are already open.</param>
		/// <param name="ext">Extension for tasks.</param>
		/// <param name="silentMode">Specifies if the extension is in silent or normal mode.</param>
		/// <param name="ProjectNames">The names of the projects to disconnect.</param>
		public DisconnectFromRhapsodyTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, IRhapsodyExtensionForTasks ext, bool silentMode, params string[] ProjectNames)
			: base(visualStudio)
		{
			this.ProjectNames = ProjectNames;
			this.ext = ext;
			this.rhapsodyFactory = rhapsodyFactory;
			this.silentMode = silentMode;
			ConfigGuid = null;
		}

		/// <summary>
		/// Constructs the task to disconnect all the projects from Rhapsody.
		/// </summary>
		/// <param name="visualStudio">The Visual Studio management interface.</param>
		/// <param name="rhapsodyFactory">A Rhapsody application management factory to manage Rhapsody instances that are already open.</param>
		/// <param name="ext">Extension for tasks.</param>
		/// <param name="silentMode">Specifies if the extension is in silent or normal mode.</param>
		public DisconnectFromRhapsodyTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, IRhapsodyExtensionForTasks ext, bool silentMode)
			: base(visualStudio)
		{
			ProjectNames = null;
			this.ext = ext;
			this.rhapsodyFactory = rhapsodyFactory;
			this.silentMode = silentMode;
			ConfigGuid = null;
		}

		/// <summary>
		/// Constructs the task to disconnect all projects with the specified Rhapsody configuration GUID.
		/// </summary>
		/// <param name="visualStudio">The Visual Studio management interface.</param>
		/// <param name="rhapsodyFactory">A Rhapsody application management factory to manage Rhapsody instances that are already open.</param>
		/// <param name="ext">Extension for tasks.</param>
		/// <param name="ConfigGuid">The GUID of the Rhapsody configuration to disconnect.</param>
		/// <param name="silentMode">Specifies if the extension is in silent or normal mode.</param>
		public DisconnectFromRhapsodyTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, IRhapsodyExtensionForTasks ext, string ConfigGuid, bool silentMode)
			: base(visualStudio)
		{
			ProjectNames = null;
			this.ext = ext;
			this.rhapsodyFactory = rhapsodyFactory;
			this.silentMode = silentMode;
			this.ConfigGuid = ConfigGuid;
		}

		/// <summary>
		/// Disconnects the projects.
		/// </summary>
		protected override void doExecute()
		{
			var removeFilesAndBuildSettings = false;
			// Exactly one mode applies: named projects, one configuration GUID, or all connected
			// projects.
			if (ProjectNames == null)
			{
				if (ConfigGuid == null)
				{
					// disconnect all projects.
					IProject[] projects = visualStudio.GetConnectedProjects();	// disconnect all connected projects
					
					if (projects.Length > 0)
					{
						// In silent mode the confirmation is skipped, so
						// removeFilesAndBuildSettings stays false and files and settings are kept.
						if (silentMode || confirmation(projects, out removeFilesAndBuildSettings))
						{
							foreach (IProject project in projects)
								disconnect(project, removeFilesAndBuildSettings);
						}
					}
					else
					{
						visualStudio.Logger.Trace("No projects were connected.");
					}
				}
				else
				{
					// disconnect specific configuration
					IProject project = visualStudio.GetProjectByRhapsodyConfigurationGuid(ConfigGuid);
					if (project != null)
					{
						if (silentMode || confirmation(new IProject[]{project}, out removeFilesAndBuildSettings))
							disconnect(project, removeFilesAndBuildSettings);
					}
					else
						visualStudio.Logger.Trace($"No project was found connected to the provided Rhapsody configuration '{ConfigGuid}'.");
				}
			}
			else
			{
				// Unknown names are dropped silently, and the dialog is still shown even if no
				// project is left.
				IProject[] projects = ProjectNames.Select(x => visualStudio.GetProjectByName(x)).Where(x => x != null).ToArray();
				if (silentMode || confirmation(projects, out removeFilesAndBuildSettings))
				{
					foreach (IProject project in projects)
						disconnect(project, removeFilesAndBuildSettings);
				}
			}
		}

		/// <summary>
		/// Prompts a confirmation dialog.
		/// </summary>
		/// <param name="projects">The projects to disconnect.</param>
		/// <param name="removeFilesAndBuildSettings">A variable to store the user's decision regarding removal of generated files and build settings.</param>
		/// <returns>True if the user confirmed the disconnection, false otherwise.</returns>
		private bool confirmation(IProject[] projects, out bool removeFilesAndBuildSettings)
		{
			var sb = new StringBuilder();
			if (projects.Length == 1)
			{
				sb.AppendLine($"Disconnect the project '{projects[0].Name}' from Rhapsody?");
			}
			else
			{
				sb.AppendLine($"Disconnect the following {projects.Length} projects from Rhapsody?");
				sb.AppendLine();
				foreach (var project in projects)
					sb.AppendLine(project.Name);
			}
			// The dialog text lists every project when there are several, so its size grows with
			// the selection.
			return visualStudio.ShowDisconnectDialog(sb.ToString(), out removeFilesAndBuildSettings);
		}

		/// <summary>
		/// Disconnects the project from Rhapsody.
		/// </summary>
		/// <param name="project">The project to disconnect.</param>
		/// <param name="removeGeneratedFilesAndBuildSettings">True to remove the generated files and build settings from the project, false otherwise.</param>
		private void disconnect(IProject project, bool removeGeneratedFilesAndBuildSettings)
		{
			if (project != null)
			{
				if (removeGeneratedFilesAndBuildSettings)
				{
					// The settings are overwritten with empty lists and the default exception
					// handling rather than being restored to earlier values.
					visualStudio.Logger.Trace($"Removing C/C++ build settings using from the project '{project.Name}'.");
					var empty = new string[] {};
					project.SetCppBuildSettings(empty, empty, VisualStudioCppExceptionHandling.Unknown, empty, empty, empty);

					// Generated files can only be removed while the project still holds its model
					// data, so this must run before DisconnectFromRhapsody.
					IRhapsodyData data = project.RhapsodyData;
					if (data != null)
						project.RemoveFilesByRelativePath(data.GeneratedFiles);
				}

				string configGuid = project.GetConnectedConfigGuid();
				if (Utils.NotEmpty(configGuid))
				{
					var rhapsody = rhapsodyFactory.FindByConfig(configGuid);
					if (rhapsody != null)
					{
						rhapsody.Disconnect(configGuid);
					}
					else
					{
						visualStudio.Logger.Warning("The connected Rhapsody model is not open, connection information will not be removed form the model.");
					}
				}
				else
				{
					visualStudio.Logger.Warning($"Unable to disconnect the project '{project.Name}'. It does not contain the connected configuration GUID.");
				}
				// The project is disconnected locally even when the model is closed or the GUID is
				// missing, so the model may still record the connection.
				project.DisconnectFromRhapsody();
				// The stored configuration is cleared only when the disconnected project matches
				// the extension's active project by name.
				if (ext.ActiveProject == project.Name)
				{
					ext.RhapsodyConfiguration = null; // Reset the Rhapsody configuration if the active project is being disconnected.
				}
				visualStudio.Logger.Info($"The project '{project.Name}' was successfully disconnected from the Rhapsody model.");
			}
		}
	}
}

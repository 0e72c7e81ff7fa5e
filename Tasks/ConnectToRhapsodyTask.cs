using System.Text;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	/// <summary>
	/// Connects the Visual Studio project(s) to the specified Rhapsody model configuration.
	/// </summary>
	internal class ConnectToRhapsodyTask : TaskBase
	{
		/// <summary>
		/// The names of the projects to connect. If null all projects will be connected.
		/// </summary>
		private readonly string[] ProjectName;
		
		/// <summary>
		/// The new configuration properties.
		/// </summary>
		private readonly Config config;

		/// <summary>
		/// Extension for tasks.
		/// </summary>
		private readonly IRhapsodyExtensionForTasks ext;

		/// <summary>
		/// A Rhapsody application management factory to manage Rhapsody instances that are already open.
		/// </summary>
		private readonly IRhapsodyFactory rhapsodyFactory;

		/// <summary>
		/// Will be used to execute the DMCA related tasks after connection.
		/// </summary>
		private readonly TaskRunner taskRunner;
		
		/// <summary>
		/// Specifies if generated files should be added by the connection.
		/// If null the user will be prompted with the options.
		/// </summary>
		private readonly bool? addGeneratedFiles;

		/// <summary>
		/// Specifies if the extension is in silent or normal mode.
		/// </summary>
		private readonly bool silentMode;

		/// <summary>
		/// Constructs the task to connect multiple projects to Rhapsody.
		/// </summary>
		/// <param name="visualStudio">The Visual Studio management interface.</param>
		/// <param name="rhapsodyFactory">A Rhapsody application management factory to manage Rhapsody instances that are already open.</param>
		/// <param name="ProjectName">The names of the projects to connect. If null all projects will be connected.</param>
		/// <param name="config">The new configuration properties.</param>
		/// <param name="ext">Extension for tasks.</param>
		/// <param name="taskRunner">Will be used to execute the DMCA related tasks after connection.</param>
		/// <param name="silentMode">Specifies if the extension is in silent or normal mode.</param>
		public ConnectToRhapsodyTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, string[] ProjectName, Config config, IRhapsodyExtensionForTasks ext, TaskRunner taskRunner, bool silentMode)
			: base(visualStudio)
		{
			this.rhapsodyFactory = rhapsodyFactory;
			this.ProjectName = ProjectName;
			this.config = config;
			this.ext = ext;
			this.taskRunner = taskRunner;
			this.silentMode = silentMode;
		}

		/// <summary>
		/// Constructs the task to connect multiple projects to Rhapsody.
		/// </summary>
		/// <param name="visualStudio">The Visual Studio management interface.</param>
		/// <param name="rhapsodyFactory">A Rhapsody application management factory to manage Rhapsody instances that are already open.</param>
		/// <param name="ProjectName">The names of the projects to connect. If null all projects will be connected.</param>
		/// <param name="config">The new configuration properties.</param>
		/// <param name="ext">Extension for tasks.</param>
		/// <param name="taskRunner">Will be used to execute the DMCA related tasks after connection.</param>
		/// <param name="addGeneratedFiles">Specifies if generated files should be to the project.</param>
		/// <param name="silentMode">Specifies if the extension is in silent or normal mode.</param>
		public ConnectToRhapsodyTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, string[] ProjectName, Config config, IRhapsodyExtensionForTasks ext, TaskRunner taskRunner, bool addGeneratedFiles, bool silentMode)
			: this(visualStudio, rhapsodyFactory, ProjectName, config, ext, taskRunner, silentMode)
		{
			this.addGeneratedFiles = addGeneratedFiles;
		}

		/// <summary>
		/// Constructs the task to connect the active project to Rhapsody.
		/// </summary>
		/// <param name="visualStudio">The Visual Studio management interface.</param>
		/// <param name="rhapsodyFactory">The Rhapsody Factory API extension.</param>
		/// <param name="config">The configuration information of the model element to which the project will be connected.</param>
		/// <param name="ext">Extension for tasks.</param>
		/// <param name="taskRunner">Will be used to execute the DMCA related tasks after connection.</param>
		/// <param name="silentMode">Specifies if the extension is in silent or normal mode.</param>
		public ConnectToRhapsodyTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, Config config, IRhapsodyExtensionForTasks ext, TaskRunner taskRunner, bool silentMode)
			: this(visualStudio, rhapsodyFactory, null, config, ext, taskRunner, silentMode)
		{ }

		/// <summary>
		/// Connects the project to Rhapsody.
		/// </summary>
		protected override void doExecute()
		{
			// The instance is looked up again at run time because the one chosen when the task was
			// queued may have closed since.
			IRhapsodyInstance rhapsody = rhapsodyFactory.FindById(config.RhapsodyId);
			if (rhapsody != null)
			{
				IProject[] projects;
				if (ProjectName != null)
				{
					// connect only the specified project.

					var list = new System.Collections.Generic.List<IProject>();
					foreach (string name in ProjectName)
					{
						IProject project = visualStudio.GetProjectByName(name);
						if (project != null)
							list.Add(project);
						else
							visualStudio.Logger.Warning($"The project '{name}' was not found and will not be connected to Rhapsody.");
					}
					projects = list.ToArray();
				}
				else
				{
					// no project was specified, connect all projects.
					projects = visualStudio.GetProjects();
				}

				// In normal mode nothing is connected unless the user confirms; in silent mode no
				// dialog is shown and every found project is connected.
				if (!silentMode)
				{
					// in "normal" mode

					bool addGeneratedFiles;
					if (confirm(rhapsody, projects, out addGeneratedFiles))
					{
						// A choice given to the task overrides the dialog's.
						if (this.addGeneratedFiles != null) addGeneratedFiles = this.addGeneratedFiles.Value;
						foreach (IProject project in projects)
							connectProject(rhapsody, project, addGeneratedFiles);
					}
				}
				else
				{
					// in silent mode

					var addGeneratedFiles = false;
					// A null choice in silent mode means generated files are not added, since
					// there is no user to ask.
					if (this.addGeneratedFiles != null) addGeneratedFiles = this.addGeneratedFiles.Value;
				
					foreach (IProject project in projects)
						connectProject(rhapsody, project, addGeneratedFiles);
				}
			}
			else
				visualStudio.ShowMessage("Failed to connect to Rhapsody. The corresponding Rhapsody instance is no longer available.");
		}

		/// <summary>
		/// Shows the confirmation for connecting the project.
		/// </summary>
		/// <param name="rhapsody">The Rhapsody instance.</param>
		/// <param name="projects">The Visual Studio projects to connect.</param>
		/// <param name="addGeneratedFiles">True if the user wants to add generated files to the project.</param>
		/// <returns>True if the user confirmed to proceed with the connection, false otherwise.</returns>
		private bool confirm(IRhapsodyInstance rhapsody, IProject[] projects, out bool addGeneratedFiles)
		{
			// Assigned first because every early return below must still set the out parameter.
			addGeneratedFiles = false;
			var sb = new StringBuilder();
			// The message depends on whether a new configuration is created or an existing one is
			// reused.
			if (config.IsNewConfig)
			{
				if (projects.Length == 1)
				{
					sb.Append("Connect the project '");
					sb.Append(projects[0].Name);
					sb.Append("' to a new Rhapsody configuration?");
				}
				else
				{
					sb.AppendLine($"Connect the following {projects.Length} projects to a new Rhapsody configuration?");
					sb.AppendLine();
					foreach (IProject project in projects)
						sb.AppendLine(project.Name);
				}
			}
			else
			{
				// Connecting several projects to one existing configuration is not offered; the
				// method returns false with no dialog and nothing is connected.
				if (projects.Length == 1)
				{
					// connect existing configuration.
					IRhapsodyConfiguration cfg = rhapsody.GetConfiguration(config.Guid);
					if (cfg != null)
					{
						string solution;
						string project;
						rhapsody.GetConnectedVisualStudioProject(cfg, out solution, out project);
						string solutionFile = visualStudio.GetSolutionFileName();
						// An empty stored solution means the configuration was never connected, so
						// no override warning is shown for it.
						if (Utils.NotEmpty(solution) && !Utils.CompareCaseInsensitive(solution, solutionFile))
						{
							sb.Append("The Rhapsody configuration '");
							sb.Append(cfg.FullName);
							sb.Append("' is connected to another solution '");
							sb.Append(solution);
							sb.Append("'.\nWould you like to override the previous connection?");
						}
						else
						{
							// The trailing backslash is removed so "C:\p\" and "C:\p" compare
							// equal with the stored project path.
							string projectValue = projects[0].Directory.TrimEnd('\\');
							if (Utils.NotEmpty(project) && !Utils.CompareCaseInsensitive(project, projectValue))
							{
								sb.Append("The Rhapsody configuration '");
								sb.Append(cfg.FullName);
								sb.Append("' is connected to another project '");
								sb.Append(project);
								sb.Append("'.\nWould you like to override the previous connection?");
							}
							else
							{
								sb.Append("Connect the Visual Studio project '");
								sb.Append(projects[0].Name);
								sb.Append("' to the Rhapsody configuration '");
								sb.Append(cfg.FullName);
								sb.Append("'?");
							}
						}
					}
					else
					{
						// A configuration that has gone from the model cancels the whole
						// connection rather than creating a new one.
						visualStudio.Logger.Warning($"Failed to connect to Rhapsody. The configuration '{config.Guid}' could not be found.");
						return false;
					}
				}
				else
				{
					return false;
				}
			}
			return visualStudio.ShowConnectDialog(sb.ToString(), out addGeneratedFiles);
		}

		/// <summary>
		/// Connects a specific project to the configuration.
		/// </summary>
		/// <param name="instance">The Rhapsody instance.</param>
		/// <param name="project">The specific project to connect.</param>
		/// <param name="addGeneratedFiles">True to add the generated files and build settings to the connected project.</param>
		private void connectProject(IRhapsodyInstance instance, IProject project, bool addGeneratedFiles)
		{
			if (instance != null && project != null && config != null)
			{
				string compName = Utils.RhapsodyValidName(project.Name);
				// The active model project is switched first so the create and lookup calls below
				// run against the configured model project.
				if (instance.ActiveProjectName != config.RhapsodyProjectName)
					instance.SetActiveProject(config.RhapsodyProjectName);

				IRhapsodyConfiguration cfg = null;
				if (config.IsNewConfig)
				{
					if (config.IsNewComponent)
						cfg = instance.CreateNewComponentAndConfiguration(compName);
					else
						cfg = instance.CreateNewConfiguration(config.ComponentGuid, compName);
				}
				else
				{
					cfg = instance.GetConfiguration(config.Guid);
				}
				
				if (cfg != null)
				{
					// The configuration tab is always shown for connections made by this task.
					if (connectProject(visualStudio, instance, project, cfg, true))
					{
						visualStudio.Logger.Info($"The project '{project.Name}' was successfully connected to the Rhapsody model configuration '{cfg.FullName}'.");

						// The refresh is queued on the task runner, so generated files are added
						// after this task has finished, not now.
						if (addGeneratedFiles)
							taskRunner.AddTask(new RefreshIDEProjectTask(visualStudio, rhapsodyFactory, config.RhapsodyId, cfg.Guid));
					}
				}
				else
				{
					visualStudio.Logger.Warning($"Failed to connect {project.UniqueName}. The configuration could not be found.");
					// Clears the stored model configuration so the extension no longer points at a
					// configuration that could not be found.
					ext.RhapsodyConfiguration = null; // Reset the model configuration.
				}
			}
		}

		/// <summary>
		/// Connects the specific project to Rhapsody.
		/// </summary>
		/// <param name="visualStudio">The Visual Studio Management API interface.</param>
		/// <param name="rhapsody">The Rhapsody instance to which the projects will be connected.</param>
		/// <param name="project">The project instance.</param>
		/// <param name="cfg">The configuration to connect the project to.</param>
		/// <param name="showTabConfiguration">True to automatically show the "configuration tab" after connection.</param>
		/// <returns>True if the project was connected successfully, False otherwise.</returns>
		internal static bool connectProject(IVisualStudioManager visualStudio, IRhapsodyInstance rhapsody, IProject project,
			IRhapsodyConfiguration cfg, bool showTabConfiguration)
		{
			if (rhapsody != null && project != null && cfg != null)
			{
				// Projects that are neither C/C++ nor C# fall through and return false without any
				// log message.
				if (project.IsCOrCppProject())
				{
					string compName = Utils.RhapsodyValidName(project.Name);
					string solution = visualStudio.GetSolutionFileName();
					string projectFile = project.Directory;
					bool isX64 = project.IsX64();
					string entry = project.CppEntryPoint();
					bool createMain = project.CorCppHasEntryPoint();
					string pchFileName = project.CppPrecompilerHeaderInclude();

					var req = new CorCppConnectionRequest(compName, solution, projectFile, isX64, entry, pchFileName, createMain, visualStudio.IDEVersion, true, showTabConfiguration, true);
					ConnectionResponse response = rhapsody.ConnectCorCpp(cfg, req);
					if (response != null)
					{
						string[] defs;
						string[] incs;
						rhapsody.GetCorCppExtensions(cfg, out defs, out incs);
						// Defines and include paths are read from the configuration after the
						// connection call succeeds and are passed to the project with the response
						// data.
						project.ConnectToRhapsodyCorCpp(response.ConfigurationGuid, response.ConfigurationFullName, response.RelativeOrAbsoluteModelPath, Utils.ToVisualStudio(rhapsody.Language), defs, incs);
						
						// A mismatch only logs warnings; the connection still counts as
						// successful.
						VerifyCorCppBuildSettings(rhapsody, project, cfg, visualStudio);
						return true;
					}
					else
					{
						visualStudio.Logger.Warning("Connection to Rhapsody model failed.");
					}
				}
				else if (project.IsCSharpProject())
				{
					var req = new CSharpConnectionRequest(Utils.RhapsodyValidName(project.Name), visualStudio.GetSolutionFileName(),
						project.Directory, project.IsX64(), visualStudio.IDEVersion, true, showTabConfiguration, true);
					ConnectionResponse response = rhapsody.ConnectCSharp(cfg, req);
					if (response != null)
					{
						project.ConnectToRhapsodyCSharp(response.ConfigurationGuid, response.ConfigurationFullName, response.RelativeOrAbsoluteModelPath, Utils.ToVisualStudio(rhapsody.Language));
						return true;
					}
					else
					{
						visualStudio.Logger.Warning("Connection to Rhapsody model failed.");
					}
				}
			}
			// Also returned when any argument is null.
			return false;
		}

		/// <summary>
		/// Verifies the build settings between the visual studio project and the Rhapsody configuration and logs warnings if there's a mismatch. 
		/// </summary>
		/// <param name="rhapsody">The Rhapsody instance.</param>
		/// <param name="project">The project under test.</param>
		/// <param name="cfg">The configuration element under test.</param>
		/// <param name="visualStudio">The IDE.</param>
		internal static void VerifyCorCppBuildSettings(IRhapsodyInstance rhapsody, IProject project, IRhapsodyConfiguration cfg, IVisualStudioManager visualStudio)
		{
			string compileMain, runInConsole,compCpu, configurationType;
			if (rhapsody.GetCorCppEntryPoint(cfg, out compileMain, out runInConsole, out configurationType, out compCpu))
			{
				string cpu;
				VsBuildTargetType buildType;
				string platform;
				if (project.GetCorCppEntryPoint(out cpu, out buildType, out platform))
				{
					// The model uses "x86" where Visual Studio uses "Win32"; other CPU values are
					// never checked.
					if ((compCpu == "x64" && platform != "x64") || (compCpu == "x86" && platform != "Win32"))
					{
						visualStudio.Logger.Warning($"Potential platform mismatch: the Rhapsody configuration 'CPU' property is set to '{compCpu}' while the current Visuals Studio configuration platform is '{platform}'.");
					}

					// Only the clear contradictions are reported, an executable against a library;
					// any other build type or an unknown configuration type passes without a
					// warning.
					if ((Utils.CompareCaseInsensitive(configurationType,"library") && buildType == VsBuildTargetType.Application) ||
						(Utils.CompareCaseInsensitive(configurationType, "executable") && (buildType == VsBuildTargetType.StaticLibrary || buildType == VsBuildTargetType.DynamicLibrary)))
					{
						visualStudio.Logger.Warning($"Potential build settings mismatch: the Rhapsody component build type is set to '{configurationType}' while the current Visuals Studio configuration type is '{buildType.ToString()}'.");
					}
				}
			}
		}
	}
}

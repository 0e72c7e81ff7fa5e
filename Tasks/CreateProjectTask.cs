/*
 * Creates a new Visual Studio project from a Rhapsody create-project message and connects it to
 * the configuration the message names. doExecute creates the project first, then looks up the
 * Rhapsody instance by its id and the configuration by its id. Each failed lookup is logged as a
 * warning and stops the task. Once all three are found, it reports the new project back to
 * Rhapsody. It then connects the project by language (C/C++ or C#), and for C/C++ checks the build
 * settings through ConnectToRhapsodyTask.
 */
using System;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	class CreateProjectTask : TaskBase
	{
		private readonly IRhapsodyFactory rhapsodyFactory;
		private readonly string rhapsodyId;
		private readonly CreateProjectMessage message;
		private readonly IRhapsodyExtensionForTasks ext;

		/// <summary>
		/// Passed to the Utils checks in the constructor along with each argument's name.
		/// </summary>
		private const string me = "CreateProjectTask";
		
		public CreateProjectTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, string rhapsodyId, CreateProjectMessage message, IRhapsodyExtensionForTasks ext)
			: base(visualStudio)
		{
			this.rhapsodyFactory = Utils.ThrowIfNull(rhapsodyFactory, nameof(rhapsodyFactory), me);
			this.rhapsodyId = Utils.ThrowIfEmpty(rhapsodyId, nameof(rhapsodyId), me);
			this.message = Utils.ThrowIfNull(message, nameof(message), me);
			this.ext = Utils.ThrowIfNull(ext, nameof(ext), me);
		}
		
		/// <summary>
		/// Maps C, Cpp and CSharp one to one; any other language value gives Unknown.
		/// </summary>
		private VsProjectLangauge RhapsodyToVisualStudioLangauge(RhapsodyLanguage language)
		{
			switch (language)
			{
				case RhapsodyLanguage.C: return VsProjectLangauge.C;
				case RhapsodyLanguage.Cpp: return VsProjectLangauge.Cpp;
				case RhapsodyLanguage.CSharp: return VsProjectLangauge.CSharp;
				default: return VsProjectLangauge.Unknown;
			}
		}

		/// <summary>
		/// The trailing separator makes Uri treat prefix as a folder. Without it, MakeRelativeUri
		/// would drop prefix's last segment. For example, prefix C:\w\proj and path C:\w\m\a.rpy
		/// give "../m/a.rpy", with forward slashes.
		/// </summary>
		private static String GetRelativePath(String prefix, String path)
		{
			Uri uri = new Uri(path);
			Uri relative = new Uri(prefix + System.IO.Path.DirectorySeparatorChar);
			return relative.MakeRelativeUri(uri).ToString();
		}

		protected override void doExecute()
		{
			visualStudio.BringToFrontAsync();
			visualStudio.Logger.Info($"Creating a new {message.Language.ToString()} {message.CPU} project.");
			// The comparison is exact and case-sensitive, so only "x64" asks for an x64 project.
			IProject project = visualStudio.CreateNewProject(RhapsodyToVisualStudioLangauge(message.Language), message.CPU == "x64");
			if (project != null)
			{
				var rhapsody = rhapsodyFactory.FindById(rhapsodyId);
				if (rhapsody != null)
				{
					// connect to the Rhapsody
					var cfg = rhapsody.GetConfiguration(message.ConfigurationID);
					if (cfg != null)
					{
						string compName = Utils.RhapsodyValidName(project.Name);

						// project.Directory is passed as both of the first two arguments.
						rhapsody.SendCreateProjectResponse(new CreateVisualStudioProjectResponse(project.Directory, project.Directory, compName, cfg.ComponentGuid, cfg.Guid));

						if (project.IsCOrCppProject())
						{
							var req = new CorCppConnectionRequest(Utils.RhapsodyValidName(project.Name), visualStudio.GetSolutionFileName(), 
								project.Directory, project.IsX64(), project.CppEntryPoint(), project.CppPrecompilerHeaderInclude(),
								project.CorCppHasEntryPoint(), visualStudio.IDEVersion, true, true, false);
							// The ConnectionResponse is discarded. The next steps use cfg's Guid
							// and FullName and a locally computed path instead.
							rhapsody.ConnectCorCpp(cfg, req);

							string[] defs;
							string[] incs;
							rhapsody.GetCorCppExtensions(cfg, out defs, out incs);
							// The model path is relative to the project directory, computed from
							// the active Rhapsody project file.
							project.ConnectToRhapsodyCorCpp(cfg.Guid, cfg.FullName, GetRelativePath(project.Directory, rhapsody.ActiveProjectFullPath), Utils.ToVisualStudio(rhapsody.Language), defs, incs);

							ConnectToRhapsodyTask.VerifyCorCppBuildSettings(rhapsody, project, cfg, visualStudio);
						}
						else if (project.IsCSharpProject())
						{
							var req = new CSharpConnectionRequest(Utils.RhapsodyValidName(project.Name), visualStudio.GetSolutionFileName(), project.Directory, project.IsX64(), visualStudio.IDEVersion, true, true, false);
							rhapsody.ConnectCSharp(cfg, req);
							project.ConnectToRhapsodyCSharp(cfg.Guid, cfg.FullName, GetRelativePath(project.Directory, rhapsody.ActiveProjectFullPath), Utils.ToVisualStudio(rhapsody.Language));
						}
					}
					else
					{
						visualStudio.Logger.Warning($"Failed to complete the project creation. The corresponding Rhapsody configuration {message.ConfigurationID} was not found.");
					}
				}
				else
				{
					visualStudio.Logger.Warning("Failed to complete the project creation. The corresponding Rhapsody instance is no longer available.");
				}
			}
			else
			{
				visualStudio.Logger.Warning("The project was not successfully created.");
			}
		}

	}
}

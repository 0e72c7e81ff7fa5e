using System.Linq;
using System.Text;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	/// <summary>
	/// Exports the files in Visual Studio projects to the corresponding Rhapsody model elements.
	/// </summary>
	internal class ExportFilesToRhapsodyTask : TaskBase
	{
		/// <summary>
		/// The files to export from Visual Studio to Rhapsody.
		/// </summary>
		private readonly SelectedFile[] files;

		/// <summary>
		/// A Rhapsody application management factory to manage Rhapsody instances that are already open.
		/// </summary>
		private readonly IRhapsodyFactory rhapsodyFactory;
		
		/// <summary>
		/// Constructs the task to export the provided files to Rhapsody.
		/// </summary>
		/// <param name="visualStudio">The Visual Studio management interface.</param>
		/// <param name="rhapsodyFactory">A Rhapsody application management factory to manage Rhapsody instances that are already open.</param>
		/// <param name="dmca">The Data Model Change Automation (DMCA) manager.</param>
		/// <param name="files">The files to export from Visual Studio to Rhapsody.</param>
		public ExportFilesToRhapsodyTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, DMCAManager dmca, SelectedFile[] files)
			: base(visualStudio)
		{
			this.rhapsodyFactory = rhapsodyFactory;
			this.files = files;
			this.dmca = dmca;
		}

		private readonly DMCAManager dmca;

		/// <summary>
		/// Exports the files to Rhapsody.
		/// </summary>
		protected override void doExecute()
		{
			 // Files are grouped by project so each project and its model instance are looked up
			 // only once.
			 foreach (var group in files.GroupBy(x => x.ProjectName))
			{
				IProject project = visualStudio.GetProjectByName(group.Key);
				if (project != null)
				{
					string configGuid = project.GetConnectedConfigGuid();
					// Files from projects with no connected configuration are skipped without a
					// warning.
					if (Utils.NotEmpty(configGuid))
					{
						IRhapsodyInstance rhapsody = rhapsodyFactory.FindByConfig(configGuid);
						if (rhapsody != null)
						{
							IRhapsodyConfiguration cfg = rhapsody.GetConfiguration(configGuid);
							// A missing configuration also skips its files without a warning,
							// while a missing instance is logged.
							if (cfg != null)
							{
								string[] defs, incs;
								rhapsody.GetCorCppExtensions(cfg, out defs, out incs);
								// Paths are compared in lower case because file paths on Windows
								// are not case sensitive.
								var hash = new System.Collections.Generic.HashSet<string>(group.Select(x => x.FullPath.ToLower()));
								// Only selected files that are also C/C++ sources of the
								// configuration are sent; other selected files are left out
								// without notice.
								IDocument[] documents = project.GetCorCppFiles(defs, incs).Where(x => hash.Contains(x.FullPath.ToLower())).ToArray();
								dmca.RoundtripFiles(rhapsody.Id, documents);
							}
						}
						else
						{
							var sb = new StringBuilder();
							sb.AppendLine($"The following files will not be exported from the project '{project.Name}' since the connected Rhapsody configuration was not found or the corresponding Rhapsody instance is not longer available.");
							foreach (SelectedFile file in group)
							{
								sb.Append("\t");
								sb.AppendLine(file.FullPath);
							}
							visualStudio.Logger.Warning(sb.ToString());
						}
					}
				}
				else
				{
					var sb = new StringBuilder();
					sb.AppendLine($"The following files will not be exported from the project '{group.Key}' since the project could not be found.");
					foreach (SelectedFile file in group)
					{
						sb.Append("\t");
						sb.AppendLine(file.FullPath);
					}
					visualStudio.Logger.Warning(sb.ToString());
				}
			 }
		}
	}
}

/*
 * Sends new and changed documents to a running Rhapsody instance, grouped by their project.
 * Documents are split into two lookups keyed by project, and each project's combined file list is
 * checked for multibyte issues first; any failure stops the whole batch with a logged and shown
 * message. Each project with a connected configuration GUID then gets one RoundtripFiles call,
 * with its new and existing paths kept apart. If the instance is gone, only a warning listing
 * every file is logged.
 */
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using System.Linq;
using System.Text;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	/// <summary>
	/// At the IDE it is possible to request to export files, we may also request to export files when 
	/// the engine has been started.
	/// </summary>
	internal class RoundtripFilesTask : TaskBase
	{
		private readonly IDocument[] newFiles;
		private readonly IDocument[] existingFiles;
		private readonly IRhapsodyFactory rhapsodyFactory;
		private readonly string rhapsodyId;

		private const string me = "RoundtripFilesTask";

		public RoundtripFilesTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, string rhapsodyId,
			IDocument[] newFiles, IDocument[] existingFiles)
			: base(visualStudio)
		{
			this.newFiles = Utils.ThrowIfNull(newFiles, nameof(newFiles), me);
			this.existingFiles = Utils.ThrowIfNull(existingFiles, nameof(existingFiles), me);
			this.rhapsodyFactory = Utils.ThrowIfNull(rhapsodyFactory, nameof(rhapsodyFactory), me);
			this.rhapsodyId = Utils.ThrowIfEmpty(rhapsodyId, nameof(rhapsodyId), me);
		}

		protected override void doExecute()
		{
			if (newFiles.Length > 0 || existingFiles.Length > 0)
			{
				IRhapsodyInstance inst = rhapsodyFactory.FindById(rhapsodyId);
				if (inst != null)
				{
					// A lookup returns an empty sequence for a project absent from it, so a
					// project holding only new or only existing files still yields both arrays.
					var newLookup = newFiles.ToLookup(x => x.Project);
					var existingLookup = existingFiles.ToLookup(x => x.Project);
					var projects = newFiles.Select(x => x.Project).Distinct().
						Union(existingFiles.Select(x => x.Project).Distinct());

					// validate multibyte
					var projectFiles = projects.Where(x => x != null).Select(x => new VisualStudioProjectFiles
					{
						UniqueProjectName = x.UniqueName,
						Files = newLookup[x].Select(y => y.FullPath).Union(existingLookup[x].
							Select(y => y.FullPath)).Distinct().ToArray()
					}).ToArray();

					if (!Utils.ValidateMultibyte(visualStudio, projectFiles, out var multibyteExplanation, false))
					{
						visualStudio.Logger.Info(multibyteExplanation);
						visualStudio.ShowMessage(multibyteExplanation);
						return;
					}

					// Documents whose project is null are left out here and in the validation,
					// though their paths still appear in the warning when no instance is found.
					foreach (IProject proj in projects)
					{
						if (proj != null)
						{
							string cfgGuid = proj.GetConnectedConfigGuid();
							// Projects not connected to a Rhapsody configuration are skipped
							// silently.
							if (Utils.NotEmpty(cfgGuid))
							{
								inst.RoundtripFiles(cfgGuid, newLookup[proj].Select(x => x.FullPath).ToArray(),
									existingLookup[proj].Select(x => x.FullPath).ToArray());
							}
						}
					}
				}
				else
				{
					var sb = new StringBuilder();
					sb.AppendLine("Failed to export the following files, Rhapsody not found.");
					foreach (var f in newFiles)
					{
						sb.AppendLine(f.FullPath);
					}

					foreach (var f in existingFiles)
					{
						sb.AppendLine(f.FullPath);
					}
					visualStudio.Logger.Warning(sb.ToString());
				}
			}
		}
	}
}

using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using System.Linq;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	/// <summary>
	/// Collect configurations and select a rhapsody for synching.
	/// </summary>
	internal class SynchronizeWithRhapsodyTask : TaskBase
	{
		private readonly string[] projectNames;
		private readonly IRhapsodyFactory rhapsodyFactory;
		private readonly bool silentMode;

		/// <summary>
		/// With names given, only those projects are synced; names that resolve to no project
		/// are skipped.
		/// </summary>
		public SynchronizeWithRhapsodyTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, 
			bool silentMode, params string[] projectNames)
			: base(visualStudio)
		{
			this.projectNames = projectNames;
			this.rhapsodyFactory = rhapsodyFactory;
			this.silentMode = silentMode;
		}

		public SynchronizeWithRhapsodyTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory,
			bool silentMode)
			: base(visualStudio)
		{
			// A null list means all connected projects are synced.
			this.projectNames = null;
			this.rhapsodyFactory = rhapsodyFactory;
			this.silentMode = silentMode;
		}

		protected override void doExecute()
		{
			IProject[] projects;
			if (projectNames == null)
			{
				projects = visualStudio.GetConnectedProjects();
			}
			else
			{
				projects = projectNames.Select(x => visualStudio.GetProjectByName(x)).Where(x => x != null).ToArray();
			}

			if (!silentMode)
			{
				if (!confirmation(projects))
				{
					return;
				}
			}

			foreach (var project in projects)
			{
				// Projects without a connected GUID or instance are skipped.
				if (project != null)
				{
					string guid = project.GetConnectedConfigGuid();
					if (Utils.NotEmpty(guid))
					{
						IRhapsodyInstance inst = rhapsodyFactory.FindByConfig(guid);
						if (inst != null)
						{
							inst.SynchronizeConfiguration(guid);
						}
					}
				}
			}
		}

		/// <summary>
		/// With zero projects the prompt reads "0 projects".
		/// </summary>
		private bool confirmation(IProject[] projects)
		{
			return visualStudio.ShowOkCancel($"Synchronize " +
				$"{(projects.Length == 1 ? projects[0].Name : (projects.Length + " projects"))} with rhapsody?");
		}
	}
}

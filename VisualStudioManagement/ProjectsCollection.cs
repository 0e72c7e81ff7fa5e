/*
 * Reads the projects from the automation model outside the lock and then swaps the whole list
 * under syncRoot, so readers never see a half-built list. The constructor fills the list at once
 * through Refresh. Every query takes the same lock and returns a copied array or a single wrapper,
 * so callers can iterate without holding it.
 */
using System.Collections.Generic;
using System.Linq;
using EnvDTE;
using EnvDTE80;

namespace IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement
{
	/// <summary>
	/// The projects of the open solution, each wrapped once as a VisualStudioProject. Projects in
	/// solution folders are included, the folders are not. Refresh re-reads the solution and keeps
	/// the wrapper of every project that is still there.
	/// </summary>
	class ProjectsCollection
	{
		private readonly DTE2 app;
		private readonly VisualStudioManager manager;
		private readonly object syncRoot = new object();
		private List<VisualStudioProject> projects = new List<VisualStudioProject>();

		public ProjectsCollection(DTE2 app, VisualStudioManager manager)
		{
			this.app = app;
			this.manager = manager;
			Refresh();
		}

		public void Refresh()
		{
			var found = new List<Project>();
			Solution solution = app.Solution;
			// A missing or closed solution leaves found empty, so the swap below drops every
			// wrapper.
			if(solution != null && solution.IsOpen)
			{
				foreach(Project project in solution.Projects)
					collect(project, found);
			}

			lock(syncRoot)
			{
				// A wrapper already in the list is reused when Is matches, so its state survives a
				// refresh. Projects that are gone are dropped, and the new list follows the order
				// of the solution.
				projects = found.Select(x => projects.FirstOrDefault(y => y.Is(x)) ?? new VisualStudioProject(manager, x)).ToList();
			}
		}

		private static void collect(Project project, List<Project> found)
		{
			// A solution folder is not added itself; the loop below descends into its items, and
			// nested folders are reached through recursion.
			if(project.Kind != Constants.vsProjectKindSolutionItems)
			{
				found.Add(project);
			}
			else if(project.ProjectItems != null)
			{
				foreach(ProjectItem item in project.ProjectItems)
				{
					if(item.SubProject != null)
						collect(item.SubProject, found);
				}
			}
		}

		public void Add(VisualStudioProject project)
		{
			lock(syncRoot)
			{
				// Duplicates are detected by UniqueName here, while Refresh matches wrappers with
				// Is.
				if(!projects.Any(x => x.UniqueName == project.UniqueName))
					projects.Add(project);
			}
		}

		public IProject[] All()
		{
			lock(syncRoot)
			{
				// The copy lets callers use the result after the lock is released.
				return projects.ToArray();
			}
		}

		public VisualStudioProject[] AllConnected()
		{
			lock(syncRoot)
			{
				return projects.Where(x => x.IsConnectedToRhapsody()).ToArray();
			}
		}

		public IProject[] AllDisconnected()
		{
			lock(syncRoot)
			{
				return projects.Where(x => !x.IsConnectedToRhapsody()).ToArray();
			}
		}

		public IProject ByName(string name)
		{
			lock(syncRoot)
			{
				return projects.FirstOrDefault(x => x.Name == name);
			}
		}

		/// <summary>
		/// Directories are compared without letter case and without a trailing backslash.
		/// </summary>
		public IProject ByDirectory(string directory)
		{
			lock(syncRoot)
			{
				return projects.FirstOrDefault(x => Utils.CompareCaseInsensitive(x.Directory.TrimEnd('\\'), directory?.TrimEnd('\\')));
			}
		}

		public VisualStudioProject getByConfigGuid(string configGuid)
		{
			// The connected projects are copied under the lock, and the GUID search then runs on
			// that copy outside it.
			return AllConnected().FirstOrDefault(x => x.GetConnectedConfigGuid() == configGuid);
		}

		public VisualStudioProject getProject(Project project)
		{
			lock(syncRoot)
			{
				return projects.FirstOrDefault(x => x.Is(project));
			}
		}
	}
}

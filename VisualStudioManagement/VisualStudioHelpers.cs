/*
 * Extension methods on EnvDTE.Project classify a project by comparing Kind with fixed GUID
 * strings. They also read, write or clear named values in the project's Globals store and log each
 * change.
 */
namespace IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement
{
	static class VisualStudioHelpers
	{
		#region public VisualStudioHelpers methods

		internal static bool IsCSharpProject(this EnvDTE.Project project)
		{
			return project != null && (project.Kind == "{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}" || project.Kind == "{20D4826A-C6FA-45db-90F4-C717570B9F32}");
		}

		internal static bool IsCorCppProject(this EnvDTE.Project project)
		{
			return project != null && project.Kind == "{8BC9CEB8-8B4A-11D0-8D11-00A0C91BC942}";
		}

		internal static bool IsConnectedToRhapsody(this EnvDTE.Project project)
		{
			// A null project or a missing setting leaves the empty string, so the result rests on
			// whether a non-empty value is stored under that name.
			string guid = string.Empty;
			if(project != null)
				guid = project.GetProperty("RhapsodyConfigurationGuid");
			return Utils.NotEmpty(guid);
		}

		internal static string GetProperty(this EnvDTE.Project project, string name)
		{
			string guid = "";
			if(project != null)
				if(project.Globals != null)
					if(project.Globals.get_VariableExists(name))
						guid = project.Globals[name] as string;
			return guid;
		}

		internal static void RemoveProperty(this EnvDTE.Project project, string name, IVisualStudioLogger logger)
		{
			if(project != null)
				if(project.Globals != null)
					if(project.Globals.get_VariableExists(name))
					{
						logger.Trace(string.Format("Removing project setting {0}.{1}", project.Name, name));
						// The variable is blanked and marked not to persist rather than deleted.
						project.Globals[name] = "";
						project.Globals.set_VariablePersists(name, false);
					}
		}

		public static void SetProperty(this EnvDTE.Project project, string name, string value, IVisualStudioLogger logger)
		{
			if(project != null)
				if(project.Globals != null)
				{
					if(project.Globals.get_VariableExists(name))
					{
						// Writes only when the value differs, so an unchanged setting logs
						// nothing; a new variable is marked to persist.
						if((string)project.Globals[name] != value)
						{
							logger.Trace(string.Format("Updating project setting {0}.{1} = '{2}'", project.Name, name, value));
							project.Globals[name] = value;
						}
					}
					else
					{
						logger.Trace(string.Format("Adding project setting {0}.{1} = '{2}'", project.Name, name, value));
						project.Globals[name] = value;
						project.Globals.set_VariablePersists(name, true);
					}
				}
		}
		#endregion
	}
}

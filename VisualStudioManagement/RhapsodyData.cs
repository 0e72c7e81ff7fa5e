/*
 * The position of each name in Names is the index that one property below uses. The constructor
 * reads all of them, so every key is present in values from then on. Nothing reaches the project
 * until Save is called, except through Remove, which writes at once.
 */
using System.Collections.Generic;

namespace IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement
{
	/// <summary>
	/// The connection of a project to a model configuration, kept in the project's Globals under
	/// names that start with "Rhapsody". The values are read when it is created; the setters change
	/// them in memory, Save writes them and Remove deletes them. Lists are stored joined with ';'.
	/// </summary>
	class RhapsodyData : IRhapsodyData
	{
		/// <summary>
		/// Reordering or inserting entries shifts the indexes used by the properties below
		/// (Names[0] to Names[10]).
		/// </summary>
		private static readonly string[] Names =
		{
			"RhapsodyConfigurationGuid", "RhapsodyConfigurationFullName", "RhapsodyRelativeOrAbsoluteProjectPath",
			"RhapsodyLanguage", "RhapsodyGeneratedFiles", "RhapsodyAdditionalLibraryDirectories",
			"RhapsodyAdditionalIncludeDirectories", "RhapsodyAdditionalDependencies", "RhapsodyPreprocessorDefinitions",
			"RhapsodySpecificationExtensions", "RhapsodyImplementationExtensions"
		};

		private readonly EnvDTE.Project project;
		private readonly IVisualStudioLogger logger;
		private readonly Dictionary<string, string> values = new Dictionary<string, string>();

		public RhapsodyData(EnvDTE.Project project, IVisualStudioLogger logger)
		{
			this.project = project;
			this.logger = logger;
			foreach(string name in Names)
				values[name] = project.GetProperty(name) ?? string.Empty;
		}

		private string get(string name)
		{
			// The lookup cannot miss, because the constructor has added every name.
			return values[name];
		}

		private void set(string name, string value)
		{
			// Null is stored as an empty string, the same as a value that is absent from the
			// project.
			values[name] = value ?? string.Empty;
		}

		private string[] getList(string name)
		{
			return ExtensionUtils.SplitNoEmpty(values[name], ';');
		}

		private void setList(string name, string[] value)
		{
			// A null array is stored as an empty string, and ["a", "b"] is stored as "a;b". An
			// item that contains ';' therefore comes back from getList as more than one item.
			values[name] = string.Join(";", value ?? new string[0]);
		}

		public string ConfigurationGuid { get => get(Names[0]); set => set(Names[0], value); }
		public string ConfigurationFullName { get => get(Names[1]); set => set(Names[1], value); }
		public string RelativeOrAbsoluteProjectPath { get => get(Names[2]); set => set(Names[2], value); }
		public string RhapsodyLanguage { get => get(Names[3]); set => set(Names[3], value); }
		public string[] GeneratedFiles { get => getList(Names[4]); set => setList(Names[4], value); }
		public string[] AdditionalLibraryDirectories { get => getList(Names[5]); set => setList(Names[5], value); }
		public string[] AdditionalIncludeDirectories { get => getList(Names[6]); set => setList(Names[6], value); }
		public string[] AdditionalDependencies { get => getList(Names[7]); set => setList(Names[7], value); }
		public string[] PreprocessorDefinitions { get => getList(Names[8]); set => setList(Names[8], value); }
		public string[] SpecificationExtensions { get => getList(Names[9]); set => setList(Names[9], value); }
		public string[] ImplementationExtensions { get => getList(Names[10]); set => setList(Names[10], value); }

		public void Save()
		{
			// Writes all eleven names, including the empty ones.
			foreach(string name in Names)
				project.SetProperty(name, values[name], logger);
		}

		public void Remove()
		{
			foreach(string name in Names)
			{
				project.RemoveProperty(name, logger);
				// Memory is cleared too, so the getters return empty values afterward. A later
				// Save would write those empty values back to the project.
				values[name] = string.Empty;
			}
		}
	}
}

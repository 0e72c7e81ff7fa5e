// Stand-in for Visual Studio's solution and projects: a real .sln and the .vcxproj files it names
// are read when the solution opens; changes to projects stay in memory, but for the variables that
// persist, written back when the solution closes. File paths are given in
// Windows form (backslashes), as Visual Studio gives them; MONO_IOMAP lets the file system take them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using StandIns;

namespace VisualStudioStandIn
{
    [StandsFor("EnvDTE.Solution")]
    public class Solution : Automation
    {
        internal const string SolutionFolderKind = "{66A26720-8FB5-11D2-AA7E-00C04F688DDE}";
        private readonly VisualStudio vs;
        internal readonly List<Project> AllProjects = new List<Project>();
        internal readonly List<SolutionConfiguration> Configurations = new List<SolutionConfiguration>();
        internal SolutionConfiguration Active;
        /// <summary>Project GUID and solution configuration to the project's configuration.</summary>
        internal readonly Dictionary<string, string> ProjectConfigurations = new Dictionary<string, string>();
        private readonly Dictionary<Project, Project> folderOf = new Dictionary<Project, Project>();

        internal Solution(VisualStudio vs)
        {
            this.vs = vs;
            SolutionBuild = new SolutionBuild(vs, this);
        }

        internal static string VsPath(string path) => Path.GetFullPath(path).Replace('/', '\\');

        public string FileName { get; private set; } = string.Empty;
        public string FullName => FileName;
        public bool IsOpen => FileName.Length > 0;
        public SolutionBuild SolutionBuild { get; }
        internal string Directory => Path.GetDirectoryName(FileName);

        /// <summary>The projects at the top of the solution, solution folders included.</summary>
        public Items Projects => new Items(AllProjects.Where(x => !folderOf.ContainsKey(x)));

        public void Open(string fileName) => vs.OpenSolution(fileName);

        internal IEnumerable<Project> Nested(Project folder) => folderOf.Where(x => x.Value == folder).Select(x => x.Key).ToArray();

        /// <summary>Reads the solution's projects, configurations and solution folders.</summary>
        internal void Load(string fileName)
        {
            FileName = VsPath(fileName);
            string[] lines = File.ReadAllLines(FileName);
            var byGuid = new Dictionary<string, Project>();
            foreach (string line in lines)
            {
                Match project = Regex.Match(line, "^Project\\(\"(?<kind>[^\"]+)\"\\)\\s*=\\s*\"(?<name>[^\"]+)\",\\s*\"(?<path>[^\"]+)\",\\s*\"(?<guid>[^\"]+)\"");
                if (project.Success)
                {
                    string kind = project.Groups["kind"].Value.ToUpperInvariant();
                    string path = Path.Combine(Directory, project.Groups["path"].Value);
                    Project item = kind == "{2150E333-8FDC-42A3-9474-1A3956D46DE8}"
                        ? new Project(vs, project.Groups["name"].Value, SolutionFolderKind, null, project.Groups["path"].Value)
                        : new Project(vs, project.Groups["name"].Value, kind, path, project.Groups["path"].Value);
                    item.Guid = project.Groups["guid"].Value.ToUpperInvariant();
                    byGuid[item.Guid] = item;
                    AllProjects.Add(item);
                }
            }

            string section = null;
            foreach (string line in lines.Select(x => x.Trim()))
            {
                if (line.StartsWith("GlobalSection("))
                    section = line.Substring(14, line.IndexOf(')') - 14);
                else if (line == "EndGlobalSection")
                    section = null;
                else if (section != null && line.Contains("="))
                {
                    string key = line.Substring(0, line.IndexOf('=')).Trim();
                    string value = line.Substring(line.IndexOf('=') + 1).Trim();
                    if (section == "SolutionConfigurationPlatforms")
                        Configurations.Add(new SolutionConfiguration(vs, key));
                    else if (section == "ProjectConfigurationPlatforms" && key.EndsWith(".ActiveCfg"))
                        ProjectConfigurations[key.Substring(0, key.Length - 10).ToUpperInvariant()] = value;
                    else if (section == "NestedProjects" && byGuid.ContainsKey(key.ToUpperInvariant()) && byGuid.ContainsKey(value.ToUpperInvariant()))
                        folderOf[byGuid[key.ToUpperInvariant()]] = byGuid[value.ToUpperInvariant()];
                }
            }
            if (Configurations.Count == 0)
                Configurations.Add(new SolutionConfiguration(vs, "Debug|x86"));
            Active = Configurations[0];
        }

        internal void Add(Project project)
        {
            AllProjects.Add(project);
            foreach (var configuration in Configurations)
            {
                var match = project.Configurations.FirstOrDefault(x => x.Name == configuration.Name && x.MatchesSolutionPlatform(configuration.PlatformName));
                if (match != null)
                    ProjectConfigurations[project.Guid + "." + configuration.FullName.ToUpperInvariant()] = match.FullName;
            }
        }

        internal void Remove(Project project)
        {
            AllProjects.Remove(project);
            folderOf.Remove(project);
        }
    }

    [StandsFor("EnvDTE.SolutionConfiguration", "EnvDTE80.SolutionConfiguration2")]
    public class SolutionConfiguration : Automation
    {
        private readonly VisualStudio vs;

        internal SolutionConfiguration(VisualStudio vs, string fullName)
        {
            this.vs = vs;
            Name = fullName.Split('|')[0];
            PlatformName = fullName.Split('|')[1];
        }

        public string Name { get; }
        public string PlatformName { get; }
        internal string FullName => Name + "|" + PlatformName;

        public void Activate()
        {
            vs.Solution.Active = this;
            vs.Print($"The active solution configuration is {FullName}.");
        }
    }

    [StandsFor("EnvDTE.SolutionBuild")]
    public class SolutionBuild : Automation
    {
        private readonly VisualStudio vs;
        private readonly Solution solution;

        internal SolutionBuild(VisualStudio vs, Solution solution)
        {
            this.vs = vs;
            this.solution = solution;
            BuildDependencies = new BuildDependencies(vs);
        }

        public SolutionConfiguration ActiveConfiguration => solution.Active;
        public Items SolutionConfigurations => new Items(solution.Configurations);
        public BuildDependencies BuildDependencies { get; }
        public EnvDTE.vsBuildState BuildState { get; private set; } = EnvDTE.vsBuildState.vsBuildStateNotStarted;

        /// <summary>A build here only tells what Visual Studio would build; it compiles nothing.</summary>
        private void Build(string what)
        {
            BuildState = EnvDTE.vsBuildState.vsBuildStateInProgress;
            vs.Print(what);
            BuildState = EnvDTE.vsBuildState.vsBuildStateDone;
        }

        public void Clean(bool waitForCleanToFinish) => Build(solution.IsOpen ? $"Build: cleans the solution ({solution.Active.FullName})." : "Build: no solution is open, nothing to clean.");

        public void BuildProject(string solutionConfiguration, string projectUniqueName, bool waitForBuildToFinish)
        {
            Project project = solution.AllProjects.First(x => x.UniqueName == projectUniqueName);
            string dependencies = string.Join(", ", BuildDependencies.Of(project));
            Build($"Build: builds {projectUniqueName} ({solutionConfiguration})" + (dependencies.Length > 0 ? $" after {dependencies}." : "."));
        }

        public void Run() => Build(solution.IsOpen ? $"Build: builds the solution ({solution.Active.FullName}) and runs it." : "Build: no solution is open, nothing to build or run.");
    }

    [StandsFor("EnvDTE.BuildDependencies")]
    public class BuildDependencies : Automation
    {
        private readonly VisualStudio vs;
        private readonly Dictionary<string, BuildDependency> dependencies = new Dictionary<string, BuildDependency>();

        internal BuildDependencies(VisualStudio vs)
        {
            this.vs = vs;
        }

        public BuildDependency Item(object index)
        {
            // Only a unique name works as the index here, and a name that matches no project still
            // gets a new, empty entry, unlike Visual Studio, which holds one entry for each
            // project of the solution.
            string name = (string)index;
            if (!dependencies.TryGetValue(name, out BuildDependency dependency))
                dependencies.Add(name, dependency = new BuildDependency(vs, name));
            return dependency;
        }

        internal IEnumerable<string> Of(Project project) => dependencies.TryGetValue(project.UniqueName, out BuildDependency d) ? d.Required : Enumerable.Empty<string>();
    }

    [StandsFor("EnvDTE.BuildDependency")]
    public class BuildDependency : Automation
    {
        private readonly VisualStudio vs;
        private readonly string project;
        internal readonly List<string> Required = new List<string>();

        internal BuildDependency(VisualStudio vs, string project)
        {
            this.vs = vs;
            this.project = project;
        }

        public void AddProject(string projectUniqueName)
        {
            if (!Required.Contains(projectUniqueName))
                Required.Add(projectUniqueName);
            vs.Print($"{project} now depends on {projectUniqueName}.");
        }
    }

    /// <summary>A project of the solution, or a solution folder.</summary>
    [StandsFor("EnvDTE.Project")]
    public class Project : Automation
    {
        private readonly VisualStudio vs;
        internal string Guid;
        internal readonly List<ProjectConfiguration> Configurations = new List<ProjectConfiguration>();
        internal readonly Dictionary<string, object> Variables = new Dictionary<string, object>();
        internal readonly HashSet<string> Persisting = new HashSet<string>();
        internal VcProject Vc;

        internal Project(VisualStudio vs, string name, string kind, string fileName, string uniqueName)
        {
            this.vs = vs;
            Name = name;
            Kind = kind;
            FileName = fileName == null ? string.Empty : Solution.VsPath(fileName);
            UniqueName = uniqueName;
            ProjectItems = new ProjectItems(vs, this, null);
            ConfigurationManager = new ConfigurationManager(vs, this);
            Globals = new Globals(this);
            if (kind == Solution.SolutionFolderKind)
                Vc = null;
            else if (File.Exists(FileName) && FileName.EndsWith(".vcxproj", StringComparison.OrdinalIgnoreCase))
                Vc = VcProject.Load(vs, this);
        }

        public string Name { get; internal set; }
        public string Kind { get; }
        public string FileName { get; internal set; }
        public string FullName => FileName;
        public string UniqueName { get; internal set; }
        public object Object => Vc;
        public ProjectItems ProjectItems { get; }
        public ConfigurationManager ConfigurationManager { get; }
        public Globals Globals { get; }
        public object DTE => vs.Dte;
        internal string Directory => Path.GetDirectoryName(FileName).Replace('/', '\\');

        /// <summary>The project's configuration that the active solution configuration builds.</summary>
        internal ProjectConfiguration Active
        {
            get
            {
                var solution = vs.Solution.Active;
                string mapped = vs.Solution.ProjectConfigurations.TryGetValue(Guid + "." + solution.FullName.ToUpperInvariant(), out string name) ? name : null;
                return Configurations.FirstOrDefault(x => x.FullName == mapped)
                    ?? Configurations.FirstOrDefault(x => x.Name == solution.Name && x.MatchesSolutionPlatform(solution.PlatformName))
                    ?? Configurations.FirstOrDefault();
            }
        }
    }

    [StandsFor("EnvDTE.Configuration")]
    public class ProjectConfiguration : Automation
    {
        internal ProjectConfiguration(string name, string platform)
        {
            Name = name;
            PlatformName = platform;
        }

        internal string Name { get; }
        public string ConfigurationName => Name;
        public string PlatformName { get; }
        internal string FullName => Name + "|" + PlatformName;
        internal bool MatchesSolutionPlatform(string platform) => PlatformName == platform || PlatformName == "Win32" && platform == "x86";
    }

    [StandsFor("EnvDTE.ConfigurationManager")]
    public class ConfigurationManager : Automation
    {
        private readonly VisualStudio vs;
        private readonly Project project;

        internal ConfigurationManager(VisualStudio vs, Project project)
        {
            this.vs = vs;
            this.project = project;
        }

        public ProjectConfiguration ActiveConfiguration => project.Active;
        public object PlatformNames => project.Configurations.Select(x => x.PlatformName).Distinct().ToArray();
        /// <summary>
        /// A fixed pair in this stub, whatever the project, unlike Visual Studio, which lists the
        /// platforms that can be added to the project.
        /// </summary>
        public object SupportedPlatforms => new[] { "Win32", "x64" };

        /// <summary>Copies the configurations of one platform to a new one.</summary>
        public object AddPlatform(string newName, string existingName, bool propagate)
        {
            foreach (var configuration in project.Configurations.Where(x => x.PlatformName == existingName).ToArray())
            {
                project.Configurations.Add(new ProjectConfiguration(configuration.Name, newName));
                project.Vc?.CopyConfiguration(configuration.FullName, configuration.Name + "|" + newName);
            }
            vs.Print($"{project.Name} now has the platform {newName}.");
            // Always null here, unlike Visual Studio, which returns a Configurations collection.
            return null;
        }
    }

    /// <summary>The project's variables; those that persist would be saved with the project.</summary>
    [StandsFor("EnvDTE.Globals")]
    public class Globals : Automation
    {
        private readonly Project project;

        internal Globals(Project project)
        {
            this.project = project;
        }

        public bool get_VariableExists(string name) => project.Variables.ContainsKey(name);
        public object get_VariableValue(string name) => project.Variables.TryGetValue(name, out object value) ? value : null;
        public void set_VariableValue(string name, object value) => project.Variables[name] = value;

        public void set_VariablePersists(string name, bool value)
        {
            if (value)
                project.Persisting.Add(name);
            else
                project.Persisting.Remove(name);
        }
    }

    /// <summary>The items of a project or of a folder.</summary>
    [StandsFor("EnvDTE.ProjectItems")]
    public class ProjectItems : Automation, System.Collections.IEnumerable
    {
        private readonly VisualStudio vs;
        private readonly Project project;
        internal readonly ProjectItem Folder;
        internal readonly List<ProjectItem> Items = new List<ProjectItem>();

        internal ProjectItems(VisualStudio vs, Project project, ProjectItem folder)
        {
            this.vs = vs;
            this.project = project;
            Folder = folder;
        }

        private IEnumerable<ProjectItem> Current => project.Kind == Solution.SolutionFolderKind && Folder == null
            ? vs.Solution.Nested(project).Select(x => new ProjectItem(vs, project, x.Name, ProjectItem.SubProjectKind) { SubProject = x })
            : Items.ToArray();

        public int Count => Current.Count();
        public System.Collections.IEnumerator GetEnumerator() => Current.GetEnumerator();

        /// <summary>Adds an existing file to this folder of the project.</summary>
        public ProjectItem AddFromFile(string fileName) => project.Vc.Add(fileName, Folder);
    }

    [StandsFor("EnvDTE.ProjectItem")]
    public class ProjectItem : Automation
    {
        internal const string FileKind = "{6BB5F8EE-4483-11D3-8BCF-00C04F8EC28C}";
        internal const string FolderKind = "{6BB5F8F0-4483-11D3-8BCF-00C04F8EC28C}";
        internal const string SubProjectKind = "{66A26722-8FB5-11D2-AA7E-00C04F688DDE}";
        private readonly VisualStudio vs;
        internal string Path;
        internal VcFile File;

        internal ProjectItem(VisualStudio vs, Project project, string name, string kind, string path = null)
        {
            this.vs = vs;
            ContainingProject = project;
            Name = name;
            Kind = kind;
            Path = path;
            ProjectItems = new ProjectItems(vs, project, this);
        }

        public string Name { get; }
        public string Kind { get; }
        public Project ContainingProject { get; }
        public ProjectItems ProjectItems { get; }
        public Project SubProject { get; internal set; }
        public short FileCount => (short)(Path == null ? 0 : 1);

        /// <summary>Visual Studio counts the file names from 1; index 0 gives the file too.</summary>
        public string get_FileNames(short index) => Path;

        public Document Document => vs.FindDocument(Path);

        /// <summary>
        /// The view kind is ignored: every item opens in the one window of its document, unlike
        /// Visual Studio, which opens it in the view asked for.
        /// </summary>
        public Window Open(string viewKind) => vs.OpenDocument(Path).Window;
    }
}

// Stand-in for Visual Studio's C/C++ project model (VCProjectEngine): the files, configurations,
// compiler and linker settings read from a .vcxproj (and its .filters, for the folders).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.VisualStudio.VCProjectEngine;
using StandIns;

namespace VisualStudioStandIn
{
    [StandsFor("Microsoft.VisualStudio.VCProjectEngine.VCProject")]
    public class VcProject : Automation
    {
        private static readonly XNamespace ns = "http://schemas.microsoft.com/developer/msbuild/2003";
        private readonly VisualStudio vs;
        private readonly Project project;
        internal readonly List<VcFile> AllFiles = new List<VcFile>();
        internal readonly List<VcConfiguration> AllConfigurations = new List<VcConfiguration>();

        private VcProject(VisualStudio vs, Project project)
        {
            this.vs = vs;
            this.project = project;
        }

        public string Name => project.Name;
        public object Files => new Collection(AllFiles);
        public object Configurations => new Collection(AllConfigurations);

        public bool CanAddFile(string fileName) => !AllFiles.Any(x => string.Equals(x.FullPath, Solution.VsPath(fileName), StringComparison.OrdinalIgnoreCase));

        public object AddFile(string fileName) => Add(fileName, null).File;

        /// <summary>Adds a file to a folder of the project (null: the project itself).</summary>
        internal ProjectItem Add(string fileName, ProjectItem folder)
        {
            string path = Solution.VsPath(fileName);
            var item = new ProjectItem(vs, project, Path.GetFileName(path), ProjectItem.FileKind, path);
            var file = new VcFile(this, path, item);
            item.File = file;
            AllFiles.Add(file);
            (folder?.ProjectItems ?? project.ProjectItems).Items.Add(item);
            vs.Print($"{project.Name}: adds {file.RelativePath}" + (folder != null ? $" to {folder.Name}." : "."));
            vs.Events.ProjectItemsEvents.RaiseItemAdded(item);
            return item;
        }

        internal void Remove(VcFile file)
        {
            AllFiles.Remove(file);
            RemoveItem(project.ProjectItems, file.Item);
            vs.Print($"{project.Name}: removes {file.RelativePath}.");
            vs.Events.ProjectItemsEvents.RaiseItemRemoved(file.Item);
        }

        private static bool RemoveItem(ProjectItems items, ProjectItem item) => items.Items.Remove(item) || items.Items.Any(x => RemoveItem(x.ProjectItems, item));

        internal string Directory => Path.GetDirectoryName(project.FileName).Replace('/', '\\');

        internal void CopyConfiguration(string from, string to)
        {
            var source = AllConfigurations.First(x => x.Name == from);
            AllConfigurations.Add(new VcConfiguration(this, to, source));
        }

        /// <summary>The configuration of the name, for the active platform first.</summary>
        internal VcConfiguration Find(string name) => AllConfigurations.FirstOrDefault(x => x.Name == name)
            ?? AllConfigurations.FirstOrDefault(x => x.Name == name + "|" + project.Active?.PlatformName)
            ?? AllConfigurations.FirstOrDefault(x => x.Name.StartsWith(name + "|"));

        internal string Evaluate(string text, VcConfiguration configuration)
        {
            var macros = new Dictionary<string, string>
            {
                ["ProjectDir"] = Directory + "\\",
                ["SolutionDir"] = Path.GetDirectoryName(vs.Solution.FileName).Replace('/', '\\') + "\\",
                ["ProjectName"] = project.Name,
                ["Configuration"] = configuration.Name.Split('|')[0],
                ["Platform"] = configuration.Name.Split('|')[1],
            };
            // Only these five macros are known in this stub, and any other $(...) becomes an empty
            // string, unlike Visual Studio, which evaluates every MSBuild property and macro of
            // the configuration, such as $(OutDir) or $(VCInstallDir).
            return System.Text.RegularExpressions.Regex.Replace(text ?? string.Empty, @"\$\((\w+)\)", x => macros.TryGetValue(x.Groups[1].Value, out string value) ? value : string.Empty);
        }

        /// <summary>Writes the variables that persist back into the project file, as saving the project does.</summary>
        internal void SaveVariables()
        {
            if (!File.Exists(project.FileName))
                return;
            XDocument document = XDocument.Load(project.FileName);
            var saved = new XElement(ns + "UserProperties", project.Persisting.Where(project.Variables.ContainsKey).Select(x => new XAttribute(x, Convert.ToString(project.Variables[x]))));
            XElement visualStudio = document.Root.Elements(ns + "ProjectExtensions").Elements(ns + "VisualStudio").FirstOrDefault();
            if (XNode.DeepEquals(visualStudio?.Element(ns + "UserProperties") ?? new XElement(ns + "UserProperties"), saved))
                return;
            if (visualStudio == null)
                document.Root.Add(new XElement(ns + "ProjectExtensions", visualStudio = new XElement(ns + "VisualStudio")));
            visualStudio.Elements(ns + "UserProperties").Remove();
            visualStudio.Add(saved);
            document.Save(project.FileName);
        }

        internal static VcProject Load(VisualStudio vs, Project project)
        {
            var vc = new VcProject(vs, project);
            XDocument document = XDocument.Load(project.FileName);
            foreach (XElement properties in document.Root.Elements(ns + "ProjectExtensions").Elements(ns + "VisualStudio").Elements(ns + "UserProperties"))
            {
                foreach (XAttribute variable in properties.Attributes())
                {
                    project.Variables[variable.Name.LocalName] = variable.Value;
                    project.Persisting.Add(variable.Name.LocalName);
                }
            }

            foreach (XElement configuration in document.Descendants(ns + "ProjectConfiguration"))
            {
                string name = (string)configuration.Attribute("Include");
                project.Configurations.Add(new ProjectConfiguration(name.Split('|')[0], name.Split('|')[1]));
                var vcConfiguration = new VcConfiguration(vc, name, null);
                string condition = $"'$(Configuration)|$(Platform)'=='{name}'";
                // Settings are read only from groups whose Condition, with spaces removed, equals
                // this exact text, so conditions written another way, groups without a condition
                // and imported property sheets are not read in this stub, unlike Visual Studio,
                // which evaluates the whole project.
                XElement general = document.Root.Elements(ns + "PropertyGroup").FirstOrDefault(x => (string)x.Attribute("Label") == "Configuration" && ((string)x.Attribute("Condition"))?.Replace(" ", "") == condition);
                vcConfiguration.SetType((string)general?.Element(ns + "ConfigurationType"));
                XElement definitions = document.Root.Elements(ns + "ItemDefinitionGroup").FirstOrDefault(x => ((string)x.Attribute("Condition"))?.Replace(" ", "") == condition);
                vcConfiguration.Compiler.Load(definitions?.Element(ns + "ClCompile"));
                vcConfiguration.Linker.Load(definitions?.Element(ns + "Link"));
                vc.AllConfigurations.Add(vcConfiguration);
            }

            var folders = new Dictionary<string, string>();
            string filters = project.FileName + ".filters";
            if (File.Exists(filters))
            {
                foreach (XElement item in XDocument.Load(filters).Root.Elements(ns + "ItemGroup").Elements().Where(x => x.Element(ns + "Filter") != null))
                    folders[(string)item.Attribute("Include")] = (string)item.Element(ns + "Filter");
            }
            foreach (XElement item in document.Root.Elements(ns + "ItemGroup").Elements().Where(x => x.Name == ns + "ClCompile" || x.Name == ns + "ClInclude" || x.Name == ns + "None"))
            {
                string include = (string)item.Attribute("Include");
                ProjectItem folder = null;
                if (folders.TryGetValue(include, out string filter))
                {
                    foreach (string name in filter.Split('\\'))
                    {
                        ProjectItems parent = folder?.ProjectItems ?? project.ProjectItems;
                        folder = parent.Items.FirstOrDefault(x => x.Name == name && x.Kind == ProjectItem.FolderKind);
                        if (folder == null)
                            parent.Items.Add(folder = new ProjectItem(vs, project, name, ProjectItem.FolderKind));
                    }
                }
                string path = Solution.VsPath(Path.Combine(Path.GetDirectoryName(project.FileName), include));
                var projectItem = new ProjectItem(vs, project, Path.GetFileName(path), ProjectItem.FileKind, path);
                projectItem.File = new VcFile(vc, path, projectItem);
                vc.AllFiles.Add(projectItem.File);
                (folder?.ProjectItems ?? project.ProjectItems).Items.Add(projectItem);
            }
            return vc;
        }
    }

    /// <summary>A collection of the project model (IVCCollection): enumerable, and found by name.</summary>
    [StandsFor("Microsoft.VisualStudio.VCProjectEngine.IVCCollection")]
    public class Collection : Automation, System.Collections.IEnumerable
    {
        private readonly System.Collections.IEnumerable items;

        internal Collection(System.Collections.IEnumerable items)
        {
            this.items = items;
        }

        public System.Collections.IEnumerator GetEnumerator() => items.Cast<object>().ToArray().GetEnumerator();

        /// <summary>
        /// Items are found here only by a string name: configurations through Find, other items by
        /// their class name, so a tool is found as "VCCLCompilerTool" but a file name finds
        /// nothing, and a numeric index fails the string cast, unlike IVCCollection, which also
        /// takes a numeric index.
        /// </summary>
        public object Item(object index) => items is List<VcConfiguration> configurations
            ? configurations.First().Project.Find((string)index)
            : items.Cast<object>().FirstOrDefault(x => x.GetType().Name == (string)index);
    }

    [StandsFor("Microsoft.VisualStudio.VCProjectEngine.VCFile")]
    public class VcFile : Automation
    {
        private readonly VcProject project;
        internal readonly ProjectItem Item;

        internal VcFile(VcProject project, string fullPath, ProjectItem item)
        {
            this.project = project;
            FullPath = fullPath;
            Item = item;
        }

        public string FullPath { get; }
        public string Name => Path.GetFileName(FullPath);
        public string Extension => Path.GetExtension(FullPath);
        public string RelativePath => FullPath.StartsWith(project.Directory + "\\", StringComparison.OrdinalIgnoreCase) ? FullPath.Substring(project.Directory.Length + 1) : FullPath;

        public eFileType FileType
        {
            get
            {
                // Only the listed C and C++ extensions are told apart in this stub, so every other
                // file, such as a resource script, gives eFileTypeDefault, while Visual Studio's
                // eFileType names further kinds of file.
                switch (Extension.ToLowerInvariant())
                {
                    case ".c": case ".cpp": case ".cc": case ".cxx": return eFileType.eFileTypeCppCode;
                    case ".h": case ".hpp": case ".hxx": return eFileType.eFileTypeCppHeader;
                    default: return eFileType.eFileTypeDefault;
                }
            }
        }

        public void Remove() => project.Remove(this);
    }

    [StandsFor("Microsoft.VisualStudio.VCProjectEngine.VCConfiguration")]
    public class VcConfiguration : Automation
    {
        internal readonly VcProject Project;

        internal VcConfiguration(VcProject project, string name, VcConfiguration copy)
        {
            Project = project;
            Name = name;
            Compiler = new VCCLCompilerTool(copy?.Compiler);
            Linker = new VCLinkerTool(copy?.Linker);
            ConfigurationType = copy?.ConfigurationType ?? ConfigurationTypes.typeApplication;
            Platform = new VcPlatform(this);
        }

        public string Name { get; }
        public ConfigurationTypes ConfigurationType { get; private set; }
        public object Platform { get; }
        /// <summary>
        /// This stub's Tools holds only the compiler and the linker, while a real configuration
        /// also lists its other tools, such as the librarian and the resource compiler.
        /// </summary>
        public object Tools => new Collection(new object[] { Compiler, Linker });
        internal VCCLCompilerTool Compiler { get; }
        internal VCLinkerTool Linker { get; }

        internal void SetType(string type)
        {
            ConfigurationType = type == "DynamicLibrary" ? ConfigurationTypes.typeDynamicLibrary
                : type == "StaticLibrary" ? ConfigurationTypes.typeStaticLibrary
                : type == "Utility" ? ConfigurationTypes.typeGeneric : ConfigurationTypes.typeApplication;
        }
    }

    [StandsFor("Microsoft.VisualStudio.VCProjectEngine.VCPlatform")]
    public class VcPlatform : Automation
    {
        private readonly VcConfiguration configuration;

        internal VcPlatform(VcConfiguration configuration)
        {
            this.configuration = configuration;
        }

        public string Name => configuration.Name.Split('|')[1];
        /// <summary>The standard directories of the platform, which the extension leaves out.</summary>
        public string IncludeDirectories => "$(VCInstallDir)include;$(WindowsSdkDir)include";
        public string Evaluate(string text) => configuration.Project.Evaluate(text, configuration);
    }

    /// <summary>
    /// The compiler settings. Lists are ';'-separated; MSBuild's inherited values (%(...)) are left
    /// out.
    /// </summary>
#pragma warning disable IDE1006
    [StandsFor("Microsoft.VisualStudio.VCProjectEngine.VCCLCompilerTool")]
    public class VCCLCompilerTool : Automation
    {
        internal VCCLCompilerTool(VCCLCompilerTool copy)
        {
            if (copy != null)
                foreach (var property in GetType().GetProperties().Where(x => x.CanWrite))
                    property.SetValue(this, property.GetValue(copy));
        }

        public string AdditionalIncludeDirectories { get; set; } = string.Empty;
        public string PreprocessorDefinitions { get; set; } = string.Empty;
        public string UndefinePreprocessorDefinitions { get; set; } = string.Empty;
        public cppExceptionHandling ExceptionHandling { get; set; } = cppExceptionHandling.cppExceptionHandlingYes;
        public CompileAsOptions CompileAs { get; set; } = CompileAsOptions.compileAsDefault;
        public pchOption UsePrecompiledHeader { get; set; } = pchOption.pchNone;
        public string PrecompiledHeaderThrough { get; set; } = string.Empty;

        internal void Load(XElement settings)
        {
            if (settings == null)
                return;
            XNamespace ns = settings.Name.Namespace;
            AdditionalIncludeDirectories = List(settings, "AdditionalIncludeDirectories", ";");
            PreprocessorDefinitions = List(settings, "PreprocessorDefinitions", ";");
            UndefinePreprocessorDefinitions = List(settings, "UndefinePreprocessorDefinitions", ";");
            string exceptions = (string)settings.Element(ns + "ExceptionHandling");
            ExceptionHandling = exceptions == "Async" ? cppExceptionHandling.cppExceptionHandlingYesWithSEH
                : exceptions == "false" ? cppExceptionHandling.cppExceptionHandlingNo : cppExceptionHandling.cppExceptionHandlingYes;
            string compileAs = (string)settings.Element(ns + "CompileAs");
            CompileAs = compileAs == "CompileAsC" ? CompileAsOptions.compileAsC : compileAs == "CompileAsCpp" ? CompileAsOptions.compileAsCPlusPlus : CompileAsOptions.compileAsDefault;
            string pch = (string)settings.Element(ns + "PrecompiledHeader");
            UsePrecompiledHeader = pch == "Use" ? pchOption.pchUseUsingSpecific : pch == "Create" ? pchOption.pchCreateUsingSpecific : pchOption.pchNone;
            PrecompiledHeaderThrough = (string)settings.Element(ns + "PrecompiledHeaderFile") ?? (UsePrecompiledHeader == pchOption.pchNone ? string.Empty : "stdafx.h");
        }

        /// <summary>An MSBuild list, without the inherited values, joined with the separator.</summary>
        internal static string List(XElement settings, string name, string separator)
        {
            string value = (string)settings.Element(settings.Name.Namespace + name) ?? string.Empty;
            return string.Join(separator, value.Split(';').Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("%(")));
        }
    }

    /// <summary>The linker settings. The additional dependencies are separated by spaces.</summary>
    [StandsFor("Microsoft.VisualStudio.VCProjectEngine.VCLinkerTool")]
    public class VCLinkerTool : Automation
    {
        internal VCLinkerTool(VCLinkerTool copy)
        {
            if (copy != null)
                foreach (var property in GetType().GetProperties().Where(x => x.CanWrite))
                    property.SetValue(this, property.GetValue(copy));
        }

        public string AdditionalLibraryDirectories { get; set; } = string.Empty;
        public string AdditionalDependencies { get; set; } = string.Empty;
        public string EntryPointSymbol { get; set; } = string.Empty;

        internal void Load(XElement settings)
        {
            if (settings == null)
                return;
            AdditionalLibraryDirectories = VCCLCompilerTool.List(settings, "AdditionalLibraryDirectories", ";");
            AdditionalDependencies = VCCLCompilerTool.List(settings, "AdditionalDependencies", " ");
            EntryPointSymbol = (string)settings.Element(settings.Name.Namespace + "EntryPointSymbol") ?? string.Empty;
        }
    }
}

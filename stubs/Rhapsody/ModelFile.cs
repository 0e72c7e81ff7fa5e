// Stand-in for Rhapsody's model files: one element, property, tag or setting a line.
//
//   project <name> language=<C++|C|C#|Java|Ada> [dmca=<mode>] [active=<component>.<configuration>]
//   package <name>                     (the components and classes after it go into the package)
//   component <name> [type=executable|library]
//   configuration <name> [directory=<folder>]
//   class <name> [file=<source>]...     (relative to the model's folder)
//   property <key> <value>             (of the last element)
//   tag <name> <value>                 (of the last element)
//   stereotype <name>                  (of the last element)
//   setting <field> <value>            (build settings of the last configuration, see Application.SendConfigInfo)
//   generated <file>                   (a file generated for the last configuration)
// Elements may carry guid=<guid>. Lines starting with # are comments.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace RhapsodyStandIn
{
    static class ModelFile
    {
        /// <summary>
        /// Reads only the line format described above, while Rhapsody opens a project file together
        /// with the separate unit files its packages, classes and components are stored in.
        /// </summary>
        internal static Project Load(string path)
        {
            Project project = null;
            Package package = null;
            Component component = null;
            Configuration configuration = null;
            Element last = null;
            string active = null;
            foreach (string line in File.ReadAllLines(path).Select(x => x.Trim()).Where(x => x.Length > 0 && !x.StartsWith("#")))
            {
                string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
                string kind = words[0];
                string name = words.Length > 1 ? words[1] : string.Empty;
                string rest = words.Length > 2 ? words[2] : string.Empty;
                var attributes = rest.Split(' ').Where(x => x.Contains("=")).ToLookup(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1));
                string guid = attributes["guid"].FirstOrDefault();
                Package owner = package ?? project;
                switch (kind)
                {
                    case "project":
                        last = project = new Project(name, attributes["language"].FirstOrDefault() ?? "C++", guid) { FilePath = Path.GetFullPath(path) };
                        project.DmcaMode = attributes["dmca"].FirstOrDefault() ?? project.DmcaMode;
                        active = attributes["active"].FirstOrDefault();
                        break;
                    case "package":
                        last = package = project.Add(new Package(name, guid), project.Packages);
                        break;
                    case "component":
                        last = component = owner.Add(new Component(name, attributes["type"].FirstOrDefault() ?? "executable", guid), owner.Components);
                        break;
                    case "configuration":
                        last = configuration = component.Add(new Configuration(name, guid) { Directory = attributes["directory"].FirstOrDefault() }, component.Configurations);
                        break;
                    case "class":
                        var modelClass = owner.Add(new ModelClass(name, guid), owner.Classes);
                        modelClass.Files.AddRange(attributes["file"].Select(x => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(path), x))));
                        last = modelClass;
                        break;
                    case "property":
                        last.setPropertyValue(name, rest);
                        break;
                    case "tag":
                        last.SetTag(name, rest);
                        break;
                    case "stereotype":
                        last.addStereotype(name, string.Empty);
                        break;
                    case "setting":
                        configuration.Settings[name] = rest;
                        break;
                    case "generated":
                        configuration.GeneratedFiles.Add(name);
                        break;
                    default:
                        throw new FormatException($"Unexpected line in the model file '{path}': {line}");
                }
            }

            var activeConfiguration = project.AllComponents.SelectMany(x => x.Configurations.Cast<Configuration>())
                .FirstOrDefault(x => active == null || active == x.Owner.name + "." + x.name);
            if (activeConfiguration != null)
                project.activeConfiguration = activeConfiguration;
            return project;
        }

        /// <summary>
        /// Puts the whole project into the one file at FilePath, while Rhapsody spreads a model
        /// over separate unit files for packages, classes and components.
        /// </summary>
        internal static void Save(Project project)
        {
            var text = new StringBuilder();
            var active = project.ActiveConfiguration;
            text.AppendLine($"project {project.name} language={project.Language} dmca={project.DmcaMode} guid={project.GUID}"
                + (active != null ? $" active={active.Owner.name}.{active.name}" : string.Empty));
            SaveDetails(project, text);
            SaveContents(project, text);
            foreach (Package package in project.Packages)
            {
                text.AppendLine($"package {package.name} guid={package.GUID}");
                SaveDetails(package, text);
                SaveContents(package, text);
            }
            File.WriteAllText(project.FilePath, text.ToString());
        }

        private static void SaveContents(Package package, StringBuilder text)
        {
            foreach (Component component in package.Components)
            {
                text.AppendLine($"component {component.name} type={component.buildType} guid={component.GUID}");
                SaveDetails(component, text);
                foreach (Configuration configuration in component.Configurations)
                {
                    text.AppendLine($"configuration {configuration.name} guid={configuration.GUID}"
                        + (configuration.Directory != null ? $" directory={configuration.Directory}" : string.Empty));
                    SaveDetails(configuration, text);
                    foreach (var setting in configuration.Settings)
                        text.AppendLine($"setting {setting.Key} {setting.Value}");
                    foreach (string file in configuration.GeneratedFiles)
                        text.AppendLine($"generated {file}");
                }
            }
            foreach (ModelClass modelClass in package.Classes)
            {
                text.AppendLine($"class {modelClass.name} guid={modelClass.GUID}" + string.Concat(modelClass.Files.Select(x => " file=" + x)));
                SaveDetails(modelClass, text);
            }
        }

        private static void SaveDetails(Element element, StringBuilder text)
        {
            foreach (Stereotype stereotype in element.Stereotypes)
                text.AppendLine($"stereotype {stereotype.name}");
            foreach (var property in element.Properties)
                text.AppendLine($"property {property.Key} {property.Value}");
            foreach (Tag tag in element.Tags)
                text.AppendLine($"tag {tag.name} {tag.value}");
        }
    }
}

// Stand-in for the Rhapsody application: opens models, keeps the active project, runs the commands
// the IDE sends through ExecuteCommand, generates, roundtrips and imports code, and talks to the IDE
// through its external IDE registry. What it does is printed to Output. The extension sees it as
// rhapsody2.IRPApplication through the Dispatcher.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using rhapsody2;
using StandIns;

namespace RhapsodyStandIn
{
    [StandsFor("rhapsody2.IRPApplication")]
    public class Application
    {
        public static TextWriter Output = Console.Out;
        private static int lastProcessId = 1000;

        private readonly List<object> opened = new List<object>();
        private readonly int processId;
        private Project active;
        private string language;

        /// <param name="version">The version it reports, four numbers.</param>
        public Application(string language = "C++", bool x64 = false, string version = "9.0.2.0")
        {
            processId = Interlocked.Increment(ref lastProcessId);
            this.language = language;
            Is64Bit = x64;
            Id = $"RHAPSODY2.{version}:{processId}" + (x64 ? ":x64" : string.Empty);
            Registry = new Registry(this);
            Print($"starts: {language}, {(x64 ? 64 : 32)}-bit, version {version}.");
        }

        /// <summary>The instance's name in the Running Object Table.</summary>
        public string Id { get; }
        public bool Is64Bit { get; }
        public Registry Registry { get; }
        /// <summary>The answer to AllowConnectionToVisualStudio.</summary>
        public bool AllowConnection { get; set; } = true;
        public IEnumerable<Project> Projects => opened.Cast<Project>();
        /// <summary>Raised when the user closes the application.</summary>
        public event Action Closed;

        internal void Print(string text)
        {
            lock (Output)
                Output.WriteLine($"rhapsody {processId}: {text}");
        }

        internal void Activate(Project project)
        {
            active = project;
            Print($"makes {project.name} the active project.");
        }

        #region What its user does

        /// <summary>Sends a text message of the given type and fields (name=value) to the IDE.</summary>
        public void Send(string type, params string[] fields) => Registry.Send(Registry.Encode(type, fields));

        /// <summary>Sends a notification to the IDE. Setting the DMCA mode also sets it on the active project.</summary>
        public void Notify(string type, params string[] arguments)
        {
            if (type == "OnSetDMCAMode" && active != null && arguments.Length > 0)
                active.DmcaMode = arguments[0];
            Registry.Notify(type, arguments);
        }

        /// <summary>Tells what the instance holds: its models, their elements, and what the IDE sent.</summary>
        public void Show()
        {
            Print($"{Id}, {Language}{(AllowConnection ? string.Empty : ", refuses Visual Studio")}, active project {active?.name ?? "none"}.");
            foreach (Project project in Projects)
            {
                Print($"  project {project.name} ({project.FilePath}), DMCA mode {project.DmcaMode}");
                foreach (Element element in project.Descendants().Where(x => !(x is Tag) && !(x is Stereotype)))
                {
                    string indent = new string(' ', 2 * element.FullName.Count(x => x == '.') + 2);
                    string details = element is Configuration configuration
                        ? (configuration == project.ActiveConfiguration ? " (active)" : string.Empty) + (configuration.Directory != null ? ", directory " + configuration.Directory : string.Empty)
                        : element is ModelClass modelClass && modelClass.Files.Count > 0 ? ", files " + string.Join(", ", modelClass.Files) : string.Empty;
                    Print($"{indent}{element.MetaType.ToLowerInvariant()} {element.name}{details}");
                    foreach (Tag tag in element.Tags.Cast<Tag>().Where(x => x.value.Length > 0))
                        Print($"{indent}  tag {tag.name} = {tag.value}");
                    foreach (var property in element.Properties)
                        Print($"{indent}  property {property.Key} = {property.Value}");
                    if (element is Configuration generated && generated.GeneratedFiles.Count > 0)
                        Print($"{indent}  generated {string.Join(", ", generated.GeneratedFiles)}");
                }
            }
            foreach (string message in Registry.Received)
                Print("  received " + Registry.Decode(message));
        }

        public void Close()
        {
            Notify("OnRhapsodyEvent", "RhapsodyClosed");
            Print("closes.");
            Closed?.Invoke();
        }

        #endregion

        #region IRPApplication

        public RPProject openProject(string filename)
        {
            Project project = ModelFile.Load(filename);
            project.App = this;
            opened.Add(project);
            active = project;
            Print($"opens the model {project.FilePath}: project {project.name}, {project.Language}.");
            Notify("OnRhapsodyEvent", "ProjectOpened");
            return project;
        }

        public RPProject activeProject() => active;

        public RPCollection projects => new Collection(opened);

        public string Language
        {
            get => active?.Language ?? language;
            set => language = value;
        }

        public RPCollection createNewCollection() => new Collection();

        /// <summary>
        /// This stub only prints the call; Rhapsody's bringWindowToTop brings its main window to
        /// the front.
        /// </summary>
        public void bringWindowToTop() => Print("comes to the front.");

        /// <summary>
        /// This stub only prints the element's full name; Rhapsody's highLightElement shows the
        /// element highlighted in its user interface.
        /// </summary>
        public void highLightElement(RPModelElement val) => Print($"highlights {((Element)val).FullName}.");

        public RPExternalIDERegistry getExternalIDERegistry(string clientID)
        {
            Print($"registers the IDE '{clientID}'.");
            return Registry;
        }

        /// <summary>The class generated into, or read from, the file.</summary>
        public RPModelElement getModelElementFromSource(string sourceData, int isSourceDataIsfileName, int lineNumber)
        {
            // This stub ignores lineNumber and isSourceDataIsfileName. It returns the first class
            // whose recorded files include the path, compared as lowercased full paths, or null
            // when none does. It returns no operations or other elements found at a line.
            string file = SamePath(sourceData);
            return Projects.SelectMany(x => x.Descendants()).OfType<ModelClass>().FirstOrDefault(x => x.Files.Any(y => SamePath(y) == file));
        }

        /// <summary>
        /// Writes a header and a source file for each class of the active project that has no
        /// sources of its own into the active configuration's directory, and deletes the files it
        /// generated before for classes that are gone. An IDE configuration then sends its build
        /// settings and asks the IDE to refresh the project.
        /// </summary>
        public void generate()
        {
            Configuration configuration = ActiveConfiguration();
            string directory = configuration.TargetDirectory;
            Directory.CreateDirectory(directory);
            string[] extensions = { Extension(configuration, "Specification"), Extension(configuration, "Implementation") };
            var previous = configuration.GeneratedFiles.ToList();
            configuration.GeneratedFiles.Clear();
            foreach (ModelClass modelClass in active.Descendants().OfType<ModelClass>().Where(x => x.Files.All(previous.Contains)))
            {
                foreach (string extension in extensions)
                {
                    string file = Path.Combine(directory, modelClass.name + extension);
                    File.WriteAllText(file, extension == extensions[0]
                        ? $"// Generated for {configuration.FullName}\n{(active.Language == "C" ? "struct" : "class")} {modelClass.name}\n{{\n}};\n"
                        : $"// Generated for {configuration.FullName}\n#include \"{modelClass.name}{extensions[0]}\"\n");
                    configuration.GeneratedFiles.Add(file);
                    if (!modelClass.Files.Contains(file))
                        modelClass.Files.Add(file);
                }
            }
            foreach (string redundant in previous.Except(configuration.GeneratedFiles))
                File.Delete(redundant);
            Print($"generates {configuration.FullName} into {directory}: {string.Join(", ", configuration.GeneratedFiles.Select(Path.GetFileName))}.");
            if (configuration.getTag("IDEName") != null)
            {
                SendConfigInfo(configuration);
                Send("RefreshIDEProject", "rhpConfigGUID=" + configuration.GUID, "startCodeSessionTime=" + DateTime.Now.ToString("s"), "logFileForRedundantFiles=");
            }
        }

        /// <summary>Deletes a class of the active project, as its user does in the browser.</summary>
        public void Delete(string className)
        {
            ModelClass modelClass = active?.Descendants().OfType<ModelClass>().FirstOrDefault(x => x.name == className) ?? throw new ArgumentException($"No class {className}.");
            ((Package)modelClass.Owner).Classes.Remove(modelClass);
            Print($"deletes the class {modelClass.FullName}.");
        }

        /// <summary>Reads the classes declared in the generated files back into the model.</summary>
        public void roundtrip()
        {
            Configuration configuration = ActiveConfiguration();
            Import(configuration, configuration.GeneratedFiles.Where(File.Exists), "roundtrips");
        }

        /// <summary>Reverse engineers the files named in ReverseEngineering.Main.Files.</summary>
        public void importClasses()
        {
            Configuration configuration = ActiveConfiguration();
            Import(configuration, ExtensionFiles(configuration.getPropertyValue("ReverseEngineering.Main.Files"), ','), "imports");
        }

        public void ExecuteCommand(string commandType, RPCollection pCommandInitialization, out RPCollection pCommandResult)
        {
            string[] arguments = pCommandInitialization?.Cast<object>().Select(x => x as string).ToArray() ?? new string[0];
            var result = new List<string>();
            pCommandResult = new Collection(result);
            if (commandType != "AllowConnectionToVisualStudio")
                Print($"executes {commandType}({string.Join(", ", arguments)}).");
            Configuration configuration = active?.ActiveConfiguration;
            switch (commandType)
            {
                case "AllowConnectionToVisualStudio":
                    result.Add(AllowConnection ? "true" : "false");
                    break;
                case "CGDMCA None Get":
                    if (active != null)
                        result.Add(active.DmcaMode);
                    break;
                case "GetGeneratedFiles":
                    result.AddRange(ActiveConfiguration().GeneratedFiles);
                    break;
                case "ConvertActiveConfigToIDEConfig":
                    configuration = ActiveConfiguration();
                    configuration.SetTag("IDEName", arguments[0]);
                    configuration.SetTag("IDEProject", arguments[2]);
                    configuration.SetTag("IDEWorkspace", string.Empty);
                    foreach (string tag in new[] { "IDESolution", "IDEFolder" })
                    {
                        if (configuration.getTag(tag) == null)
                            configuration.SetTag(tag, string.Empty);
                    }
                    SendConfigInfo(configuration);
                    break;
                case "SetTagValue":
                    ActiveConfiguration().SetTag(arguments[0], arguments[1]);
                    break;
                case "ShowTabConfiguration":
                    Print($"shows the {arguments[0]} tab of {ActiveConfiguration().FullName}.");
                    break;
                case "RhpREImport":
                    Print("opens the reverse engineering dialog; its user starts the import.");
                    importClasses();
                    break;
                case "roundtripFromIDE":
                    configuration = (Configuration)active.findElementByGUID(arguments[0]);
                    Import(configuration, ExtensionFiles(arguments[1], ';'), arguments[2] == "true" ? "adds" : "updates");
                    break;
                default:
                    // Any command not listed above throws a COMException in this stub.
                    throw new COMException($"Unknown command '{commandType}'.");
            }
        }

        #endregion

        private Configuration ActiveConfiguration() => active?.ActiveConfiguration ?? throw new COMException("No active configuration.");

        private static string Extension(Configuration configuration, string kind)
        {
            return "." + configuration.getPropertyValue($"ReverseEngineering.Main.{kind}Extension").Split(',')[0];
        }

        private static IEnumerable<string> ExtensionFiles(string list, char separator) => list.Split(new[] { separator }, StringSplitOptions.RemoveEmptyEntries);

        private static string SamePath(string path) => Path.GetFullPath(path).ToLowerInvariant();

        /// <summary>
        /// One class for each file name without its extension: a.h and a.cpp make the class a.
        /// Known files add to their class; new classes go to the configuration's package.
        /// </summary>
        private void Import(Configuration configuration, IEnumerable<string> files, string verb)
        {
            Package owner = (Package)configuration.Owner.Owner;
            var names = new List<string>();
            foreach (string file in files)
            {
                string name = Regex.Replace(Path.GetFileNameWithoutExtension(file), @"[^\w]", "_");
                var modelClass = owner.Classes.Cast<ModelClass>().FirstOrDefault(x => x.name == name) ?? owner.Add(new ModelClass(name), owner.Classes);
                if (!modelClass.Files.Any(x => SamePath(x) == SamePath(file)))
                    modelClass.Files.Add(file);
                if (!names.Contains(name))
                    names.Add(name);
            }
            Print($"{verb} {(names.Count > 0 ? string.Join(", ", names) : "no classes")} in {configuration.FullName}.");
        }

        /// <summary>
        /// The configuration's build settings, as Rhapsody sends them to the IDE. The settings
        /// come from the model file; the update flag from the environment's UpdateBuildSettingsInIDE.
        /// </summary>
        private void SendConfigInfo(Configuration configuration)
        {
            string environment = configuration.getPropertyValue("CG.Configuration.Environment");
            var fields = new Dictionary<string, string>
            {
                ["rhpConfigGUID"] = configuration.GUID,
                ["ideProjectName"] = Path.GetFileName(((Tag)configuration.getTag("IDEProject"))?.value ?? string.Empty),
                ["ideIncludePathSymbols"] = "",
                ["lang"] = active.Language,
                ["rhpProjectName"] = active.name,
                ["rhpComponentName"] = configuration.Owner.name,
                ["rhpConfigName"] = configuration.name,
                ["ideBuildCommand"] = "",
                ["ideBuildArguments"] = "",
                ["additionalPath"] = "",
                ["ideCompilerFlags"] = "",
                ["ideLinkerFlags"] = "",
                ["idePrepDefSymbols"] = "",
                ["ideIncludeDirectories"] = "",
                ["ideLibraries"] = "",
                ["ideUserVariables"] = "",
                ["ideLinkCommand"] = "",
                ["ideUpdateBuildSettings"] = configuration.getPropertyValue($"CG.{environment}.UpdateBuildSettingsInIDE"),
                ["rhpSourcePath"] = configuration.TargetDirectory,
                ["rhpPath"] = active.currentDirectory,
                ["dependedConfigsIDs"] = "",
            };
            foreach (var setting in configuration.Settings)
                fields[setting.Key] = setting.Value;
            Send("RhpConfigInfo", fields.Select(x => x.Key + "=" + x.Value).ToArray());
        }
    }
}

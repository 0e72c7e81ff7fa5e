/*
 * Drives one running Rhapsody application through its COM object on behalf of a Visual Studio
 * extension. It reads and writes configuration properties and tags, switches the active project
 * and configuration, creates components and configurations, links configurations to Visual Studio
 * projects, and starts reverse engineering, roundtrip and code generation. The public operations
 * take the syncRoot lock and return a neutral default once disposed. When they catch an exception,
 * they log it and dispose the instance, so one Rhapsody failure leaves it inert for good. The
 * lowercase helpers expect to run inside a caller's lock. Several operations make a configuration
 * active, act on it, then restore the previous one.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using rhapsody2;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;

namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    internal class RhapsodyInstance : IDisposable, IRhapsodyInstance
    {
        // some configuration properties
        private const string PROPERTY_VS_CLEAN_ON_DISCONNECT = "VisualStudio.DefaultEnvironments.CleanIDETagsWhileDisconnect";
        /// <summary>
        /// Read by overrideCppProperties. An empty value or True lets connectCorCpp write the entry
        /// point, generation scheme and implementation header; any other value leaves those
        /// properties as the model has them.
        /// </summary>
        private const string PROPERTY_VS_OVERRIDE_ON_CONNECT = "VisualStudio.DefaultEnvironments.OverridePropertiesWhileConnect";
        /// <summary>
        /// Holds the Visual Studio environment name. connectCorCpp copies it into
        /// CG.Configuration.Environment and builds CG.&lt;environment&gt; keys from it, and
        /// GetCorCppEntryPoint uses it to build the CPU key.
        /// </summary>
        private const string PROPERTY_VS_VISUAL_STUDIO = "VisualStudio.DefaultEnvironments.VisualStudio";
        /// <summary>
        /// Compared case-insensitively when read back through CompareCaseInsensitive, and written
        /// verbatim when a boolean property is set.
        /// </summary>
        internal const string PROPERTY_VALUE_TRUE = "True";
        /// <summary>
        /// Holds the same key string as PROPERTY_RE_MAIN_IMPL_EXTENSIONS. This constant is read
        /// without a language prefix by getCppExtensionList, while the other is read with the
        /// unit's prefix by GetCorCppExtensions.
        /// </summary>
        private const string PROPERTY_RE_MAIN_IMPLEMENTATION_EXTENSION = "ReverseEngineering.Main.ImplementationExtension";
        private const string PROPERTY_RE_MAIN_SPECIFICATION_EXTENSION = "ReverseEngineering.Main.SpecificationExtension";
        private const string PROPERTY_RE_MAIN_FILES = "ReverseEngineering.Main.Files";
        /// <summary>
        /// When this language-prefixed property is True on a 64-bit instance,
        /// IsCodeGenerationEnabled reports false whatever the DMCA mode is.
        /// </summary>
        private const string PROPERTY_RE_VISUALIZATION = "ReverseEngineering.ImplementationTrait.VisualizationUpdate";
        private const string PROPERTY_RE_PARSER_INCLUDE_PATH = "ReverseEngineering.Parser.IncludePath";
        private const string PROPERTY_RE_PARSER_DEFINED = "ReverseEngineering.Parser.Defined";
        private const string PROPERTY_RE_PARSER_UNDEFINED = "ReverseEngineering.Parser.Undefined";
        private const string PROPERTY_RE_UPDATE_CREATE_OBJECT_MODEL_DIAGRAMS = "ReverseEngineering.Update.CreateObjectModelDiagrams";
        /// <summary>
        /// Holds the environment name from which the CG.&lt;environment&gt;.EntryPoint and
        /// CG.&lt;environment&gt;.IDEVersion keys are built.
        /// </summary>
        internal const string PROPERTY_CG_CONFIGURATION_ENVIRONMENT = "CG.Configuration.Environment";
        private const string PROPERTY_CG_CONFIGURATION_MAIN_GENERATION_SCHEME = "CG.Configuration.MainGenerationScheme";
        private const string PROPERTY_CG_CONFIGURATION_FILE_IMPLEMENTATION_HEADER = "CG.File.ImplementationHeader";
        /// <summary>
        /// Read through getLanguageProperty, so for a C++ unit the key actually read is
        /// CPP_ReverseEngineering.Main.SpecificationExtension.
        /// </summary>
        internal const string PROPERTY_RE_MAIN_SPEC_EXTENSIONS = "ReverseEngineering.Main.SpecificationExtension";
        internal const string PROPERTY_RE_MAIN_IMPL_EXTENSIONS = "ReverseEngineering.Main.ImplementationExtension";

        // some configuration tags
        private const string TAG_IDE_WORKSPACE = "IDEWorkspace";
        /// <summary>
        /// Configuration tag whose value is the solution path. GetConnectedVisualStudioProject
        /// reads it, both connect methods write it through commands, and Disconnect blanks it.
        /// </summary>
        private const string TAG_IDE_SOLUTION = "IDESolution";
        /// <summary>
        /// Configuration tag holding the Visual Studio project directory, either absolute or
        /// relative to the Rhapsody project's current directory.
        /// </summary>
        private const string TAG_IDE_PROJECT = "IDEProject";

        // members
        RhapsodyLanguage language;
        /// <summary>
        /// Identity, version and bitness are copied once from the RunningRhapsodyInstance at
        /// construction. id is also stamped into every RhapsodyConfiguration that
        /// createConfiguration builds.
        /// </summary>
        readonly string id;
        readonly RhapsodyVersion version;
        readonly bool is64bit;
        readonly RhapsodyInstanceFactory factory;
        /// <summary>
        /// Every model operation goes through this COM application object. It is readonly, so after
        /// a failure the instance is disposed rather than pointed at a new application.
        /// </summary>
        readonly IRPApplication app;
        /// <summary>
        /// Built with this instance. It carries the locate, generate-file and create-project
        /// messages, and it is the only member that Dispose releases.
        /// </summary>
        readonly MessageChannel channel;
        /// <summary>
        /// Shares app and channel. It is used for work done through Rhapsody commands, such as
        /// reading the DMCA mode and the generated-file list, converting a configuration for the
        /// IDE and setting tags on the active configuration.
        /// </summary>
        readonly RhapsodyCommands commands;
        readonly IRhapsodyLogger logger;
        /// <summary>
        /// Cached DMCA mode. Null means it has not been read yet or was invalidated by
        /// UpdateDmcaMode; the DmcaMode getter refills it from commands.
        /// </summary>
        RhapsodyDmcaMode? dmcaMode;
        /// <summary>
        /// Volatile so that IsDisposed can read it without taking syncRoot. It only changes from
        /// false to true, inside Dispose.
        /// </summary>
        volatile bool disposed;

        public bool IsDisposed => disposed;

        /// <summary>
        /// Plain settable value with no lock; nothing in this class reads or writes it.
        /// </summary>
        public string OpenedForProject { get; set; }

        /// <summary>
        /// Guards access to app, channel, commands and the cached language and DMCA values. Monitor
        /// locks are re-entrant, so members that call Language, DmcaMode, Dispose or
        /// getActiveConfigGeneratedFiles while already holding the lock do not deadlock.
        /// </summary>
        object syncRoot = new object();

        /// <summary>
        /// instance, factory and instance.app pass through ThrowIfNull before anything is stored,
        /// while logger is stored as given. The channel receives this instance, and commands is
        /// built on the same app and channel.
        /// </summary>
        internal RhapsodyInstance(RhapsodyInstanceFactory factory, RunningRhapsodyInstance instance, IRhapsodyLogger logger)
        {
            instance.ThrowIfNull(nameof(instance), nameof(RhapsodyInstance));

            this.logger = logger;
            this.factory = factory.ThrowIfNull(nameof(factory), nameof(RhapsodyInstance));
            this.app = instance.app.ThrowIfNull(nameof(instance.app), nameof(RhapsodyInstance));
            id = instance.Id;
            version = instance.Version;
            is64bit = instance.Is64Bit;
            channel = new MessageChannel(factory, this, app, logger);
            commands = new RhapsodyCommands(app, channel, logger);
        }

        public string Id => id;

        public RhapsodyVersion Version => version;

        public bool Is64Bit => is64bit;

        /// <summary>
        /// Both outputs start as empty arrays. A disposed instance, a null configuration, a
        /// configuration missing from the active project or a blank property therefore yields empty
        /// arrays rather than null.
        /// </summary>
        public void GetCorCppExtensions(IRhapsodyConfiguration configuration, out string[] SpecificationExtensions, out string[] ImplementationExtensions)
        {
            SpecificationExtensions = Array.Empty<string>();
            ImplementationExtensions = Array.Empty<string>();

            lock (syncRoot)
            {
                try
                {
                    if (disposed)
                    {
                        return;
                    }

                    // get the rhapsody configuration
                    var rhpConfig = configuration != null ? getRhapsodyConfigurationByGuid(configuration.Guid) : null;
                    // The lookup is by GUID and only searches the active project; a null
                    // configuration skips it entirely.
                    if (rhpConfig != null)
                    {
                        // get the configured specification extensions
                        string value = getLanguageProperty(rhpConfig, PROPERTY_RE_MAIN_SPEC_EXTENSIONS);
                        // getLanguageProperty adds the unit's language prefix to the key and
                        // returns null when the read fails.
                        if (value.NotWhitespace())
                        {
                            // Each comma-separated entry is lowercased and given a leading dot if
                            // it lacks one, so "h,.HPP" becomes ".h" and ".hpp".
                            SpecificationExtensions = value.SplitNoEmpty(',').Select(x => (x.StartsWith(".") ? string.Empty : ".") + x.ToLower()).ToArray();
                        }
                        else
                        {
                            logger.Warning($"Missing active configuration property '{PROPERTY_RE_MAIN_SPEC_EXTENSIONS}'.");
                        }

                        // get the configured implementation extensions
                        value = getLanguageProperty(rhpConfig, PROPERTY_RE_MAIN_IMPL_EXTENSIONS);
                        if (value.NotWhitespace())
                        {
                            ImplementationExtensions = value.SplitNoEmpty(',').Select(x => (x.StartsWith(".") ? string.Empty : ".") + x.ToLower()).ToArray();
                        }
                        else
                        {
                            logger.Warning($"Missing active configuration property '{PROPERTY_RE_MAIN_IMPL_EXTENSIONS}'.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    // A COM failure here disposes the instance, so later calls return defaults
                    // instead of touching app again.
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Both outputs stay null unless the matching tag holds a non-blank path. Absolute values
        /// are used as they are, and relative ones are resolved against the Rhapsody project's
        /// current directory.
        /// </summary>
        public void GetConnectedVisualStudioProject(IRhapsodyConfiguration configuration, out string solutionFile, out string projectDirectory)
        {
            solutionFile = null;
            projectDirectory = null;

            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                try
                {
                    IRPConfiguration rhpConfig = getRhapsodyConfigurationByGuid(configuration.Guid);
                    if (rhpConfig != null)
                    {
                        RPTag tag = rhpConfig.getTag(TAG_IDE_SOLUTION);
                        if (tag != null)
                        {
                            string value = tag.value;
                            if (value.NotWhitespace())
                            {
                                if (Path.IsPathRooted(value))
                                {
                                    solutionFile = value;
                                }
                                else
                                {
                                    var project = rhpConfig.project;
                                    if (project != null)
                                    {
                                        string projectCWD = project.currentDirectory;
                                        // A trailing backslash is ensured before concatenation.
                                        // With current directory C:\Models and value ..\Sln\A.sln,
                                        // the string C:\Models\..\Sln\A.sln is formed, and
                                        // GetFullPath turns it into C:\Sln\A.sln.
                                        if (!projectCWD.EndsWith("\\"))
                                        {
                                            projectCWD += "\\";
                                        }

                                        solutionFile = Path.GetFullPath(projectCWD + value);
                                    }
                                }
                            }
                        }

                        // The project tag is resolved the same way, with two differences: the
                        // relative case requires the current directory to exist on disk, and
                        // trailing backslashes are removed, so Proj\ becomes C:\Models\Proj.
                        tag = rhpConfig.getTag(TAG_IDE_PROJECT);
                        if (tag != null)
                        {
                            string value = tag.value;
                            if (value.NotWhitespace())
                            {
                                if (Path.IsPathRooted(value))
                                {
                                    projectDirectory = value.TrimEnd('\\');
                                }
                                else
                                {
                                    var project = rhpConfig.project;
                                    if (project != null)
                                    {
                                        string projectCWD = project.currentDirectory;
                                        if (Directory.Exists(projectCWD))
                                        {
                                            if (!projectCWD.EndsWith("\\"))
                                            {
                                                projectCWD += "\\";
                                            }

                                            projectDirectory = Path.GetFullPath(projectCWD + value).TrimEnd('\\');
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Open a Rhapsody model via its file path.
        /// </summary>
        public void OpenModel(string path)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                try
                {
                    // openProject receives the path unchecked; a failure disposes the instance.
                    app.openProject(path);
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Lowercases the application's language string, maps it to RhapsodyLanguage and caches the
        /// result. An unrecognised string leaves the field Unknown, so the next call asks the
        /// application again.
        /// </summary>
        public RhapsodyLanguage Language {
            get {
                lock (syncRoot)
                {
                    if (disposed)
                    {
                        return RhapsodyLanguage.Unknown;
                    }

                    // get the project's language
                    if (language == RhapsodyLanguage.Unknown)
                    {
                        try
                        {
                            // Two spellings are accepted for some languages; for example "C++" and
                            // "cpp" both give Cpp after lowercasing.
                            switch (app.Language.ToLower())
                            {
                                case "c#":
                                case "csharp":
                                    language = RhapsodyLanguage.CSharp;
                                    break;
                                case "c++":
                                case "cpp":
                                    language = RhapsodyLanguage.Cpp;
                                    break;
                                case "c":
                                    language = RhapsodyLanguage.C;
                                    break;
                                case "java":
                                    language = RhapsodyLanguage.Java;
                                    break;
                                case "ada":
                                    language = RhapsodyLanguage.Ada;
                                    break;
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.Warning($"Rhapsody exception: {ex.Message}");
                            Dispose();
                        }
                    }

                    return language;
                }
            }
        }

        /// <summary>
        /// Idempotent: the channel is disposed only on the first call. The other members also call
        /// it from inside their catch blocks while holding syncRoot, and re-entering the lock there
        /// is allowed.
        /// </summary>
        public void Dispose()
        {
            lock (syncRoot)
            {
                if (!disposed)
                {
                    channel.Dispose();
                    disposed = true;
                }
            }
        }

        public string ActiveProjectName
        {
            get
            {
                lock (syncRoot)
                {
                    if (disposed)
                    {
                        return string.Empty;
                    }

                    try
                    {
                        // An active project without a name and the absence of an active project
                        // both yield an empty string.
                        return app.activeProject()?.name ?? string.Empty;
                    }
                    catch (Exception ex)
                    {
                        logger.Warning($"Rhapsody exception: {ex.Message}");
                        Dispose();
                        return string.Empty;
                    }
                }
            }
        }

        public string ActiveConfigurationGuid
        {
            get
            {
                lock (syncRoot)
                {
                    if (disposed)
                    {
                        return string.Empty;
                    }

                    try
                    {
                        return getActiveConfiguration()?.GUID ?? string.Empty;
                    }
                    catch (Exception ex)
                    {
                        logger.Warning($"Rhapsody exception: {ex.Message}");
                        Dispose();
                        return string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null in several cases: when disposed, when no project or configuration is
        /// active, when createConfiguration cannot find the component or project, or after a
        /// failure.
        /// </summary>
        public IRhapsodyConfiguration ActiveConfiguration {
            get
            {
                lock (syncRoot)
                {
                    if (disposed)
                    {
                        return null;
                    }

                    try
                    {
                        var config = getActiveConfiguration();
                        if (config != null)
                        {
                            return createConfiguration(config);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warning($"Rhapsody exception: {ex.Message}");
                        Dispose();
                    }
                    return null;
                }
            }
        }

        public string ActiveProjectFullPath
        {
            get
            {
                lock (syncRoot)
                {
                    if (disposed)
                    {
                        return string.Empty;
                    }

                    try
                    {
                        var project = app.activeProject();
                        if (project != null)
                        {
                            // Joins the project's current directory with its file name, the same
                            // result getActiveProjectFullPath produces.
                            return Path.Combine(project.currentDirectory, project.filename);
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warning($"Rhapsody exception: {ex.Message}");
                        Dispose();
                    }
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets all configurations in the Rhapsody model.
        /// </summary>
        public IRhapsodyConfiguration[] GetConfigurations()
        {
            lock (syncRoot)
            {
                if (!disposed)
                {
                    try
                    {
                        // Lists configurations from every open project, not only the active one.
                        // Entries for which createConfiguration returns null stay in the array as
                        // null.
                        return getRhapsodyConfigurations().Select(x => createConfiguration(x)).ToArray();
                    }
                    catch (Exception ex)
                    {
                        logger.Warning($"Rhapsody exception: {ex.Message}");
                        Dispose();
                    }
                }
                return Array.Empty<IRhapsodyConfiguration>();
            }
        }

        public bool LocateInRhapsody(string filePath, int lineNumber)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return false;
                }

                // jump in Rhapsody
                logger.Trace($"Locating the file '{filePath}' line {lineNumber.ToString()} in Rhapsody.");

                try
                {
                    // When Rhapsody maps the source location to a model element, that element is
                    // highlighted directly.
                    var element = app.getModelElementFromSource(filePath, 1, lineNumber);
                    if (element != null)
                    {
                        app.highLightElement(element);
                        return true;
                    }

                    // the API could not find the file in rhapsody, so request Rhapsody to open the Code Editor at this location
                    logger.Trace($"Failed to get model element from source for the file '{filePath}' and line {lineNumber.ToString()}, sending locate message.");
                    // Otherwise a locate message goes through the channel so that Rhapsody can
                    // open its code editor at that place. Both paths report true; false comes only
                    // from disposal or an exception.
                    channel.LocateInRhapsody(filePath, lineNumber);
                    return true;
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }

            return false;
        }

        public void BringRhapsodyToFront()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                try
                {
                    app.bringWindowToTop();
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }
        }

        public void SetActiveConfiguration(string Guid)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                try
                {
                    // setActiveConfig ignores an empty GUID and only logs when the configuration
                    // is not in the active project.
                    setActiveConfig(Guid);
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }
        }

        public void SynchronizeConfiguration(string configGuid)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                try
                {
                    var config = getRhapsodyConfigurationByGuid(configGuid);
                    if (config != null)
                    {
                        // make the config active
                        if (makeConfigurationActive(config))
                        {
                            // Roundtrip and generate run only after the configuration has become
                            // active; neither call takes a configuration argument.
                            app.roundtrip();
                            app.generate();
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }
        }

        public bool HasConfiguration(string ConfigurationGuid)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return false;
                }

                try
                {
                    // Checks configurations across all open projects, whereas
                    // getRhapsodyConfigurationByGuid looks only in the active project. A true
                    // result here therefore does not mean the other members can resolve the GUID.
                    return getRhapsodyConfigurations().Any(x => x.GUID == ConfigurationGuid);
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                    return false;
                }
            }
        }

        public bool HasModel()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return false;
                }

                try
                {
                    return app.activeProject() != null;
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                    return false;
                }
            }
        }

        public IRhapsodyConfiguration CreateNewComponentAndConfiguration(string Name)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return null;
                }

                try
                {
                    // The component name gets the first free numeric suffix. If Comp and Comp_1
                    // exist, index ends at 2 and the new component is named Comp_2.
                    var project = app.activeProject();
                    if (project != null)
                    {
                        string projectName = project.name;

                        var component = project.findComponent(Name);
                        int index = 0;
                        while (component != null)
                        {
                            index++;
                            component = project.findComponent($"{Name}_{index}");
                        }

                        string componentName = index == 0 ? Name : $"{Name}_{index}";
                        logger.Info($"Adding new component '{componentName}' to the project '{projectName}'.");

                        component = project.addComponent(componentName);
                        if (component != null)
                        {
                            // A result is produced only when the new component contains a
                            // configuration named DefaultConfig. That configuration is renamed to
                            // the requested name, not the suffixed one; otherwise null is
                            // returned.
                            var config = component.findConfiguration("DefaultConfig");
                            if (config != null)
                            {
                                config.name = Name;
                                return createConfiguration(config);
                            }
                        }
                        else
                        {
                            logger.Error($"Failed to add a new component '{componentName}' to the project '{projectName}'.");
                        }
                    }
                    else
                    {
                        logger.Warning("Failed to add a new component, no active project.");
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }

            return null;
        }

        public IRhapsodyConfiguration CreateNewConfiguration(string ComponentGuid, string Name)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return null;
                }

                try
                {
                    var project = app.activeProject();
                    if (project != null)
                    {
                        // The component is found by GUID in the active project. An element of
                        // another type casts to null and is reported as not found.
                        var component = project.findElementByGUID(ComponentGuid) as IRPComponent;
                        if (component != null)
                        {
                            RPConfiguration config = component.findConfiguration(Name);

                            int index = 0;
                            // Uses the same suffix search as for components, scoped to this
                            // component's configurations: if Release and Release_1 exist, the new
                            // configuration is Release_2.
                            while (config != null)
                            {
                                index++;
                                config = component.findConfiguration($"{Name}_{index}");
                            }

                            string configName = index == 0 ? Name : $"{Name}_{index}";
                            string componentName = component.name;
                            logger.Info($"Adding new configuration '{configName}' to the component '{componentName}'.");

                            config = component.addConfiguration(configName);
                            if (config != null)
                            {
                                return createConfiguration(config);
                            }
                            else
                            {
                                logger.Error($"Failed to add new configuration to the component '{componentName}'.");
                            }
                        }
                        else
                        {
                            logger.Error($"Failed to add new configuration, component not found '{ComponentGuid}'.");
                        }
                    }
                    else
                    {
                        logger.Warning("Failed to add new configuration, no active Rhapsody project found.");
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }

            return null;
        }

        public IRhapsodyConfiguration GetConfiguration(string guid)
        {
            // Builds the full list through GetConfigurations, which takes the lock, then filters
            // by GUID; no match gives null.
            return GetConfigurations().FirstOrDefault(x => x.Guid == guid);
        }

        public ConnectionResponse ConnectCorCpp( IRhapsodyConfiguration config, CorCppConnectionRequest request)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return null;
                }

                // Language is read inside the lock, and its getter re-enters the lock. Models that
                // are neither C nor C++ get null without their configuration being touched.
                if (Language != RhapsodyLanguage.Cpp && Language != RhapsodyLanguage.C)
                {
                    return null;
                }

                try
                {
                    if (config != null)
                    {
                        // The configuration is made active before anything else, because the
                        // commands calls below take no configuration argument. rhpConfig is then
                        // resolved in the active project.
                        setActiveConfig(config.Guid);
                        var rhpConfig = getRhapsodyConfigurationByGuid(config.Guid);
                        if (rhpConfig != null)
                        {
                            string projectCWD = request.ProjectDirectory;
                            logger.Trace($"Project directory is {projectCWD}");

                            if (request.ConvertConfigToVisualStudio)
                            {
                                commands.ConvertActiveConfigToIDE(request.ProjectName, projectCWD);
                            }

                            connectCorCpp(rhpConfig, request);

                            // The solution tag is written through commands, while the IDE version
                            // is written as a property directly on rhpConfig.
                            commands.SetTagValue(TAG_IDE_SOLUTION, request.SolutionFileName);
                            setIDEVersion(rhpConfig, request.VisualStudioVersion);

                            // update project directory
                            if (request.UpdateConfigDirectory)
                            {
                                rhpConfig.setDirectory(1, projectCWD);
                            }

                            rhpConfig.locateInBrowser();

                            if (request.ShowTabConfiguration)
                            {
                                commands.ShowConfigIDE();
                            }

                            // The response carries the configuration GUID, its dotted full name
                            // from getConfigurationFullName, and the model path as computed by
                            // VisualStudioFile.GetRelativePath from projectCWD.
                            var response = new ConnectionResponse();
                            response.ConfigurationGuid = rhpConfig.GUID;
                            response.ConfigurationFullName = getConfigurationFullName(rhpConfig);
                            response.RelativeOrAbsoluteModelPath = VisualStudioManagement.VisualStudioFile.GetRelativePath(projectCWD, getActiveProjectFullPath());
                            return response;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }

            return null;
        }

        /// <summary>
        /// Follows the same sequence as ConnectCorCpp, except that connectCSharp renames the
        /// component and sets its package scope instead of writing C/C++ build properties.
        /// </summary>
        public ConnectionResponse ConnectCSharp(IRhapsodyConfiguration config, CSharpConnectionRequest request)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return null;
                }

                if (Language != RhapsodyLanguage.CSharp)
                {
                    return null;
                }

                try
                {
                    if (config != null)
                    {
                        setActiveConfig(config.Guid);
                        var rhpConfig = getRhapsodyConfigurationByGuid(config.Guid);
                        if (rhpConfig != null)
                        {
                            string projectCWD = request.ProjectDirectory;
                            logger.Trace($"Project directory is {projectCWD}");

                            if (request.ConvertConfigToVisualStudio)
                            {
                                commands.ConvertActiveConfigToIDE(request.ProjectName, projectCWD);
                            }

                            // The final true makes connectCSharp rename the owning component to
                            // the project name.
                            connectCSharp(rhpConfig, request.ProjectName, true);

                            commands.SetTagValue(TAG_IDE_SOLUTION, request.SolutionFileName);
                            setIDEVersion(rhpConfig, request.VisualStudioVersion);

                            // update project directory
                            if (request.UpdateConfigDirectory)
                            {
                                rhpConfig.setDirectory(1, projectCWD);
                            }

                            rhpConfig.locateInBrowser();

                            if (request.ShowTabConfiguration)
                            {
                                commands.ShowConfigIDE();
                            }

                            var response = new ConnectionResponse();
                            response.ConfigurationGuid = rhpConfig.GUID;
                            response.ConfigurationFullName = getConfigurationFullName(rhpConfig);
                            response.RelativeOrAbsoluteModelPath = VisualStudioManagement.VisualStudioFile.GetRelativePath(projectCWD, getActiveProjectFullPath());
                            return response;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }

            return null;
        }

        /// <summary>
        /// Runs the reverse-engineering import automatically; ExportCppProjectManually differs only
        /// by opening Rhapsody's dialog instead. Both return false for models that are not C or C++
        /// and for unknown GUIDs.
        /// </summary>
        public bool ExportCppProject(ExportCppProjectRequest request)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return false;
                }

                try
                {
                    var config = getRhapsodyConfigurationByGuid(request.ConfigurationGuid);
                    if (config != null && (Language == RhapsodyLanguage.Cpp || Language == RhapsodyLanguage.C))
                    {
                        return cOrCppExportConfiguration(config, request, false);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }

            return false;
        }

        public bool ExportCppProjectManually(ExportCppProjectRequest request)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return false;
                }

                try
                {
                    var config = getRhapsodyConfigurationByGuid(request.ConfigurationGuid);
                    if (config != null && (Language == RhapsodyLanguage.Cpp || Language == RhapsodyLanguage.C))
                    {
                        return cOrCppExportConfiguration(config, request, true);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }

            return false;
        }

        public void SetActiveProject(string RhapsodyProjectName)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                try
                {
                    // Nothing changes when the named project is already active. Otherwise the
                    // first open project with an exactly equal name becomes active, and no match
                    // leaves the active project as it was.
                    if (app.activeProject()?.name != RhapsodyProjectName)
                    {
                        foreach (IRPProject project in app.projects.Cast<IRPProject>())
                        {
                            if (project.name == RhapsodyProjectName)
                            {
                                project.becomeActiveProject();
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }
        }

        public void Disconnect(string configGuid)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                try
                {
                    var config = getRhapsodyConfigurationByGuid(configGuid);
                    if (config != null)
                    {
                        // The tags are cleared when IsEmpty reports the property empty or when it
                        // equals True in any case; getProperty yields null when the read fails.
                        string envVal = getProperty(config, PROPERTY_VS_CLEAN_ON_DISCONNECT);
                        if (envVal.IsEmpty() || envVal.CompareCaseInsensitive(PROPERTY_VALUE_TRUE))
                        {
                            logger.Trace($"Clearing active configuration tags IDEName, {TAG_IDE_PROJECT}, {TAG_IDE_WORKSPACE}, {TAG_IDE_SOLUTION}");
                            // Tags are blanked rather than removed, and each one is skipped if the
                            // configuration lacks it.
                            RPTag tag = config.getTag("IDEName");
                            if (tag != null)
                            {
                                tag.value = string.Empty;
                            }

                            tag = config.getTag(TAG_IDE_PROJECT);
                            if (tag != null)
                            {
                                tag.value = string.Empty;
                            }

                            tag = config.getTag(TAG_IDE_WORKSPACE);
                            if (tag != null)
                            {
                                tag.value = string.Empty;
                            }

                            tag = config.getTag(TAG_IDE_SOLUTION);
                            if (tag != null)
                            {
                                tag.value = string.Empty;
                            }
                        }
                        else
                        {
                            logger.Trace($"Active configuration property '{PROPERTY_VS_CLEAN_ON_DISCONNECT}' is '{envVal}'. IDEName, {TAG_IDE_PROJECT}, {TAG_IDE_WORKSPACE}, {TAG_IDE_SOLUTION} were not modified.");
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }
        }

        public void SendCreateProjectResponse(CreateVisualStudioProjectResponse response)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                try
                {
                    channel.CreateProjectResponse(response);
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Only drops the cache; the next DmcaMode read asks Rhapsody again.
        /// </summary>
        public void UpdateDmcaMode()
        {
            lock (syncRoot)
            {
                dmcaMode = null;
            }
        }

        public RhapsodyDmcaMode DmcaMode {
            get
            {
                lock (syncRoot)
                {
                    if (disposed)
                    {
                        return RhapsodyDmcaMode.None;
                    }

                    // A cached value is returned without calling Rhapsody.
                    if (dmcaMode != null)
                    {
                        return dmcaMode.Value;
                    }

                    try
                    {
                        // A failure here disposes the instance and returns None without caching;
                        // once disposed, the getter returns None early anyway.
                        dmcaMode = commands.GetDmcaMode();
                        return dmcaMode.Value;
                    }
                    catch (Exception ex)
                    {
                        logger.Warning($"Rhapsody exception: {ex.Message}");
                        Dispose();
                    }

                    return RhapsodyDmcaMode.None;
                }
            }
            // The internal setter writes the cache without taking syncRoot or checking disposal.
            internal set => dmcaMode = value;
        }

        public bool IsRoundtripEnabled
        {
            get
            {
                lock (syncRoot)
                {
                    if (disposed)
                    {
                        return false;
                    }

                    // Roundtrip counts as on for the Bidirectional and RoundTrip modes, so the
                    // None returned after disposal or failure reads as off.
                    var dmca = DmcaMode;
                    return dmca == RhapsodyDmcaMode.Bidirectional || dmca == RhapsodyDmcaMode.RoundTrip;
                }
            }
        }

        public bool IsCodeGenerationEnabled
        {
            get
            {
                lock (syncRoot)
                {
                    if (disposed)
                    {
                        return false;
                    }

                    try
                    {
                        // The visualization check runs only on 64-bit instances; on 32-bit the
                        // answer comes from the DMCA mode alone.
                        if (is64bit)
                        {
                            var cfg = getActiveConfiguration();
                            if (cfg != null)
                            {
                                string value = getLanguageProperty(cfg, PROPERTY_RE_VISUALIZATION);
                                if (value.NotEmpty() && value.CompareCaseInsensitive(PROPERTY_VALUE_TRUE))
                                {
                                    // it is a visualization project, code generation is not applicable
                                    return false;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Warning($"Rhapsody exception: {ex.Message}");
                        Dispose();
                        return false;
                    }

                    var dmca = DmcaMode;
                    // Code generation counts as on for the Bidirectional and CodeGeneration modes.
                    return dmca == RhapsodyDmcaMode.Bidirectional || dmca == RhapsodyDmcaMode.CodeGeneration;
                }
            }
        }

        /// <summary>
        /// config is a configuration GUID. If a different configuration is active, config is made
        /// active for the call and the previous one is restored afterwards; with no active
        /// configuration, no switch happens.
        /// </summary>
        public void RoundtripFiles(string config, string[] newFiles, string[] existingFiles)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                try
                {
                    // The active GUID is captured before any switch so that the end of the method
                    // can restore it.
                    string currentCfgGuid = getActiveConfiguration()?.GUID;
                    bool activeConfigChanged = currentCfgGuid.NotEmpty() && currentCfgGuid != config;
                    if (activeConfigChanged)
                    {
                        setActiveConfig(config);
                    }

                    var generatedFiles = getActiveConfigGeneratedFiles();
                    if (generatedFiles != null)
                    {
                        // Generated paths are lowercased into a set, so the membership tests below
                        // ignore case on both sides.
                        var generatedFilesSet = new HashSet<string>(generatedFiles.Select(x => x.ToLower()));

                        // split between new files and existing files
                        var filesToRoundtrip = newFiles.Where(x => !generatedFilesSet.Contains(x.ToLower())).ToArray();
                        // New files that generation already produced are dropped. With generated
                        // files {a.cpp}, new files {A.cpp, b.cpp} send only b.cpp.
                        if (filesToRoundtrip.Length > 0)
                        {
                            commands.RoundtripFiles(configGuid: config, newFiles: true, filesToRoundtrip);
                        }

                        // Existing files go the other way. Existing files {a.cpp, c.cpp} send only
                        // a.cpp, because c.cpp is not among the generated files.
                        filesToRoundtrip = existingFiles.Where(x => generatedFilesSet.Contains(x.ToLower())).ToArray();
                        if (filesToRoundtrip.Length > 0)
                        {
                            commands.RoundtripFiles(configGuid: config, newFiles: false, filesToRoundtrip);
                        }
                    }

                    // Restores the configuration that was active at the start, using the GUID
                    // captured before the switch.
                    if (activeConfigChanged)
                    {
                        // revert active configuration
                        setActiveConfig(currentCfgGuid);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }
        }

        public string[] GetGeneratedFiles(string configGuid)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return Array.Empty<string>();
                }

                try
                {
                    // With no active configuration, nothing is switched and an empty array is
                    // returned. Otherwise the requested configuration is made active, its
                    // generated files are read through commands, and the previous configuration is
                    // restored.
                    var initialConfig = getActiveConfiguration();
                    if (initialConfig != null)
                    {
                        string currentConfigGuid = initialConfig.GUID;
                        if (currentConfigGuid != configGuid)
                        {
                            setActiveConfig(configGuid);
                        }

                        var files = commands.GetRhapsodyGeneratedFiles();

                        if (currentConfigGuid != configGuid)
                        {
                            // revert active configuration
                            setActiveConfig(currentConfigGuid);
                        }

                        return files;
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }

            return Array.Empty<string>();
        }

        public string GetFolderConnectedToRhapsody(string configGuid)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return string.Empty;
                }

                try
                {
                    var config = getRhapsodyConfigurationByGuid(configGuid);
                    if (config != null)
                    {
                        // Returns the IDEFolder tag value, or empty when the configuration or the
                        // tag is missing.
                        var tag = config.getTag("IDEFolder");
                        if (tag != null)
                        {
                            return tag.value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }

                return string.Empty;
            }
        }

        public void GenerateFile(string filePath)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return;
                }

                try
                {
                    // File generation is requested through the channel rather than the app object.
                    channel.GenerateFile(filePath);
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }
        }

        /// <summary>
        /// Applies the same rule as Disconnect. A disposed instance, an unknown configuration or a
        /// failure all answer true.
        /// </summary>
        public bool CleanTagsOnDisconnect(IRhapsodyConfiguration configuration)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return true;
                }

                try
                {
                    var config = getRhapsodyConfigurationByGuid(configuration.Guid);
                    if (config != null)
                    {
                        string value = getProperty(config, PROPERTY_VS_CLEAN_ON_DISCONNECT);
                        return value.IsEmpty() || value.CompareCaseInsensitive(PROPERTY_VALUE_TRUE);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }

                return true;
            }
        }

        /// <summary>
        /// All outputs start empty. True requires both the configuration's component and a
        /// non-empty VisualStudio.DefaultEnvironments.VisualStudio property; EntryPoint and CPU are
        /// read with the unit's language prefix.
        /// </summary>
        public bool GetCorCppEntryPoint(IRhapsodyConfiguration configuration, out string MainGenerationScheme, out string EntryPoint, out string BuildType, out string CPU)
        {
            MainGenerationScheme = string.Empty;
            EntryPoint = string.Empty;
            BuildType = string.Empty;
            CPU = string.Empty;

            lock (syncRoot)
            {
                if (disposed)
                {
                    return false;
                }

                try
                {
                    var rhpConfig = getRhapsodyConfigurationByGuid(configuration.Guid);
                    if (rhpConfig != null)
                    {
                        var component = rhpConfig.getItsComponent();
                        if (component != null)
                        {
                            BuildType = component.buildType;
                        }
                        else
                        {
                            return false;
                        }

                        MainGenerationScheme = getProperty(rhpConfig, PROPERTY_CG_CONFIGURATION_MAIN_GENERATION_SCHEME);
                                    
                        string environment = getProperty(rhpConfig, PROPERTY_CG_CONFIGURATION_ENVIRONMENT);
                        // With environment MyEnv in a C++ unit, the key becomes
                        // CG.MyEnv.EntryPoint and the property actually read is
                        // CPP_CG.MyEnv.EntryPoint.
                        string key = "CG." + environment + ".EntryPoint";
                        EntryPoint = getLanguageProperty(rhpConfig, key);

                        // The CPU key is built from the Visual Studio environment property, not
                        // from CG.Configuration.Environment as the entry point key is.
                        environment = getProperty(rhpConfig, PROPERTY_VS_VISUAL_STUDIO);
                        if (environment.NotEmpty())
                        {
                            CPU = getLanguageProperty(rhpConfig, "CG." + environment + ".CPU");
                            return true;
                        }                                    
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Uses the configuration's save unit and matches its language name exactly and
        /// case-sensitively, unlike the Language getter, which lowercases. Any other name, or a
        /// missing unit, gives Unknown.
        /// </summary>
        RhapsodyLanguage getUnitLangauge(IRPConfiguration config)
        {
            RPUnit unit = config.getSaveUnit();
            if (unit != null)
            {
                switch (unit.getLanguage())
                {
                    case "C++":
                        return RhapsodyLanguage.Cpp;
                    case "C":
                        return RhapsodyLanguage.C;
                    case "C#":
                        return RhapsodyLanguage.CSharp;
                    case "Java":
                        return RhapsodyLanguage.Java;
                    case "Ada":
                        return RhapsodyLanguage.Ada;
                    default:
                        return RhapsodyLanguage.Unknown;
                }
            }

            return RhapsodyLanguage.Unknown;
        }

        /// <summary>
        /// Copies names and GUIDs into a RhapsodyConfiguration, adding this instance's id and
        /// bitness. Returns null when the configuration has no component or its project is not an
        /// IRPProject.
        /// </summary>
        RhapsodyConfiguration createConfiguration(IRPConfiguration config)
        {
            var comp = config.getItsComponent();
            var project = config.project as IRPProject;

            if (comp != null && project != null)
            {
                return new RhapsodyConfiguration(config.GUID, config.name, getConfigurationFullName(config), comp.name, comp.GUID, project.name, id, getUnitLangauge(config), Is64Bit);
            }

            return null;
        }

        string getLanguageKey(IRPConfiguration cfg, string key)
        {
            string language = "";

            // find the language of the config's unit
            if (cfg != null)
            {
                // Walks up the owner chain to the first RPUnit. C++ gives CPP_, C gives C_ and C#
                // gives C#_, so CG.X becomes CPP_CG.X. Other language names are prepended exactly
                // as returned, and with no unit the key is unchanged.
                RPModelElement parent = cfg.owner;
                do
                {
                    if (parent is RPUnit)
                    {
                        language = ((RPUnit)parent).getLanguage();

                        if (language == "C++")
                        {
                            language = "CPP_";
                        }
                        else if (language == "C")
                        {
                            language = "C_";
                        }
                        else if (language == "C#")
                        {
                            language = "C#_";
                        }

                        break;
                    }

                    parent = parent.owner;
                }
                while (parent != null);
            }

            return language + key;
        }

        /// <summary>
        /// Change a property value, that depends on the current language.
        /// </summary>
        /// <remarks>
        /// The property value of keys 'CG.XXX', 'CG.YYY', 'ReverseEngineering.XXX' and 'ReverseEngineering.YYY' depend on the unit's language.
        /// To get the true value, we add the unit's language to prefix the key.
        /// The language is extracted from the unit that contains this configuration.
        /// </remarks>
        /// <param name="cfg">The configuration whose properties are modified.</param>
        /// <param name="key">The property key.</param>
        /// <param name="val">The property value.</param>
        /// <returns>True if the property was modified, otherwise false.</returns>
        bool setLanguageProperty(IRPConfiguration cfg, string key, string val)
        {
            if (cfg != null && key.NotEmpty())
            {
                string languageKey = getLanguageKey(cfg, key);

                // A failed read ends the call with false before any write is attempted.
                string currentVal = null;
                try
                {
                    currentVal = cfg.getPropertyValue(languageKey);
                }
                catch
                {
                    logger.Trace($"Failed to set property (get property failed) '{languageKey}' to '{val}' for '{cfg.name}'");
                    return false;
                }

                // The value is written only when it differs, so true means a real change. Equal
                // values, read failures and write failures all give false.
                if (val != currentVal)
                {
                    logger.Trace($"Setting configuration property '{languageKey}' to '{val}' for '{cfg.name}'");

                    try
                    {
                        cfg.setPropertyValue(languageKey, val);
                        return true;
                    }
                    catch
                    {
                        logger.Trace($"Failed to set property '{languageKey}' to '{val}' for '{cfg.name}'");
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Prepends each owner's name up the chain, giving a dotted path. Configuration Debug in
        /// component App, under package Pkg in project P, yields P.Pkg.App.Debug.
        /// </summary>
        string getConfigurationFullName(IRPConfiguration cfg)
        {
            string name = string.Empty;
            if (cfg != null)
            {
                name = cfg.name;
                var parent = cfg.owner;
                do
                {
                    name = $"{parent.name}.{name}";
                    parent = parent.owner;
                }
                while (parent != null);
            }

            return name;
        }

        /// <summary>
        /// Change a property value, that depends on the current language.
        /// </summary>
        /// <remarks>
        /// The property value of keys 'CG.XXX', 'CG.YYY', 'ReverseEngineering.XXX' and 'ReverseEngineering.YYY' depend on the unit's language.
        /// To get the true value, we add the unit's language to prefix the key.
        /// The language is extracted from the unit that contains this configuration.
        /// </remarks>
        /// <param name="cfg">The configuration whose properties are modified.</param>
        /// <param name="key">The property key.</param>
        /// <param name="val">The property values array.</param>
        void setLanguageProperty(IRPConfiguration cfg, string key, string[] val)
        {
            // Array values are stored comma-joined: {"A", "B"} becomes "A,B", and an empty array
            // becomes an empty string.
            setLanguageProperty(cfg, key, string.Join(",", val));
        }

        /// <summary>
        /// Reads the key exactly as given, with no language prefix. It returns null for a null
        /// configuration, an empty key or a failed read, and a failure is only traced.
        /// </summary>
        string getProperty(IRPConfiguration cfg, string key)
        {
            if (cfg != null && key.NotEmpty())
            {
                try
                {
                    string value = cfg.getPropertyValue(key);
                    logger.Trace($"GetProperty '{key}' on configuration '{cfg.name}' returned '{value}'");
                    return value;
                }
                catch (Exception ex)
                {
                    logger.Trace($"GetProperty '{key}' on configuration '{cfg.name}' failed with exception: {ex.Message}");
                }
            }

            return null;
        }

        /// <summary>
        /// Get the property value, that depends on the current language.
        /// </summary>
        /// <remarks>
        /// The property value of keys 'CG.XXX', 'CG.YYY', 'ReverseEngineering.XXX' and 'ReverseEngineering.YYY' depend on the unit's language.
        /// To get the true value, we add the unit's language to prefix the key.
        /// The language is extracted from the unit that contains this configuration.
        /// </remarks>
        /// <param name="cfg">The configuration whose properties are read.</param>
        /// <param name="key">The property key.</param>
        /// <returns>The value of the requested property for the language of the configuration.</returns>
        string getLanguageProperty(IRPConfiguration cfg, string key)
        {
            if (cfg != null && key.NotEmpty())
            {
                string languageKey = getLanguageKey(cfg, key);
                try
                {
                    string value = cfg.getPropertyValue(languageKey);
                    logger.Trace($"GetLanguageProperty '{languageKey}' on configuration '{cfg.name}' returned '{value}'");
                    return value;
                }
                catch (Exception ex)
                {
                    logger.Trace($"GetLanguageProperty '{languageKey}' on configuration '{cfg.name}' failed with exception: {ex.Message}");
                }
            }

            return null;
        }

        /// <summary>
        /// Counterpart of setLanguageProperty without the language prefix, following the same rule:
        /// write only on change, and report true only for a successful write.
        /// </summary>
        bool setProperty(IRPConfiguration cfg, string key, string val)
        {
            if (cfg != null && key.NotEmpty())
            {
                string currentVal = null;
                try
                {
                    currentVal = cfg.getPropertyValue(key);
                }
                catch (Exception ex)
                {
                    logger.Trace($"SetProperty '{key}' to '{val}' on configuration '{cfg.name}' failed with exception: {ex.Message}");
                    return false;
                }

                if (val != currentVal)
                {
                    logger.Trace($"Setting configuration property '{key}' to '{val}' for '{cfg.name}'");

                    try
                    {
                        cfg.setPropertyValue(key, val);
                        return true;
                    }
                    catch (Exception ex)
                    {
                        logger.Trace($"SetProperty '{key}' to '{val}' on configuration '{cfg.name}' failed with exception: {ex.Message}");
                    }
                }
            }

            return false;
        }

        void setProperty(IRPConfiguration cfg, string key, string[] val)
        {
            setProperty(cfg, key, string.Join(",", val));
        }

        /// <summary>
        /// Returns an empty string when the configuration or the tag is missing.
        /// </summary>
        static string getTagValue(string name, IRPConfiguration cfg)
        {
            if (cfg != null)
            {
                var tag = cfg.getTag(name);
                if (tag != null)
                {
                    return tag.value;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Null when no project is active or the project has no active configuration.
        /// </summary>
        IRPConfiguration getActiveConfiguration()
        {
            return app.activeProject()?.activeConfiguration;
        }

        IRPComponent getActiveComponent()
        {
            return app.activeProject()?.activeComponent;
        }

        /// <summary>
        /// Collects configurations from every open project, including inactive ones. Components
        /// come from each project's components list plus the nestedComponents of each package in
        /// project.packages; items that fail the casts are skipped.
        /// </summary>
        List<IRPConfiguration> getRhapsodyConfigurations()
        {
            List<IRPConfiguration> configs = new List<IRPConfiguration>();

            // search the configs in all the components (in all the projects).
            foreach (IRPProject project in app.projects)
            {
                if (project != null)
                {
                    ArrayList comps = new ArrayList();

                    IRPCollection col = project.components;
                    comps.AddRange((ICollection)col.Items);
                    foreach (object obj in project.packages)
                    {
                        var p = obj as IRPPackage;
                        if (p != null)
                        {
                            col = p.nestedComponents;
                            comps.AddRange((ICollection)col.Items);
                        }
                    }

                    foreach (object obj in comps)
                    {
                        var comp = obj as IRPComponent;
                        if (comp != null)
                        {
                            foreach (object obj2 in comp.configurations)
                            {
                                var config = obj2 as IRPConfiguration;
                                if (config != null)
                                {
                                    configs.Add(config);
                                }
                            }
                        }
                    }
                }
            }

            return configs;
        }

        /// <summary>
        /// Activates in a fixed order: project, then component, then configuration, setting each
        /// one only when it differs. Returns true once the project and component are found, even
        /// when nothing had to change.
        /// </summary>
        bool makeConfigurationActive(IRPConfiguration configuration)
        {
            // find the project of the configuration
            if (configuration != null)
            {
                IRPProject project = configuration.project as IRPProject;
                RPComponent configComponent = configuration.getItsComponent();

                if (project != null && configComponent != null)
                {
                    if (app.activeProject() != project)
                    {
                        project.becomeActiveProject();
                    }

                    if (project.activeComponent != configComponent)
                    {
                        project.activeComponent = configComponent;
                    }

                    if (project.activeConfiguration != configuration)
                    {
                        project.activeConfiguration = (RPConfiguration)configuration;
                    }

                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Resolves the GUID in the active project and activates that configuration. An empty GUID
        /// does nothing, and an unknown one is logged without throwing.
        /// </summary>
        void setActiveConfig(string guid)
        {
            if (guid.NotEmpty())
            {
                var cfg = getRhapsodyConfigurationByGuid(guid);
                if (cfg != null)
                {
                    makeConfigurationActive(cfg);
                }
                else
                {
                    logger.Error($"Unable to set active configuration.");
                    logger.Trace($"Configuration not found '{guid}'.");
                }
            }
        }

        /// <summary>
        /// Searches the active project only. An empty GUID, no active project, or an element that
        /// is not a configuration gives null.
        /// </summary>
        IRPConfiguration getRhapsodyConfigurationByGuid(string guid)
        {
            IRPConfiguration config = null;

            if (guid.NotEmpty())
            {
                IRPProject project = app.activeProject();
                if (project != null)
                {
                    var el = project.findElementByGUID(guid);
                    config = el as IRPConfiguration;
                }
            }

            return config;
        }

        /// <summary>
        /// The name comparison is case-insensitive. Returns null when no element has the name.
        /// </summary>
        static RPModelElement findByName(RPCollection col, string name)
        {
            RPModelElement el = null;

            if (col != null)
            {
                foreach (object obj in col.Items)
                {
                    el = obj as RPModelElement;
                    if (el != null)
                    {
                        // The first element whose name matches, ignoring case, is returned; later
                        // matches are never seen.
                        if (string.Compare(el.name, name, true) == 0)
                        {
                            // found
                            return el;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Chooses one package for the component: its sole scope element if that is a package,
        /// otherwise a package in the project found by name, otherwise a new package. The package
        /// gets the c# Project stereotype if it lacks it and is renamed to name, and the
        /// component's scope is reset to that package alone.
        /// </summary>
        void connectCSharp(IRPConfiguration cfg, string name, bool changeComponentName)
        {
            IRPComponent comp = cfg.owner as IRPComponent;
            IRPProject project = comp.project as IRPProject;

            IRPPackage pack = null;

            if (comp != null && project != null)
            {
                if (changeComponentName)
                {
                    comp.name = name;
                }

                if (comp.scopeElements != null && comp.scopeElements.Count == 1)
                {
                    pack = comp.scopeElements[1] as IRPPackage;
                }

                if (pack == null)
                {
                    pack = project.findNestedElement(name, "Package") as IRPPackage;
                }

                bool newPack = false;
                string stereotype = "c# Project";
                if (pack == null)
                {
                    pack = project.addPackage(name);
                    pack.addStereotype(stereotype, "");

                    newPack = true;
                }

                if (pack != null)
                {
                    if (!newPack)
                    {
                        // add stereotype to existing package
                        if (findByName(pack.stereotypes, stereotype) == null)
                        {
                            pack.addStereotype(stereotype, "");
                        }
                    }

                    pack.name = name;

                    comp.scopeElements.empty();
                    comp.addScopeElement((RPModelElement)pack);
                    comp.scopeBySelectedElements = 1;
                }
            }
        }

        bool canOverrideConnectionProperties(IRPConfiguration config)
        {
            return string.Compare(getProperty(config, PROPERTY_VS_CLEAN_ON_DISCONNECT), "False", true) != 0;
        }

        /// <summary>
        /// Empty when no project is active; the connect methods use it to build the model path in
        /// their responses.
        /// </summary>
        string getActiveProjectFullPath()
        {
            string projectPath = string.Empty;
            var project = app.activeProject();
            if (project != null)
            {
                projectPath = Path.Combine(project.currentDirectory, project.filename);
            }
            return projectPath;
        }

        /// <summary>
        /// Only the major part of the Visual Studio version is used, so 17.4.33 gives 17. A
        /// CG.&lt;environment&gt;.IDEVersion of VC16 is rewritten to VC17, a matching number leaves
        /// it unchanged, and a value not starting with VC is only logged.
        /// </summary>
        void setIDEVersion(IRPConfiguration cfg, string VisualStudioVersion)
        {
            string VisualStudioMajorVersion = string.Empty;

            string[] versionParts = VisualStudioVersion?.Split('.');
            if (VisualStudioVersion.NotEmpty() && versionParts.Length > 0)
            {
                VisualStudioMajorVersion = versionParts[0];
            }
            else
            {
                // Without a version there is nothing to write.
                logger.Error($"Unexpected Visual Studio version format '{VisualStudioVersion}'.");
                return;
            }

            // Without CG.Configuration.Environment no IDEVersion key can be built, so the method
            // only logs.
            string environment = getProperty(cfg, PROPERTY_CG_CONFIGURATION_ENVIRONMENT);
            if (environment.NotEmpty())
            {
                // get the value of the language
                string IDEVersionKey = "CG." + environment + ".IDEVersion";
                string ideVersionValue = getProperty(cfg, IDEVersionKey);
                if (ideVersionValue.NotEmpty() && ideVersionValue.StartsWith("VC"))
                {
                    string versionNumber = ideVersionValue.Substring(2);
                    if (VisualStudioMajorVersion != versionNumber)
                    {
                        ideVersionValue = "VC" + VisualStudioMajorVersion;
                        // The write goes through setLanguageProperty, so the stored key carries
                        // the unit's language prefix.
                        setLanguageProperty(cfg, IDEVersionKey, ideVersionValue);
                    }
                }
                else
                {
                    logger.Error($"Active configuration property '{IDEVersionKey}' value '{ideVersionValue}' is not valid.");
                }
            }
            else
            {
                logger.Error($"Active configuration property '{PROPERTY_CG_CONFIGURATION_ENVIRONMENT}' is empty.");
            }
        }

        /// <summary>
        /// An empty value, or True in any case, allows the override.
        /// </summary>
        bool overrideCppProperties(IRPConfiguration cfg)
        {
            string envVar = getProperty(cfg, PROPERTY_VS_OVERRIDE_ON_CONNECT);

            return envVar.IsEmpty() || envVar.CompareCaseInsensitive(PROPERTY_VALUE_TRUE);
        }

        /// <summary>
        /// Copies the Visual Studio environment name into CG.Configuration.Environment and sets
        /// that environment's UpdateBuildSettingsInIDE and BuildInIDE to True. CPU is set to x64
        /// for 64-bit projects, while a 32-bit request leaves it as it was. The entry point,
        /// generation scheme and implementation header are written only when overrideCppProperties
        /// allows.
        /// </summary>
        void connectCorCpp(IRPConfiguration cfg, CorCppConnectionRequest request)
        {
            string environment = getProperty(cfg, PROPERTY_VS_VISUAL_STUDIO);
            if (environment.NotEmpty())
            {
                setLanguageProperty(cfg, PROPERTY_CG_CONFIGURATION_ENVIRONMENT, environment);

                string key;

                key = "CG." + environment + ".UpdateBuildSettingsInIDE";
                setLanguageProperty(cfg, key, PROPERTY_VALUE_TRUE);

                key = "CG." + environment + ".BuildInIDE";
                setLanguageProperty(cfg, key, PROPERTY_VALUE_TRUE);

                if (request.Project64Bit)
                {
                    key = "CG." + environment + ".CPU";
                    setLanguageProperty(cfg, key, "x64");
                }

                if (overrideCppProperties(cfg))
                {
                    // The entry point key is built from the environment property as read now,
                    // after the write above.
                    string envVal = getProperty(cfg, PROPERTY_CG_CONFIGURATION_ENVIRONMENT);
                    key = "CG." + envVal + ".EntryPoint";

                    // entry point
                    if (request.EntryPoint.NotEmpty())
                    {
                        setLanguageProperty(cfg, key, request.EntryPoint);
                    }
                    else if (!request.GenerationSchemeNone)
                    {
                        // A missing entry point is warned about only when the generation scheme is
                        // not being set to None.
                        logger.Warning($"The property '{key}' was not set on the configuration '{cfg.name}'.");
                    }

                    // generation scheme
                    if (request.GenerationSchemeNone)
                    {
                        setProperty(cfg, PROPERTY_CG_CONFIGURATION_MAIN_GENERATION_SCHEME, "None");
                    }

                    // file header
                    if (request.PrecompiledHeaderInclude.NotEmpty())
                    {
                        setLanguageProperty(cfg, PROPERTY_CG_CONFIGURATION_FILE_IMPLEMENTATION_HEADER, request.PrecompiledHeaderInclude);
                    }
                    else
                    {
                        logger.Warning($"The property '{PROPERTY_CG_CONFIGURATION_FILE_IMPLEMENTATION_HEADER}' was not set on the configuration '{cfg.name}'.");
                    }
                    
                }
                else
                {
                    logger.Info($"The property 'VisualStudio.DefaultEnvironments.OverridePropertiesWhileConnect' is set to False on configuration '{cfg.name}',\nThe following properties will not be set: 'EntryPoint', 'MainGenerationScheme' and 'ImplementationHeader'.");
                }
            }
            else
            {
                logger.Error($"Failed to set Rhapsody build configuration properties, because the environment property '{PROPERTY_VS_VISUAL_STUDIO}' is empty.");
            }
        }

        /// <summary>
        /// Combines the implementation and specification extensions, read without a language
        /// prefix, lowercased and given a dot, so "cpp,h" gives .cpp and .h. The dot is added even
        /// when a value already starts with one.
        /// </summary>
        private string[] getCppExtensionList(IRPConfiguration cfg)
        {
            var extensionsList = new List<string>();

            string value = getProperty(cfg, PROPERTY_RE_MAIN_IMPLEMENTATION_EXTENSION);
            if (value.NotEmpty())
            {
                extensionsList.AddRange(value.ToLower().Split(',').Select(x => "." + x));
            }

            value = getProperty(cfg, PROPERTY_RE_MAIN_SPECIFICATION_EXTENSION);
            if (value.NotEmpty())
            {
                extensionsList.AddRange(value.ToLower().Split(',').Select(x => "." + x));
            }

            return extensionsList.ToArray();
        }

        /// <summary>
        /// Writes the reverse-engineering inputs to cfg and tags it ExportFromVisualStudio. It then
        /// makes cfg active to start the import, automatically or through the dialog, and restores
        /// the previous configuration. Returns true whenever it reaches the end; exceptions
        /// propagate to the caller's catch.
        /// </summary>
        bool cOrCppExportConfiguration(IRPConfiguration cfg, ExportCppProjectRequest request, bool manual)
        {
            var cppExtensionsList = getCppExtensionList(cfg);

            // Files are kept only if their lowercased extension is in the list. With .cpp and .h
            // in the list, A.CPP is kept and notes.txt is dropped.
            var files = request.Files.Where(x => cppExtensionsList.Contains(Path.GetExtension(x).ToLower())).ToArray();
            setProperty(cfg, PROPERTY_RE_MAIN_FILES, files);

            // header files
            setLanguageProperty(cfg, PROPERTY_RE_PARSER_INCLUDE_PATH, request.AdditionalIncludeDirectories);

            // macros
            setLanguageProperty(cfg, PROPERTY_RE_PARSER_DEFINED, request.PreprocessorDefinitions);
            setLanguageProperty(cfg, PROPERTY_RE_PARSER_UNDEFINED, request.UndefinePreprocessorDefinitions);

            // entry point
            string envVal = getProperty(cfg, PROPERTY_CG_CONFIGURATION_ENVIRONMENT);
            string environmentEntryPointKey = "CG." + envVal + ".EntryPoint";
            setLanguageProperty(cfg, environmentEntryPointKey, request.EntryPoint);

            // The generation scheme is set to None when the request lists any files at all,
            // counted before extension filtering.
            if (request.Files.Length > 0)
            {
                setProperty(cfg, PROPERTY_CG_CONFIGURATION_MAIN_GENERATION_SCHEME, "None");
            }

            if (request.PrecompiledHeaderInclude.NotEmpty())
            {
                setLanguageProperty(cfg, PROPERTY_CG_CONFIGURATION_FILE_IMPLEMENTATION_HEADER, request.PrecompiledHeaderInclude);
            }

            setProperty(cfg, PROPERTY_RE_UPDATE_CREATE_OBJECT_MODEL_DIAGRAMS, PROPERTY_VALUE_TRUE);

            // set active configuration
            // if there is no tag of ExportFromVisualStudio, add it
            if (cfg.getTag("ExportFromVisualStudio") == null)
            {
                // The tag is added only once; later exports find it and reuse it.
                cfg.addNewAggr("Tag", "ExportFromVisualStudio");
            }

            app.bringWindowToTop();

            string originalConfigurationGuid = getActiveConfiguration()?.GUID;

            string configurationGuid = cfg.GUID;
            if (originalConfigurationGuid != configurationGuid)
            {
                setActiveConfig(configurationGuid);
            }

            if (manual)
            {
                commands.ShowReverseEngineeringDialog();
            }
            else
            {
                // On 64-bit instances the project is saved before importClasses; the manual path
                // does not save.
                if (Is64Bit)
                {
                    var project = cfg.project as IRPProject;
                    if (project != null)
                    {
                        project.save();
                    }
                }

                // export files
                app.importClasses();
            }

            // revert active configuration
            if (originalConfigurationGuid != configurationGuid)
            {
                // Restores the configuration captured before the switch.
                setActiveConfig(originalConfigurationGuid);
            }

            return true;
        }

        /// <summary>
        /// C# counterpart of cOrCppExportConfiguration. The project file is the only
        /// reverse-engineering input, and no include paths, macros or entry point are set. Tagging,
        /// activation, import and restore follow the same steps as the C/C++ export.
        /// </summary>
        bool csharpExportConfiguration(IRPConfiguration cfg, ExportCSharpProjectRequest request, bool manual)
        {
            setProperty(cfg, PROPERTY_RE_MAIN_FILES, new string[] { request.ProjectFile });

            string environmentVariable = getProperty(cfg, PROPERTY_CG_CONFIGURATION_ENVIRONMENT);

            setProperty(cfg, PROPERTY_RE_UPDATE_CREATE_OBJECT_MODEL_DIAGRAMS, PROPERTY_VALUE_TRUE);

            // set active configuration
            // if there is no tag of ExportFromVisualStudio, add it
            if (cfg.getTag("ExportFromVisualStudio") == null)
            {
                cfg.addNewAggr("Tag", "ExportFromVisualStudio");
            }

            app.bringWindowToTop();

            string originalConfigurationGuid = getActiveConfiguration()?.GUID;
          
            string configurationGuid = cfg.GUID;
            if (originalConfigurationGuid != configurationGuid)
            {
                setActiveConfig(configurationGuid);
            }

            if (manual)
            {
                commands.ShowReverseEngineeringDialog();
            }
            else
            {
                if (Is64Bit)
                {
                    var project = cfg.project as IRPProject;
                    if (project != null)
                    {
                        project.save();
                    }
                }

                // export files
                app.importClasses();
            }

            // revert active configuration
            if (originalConfigurationGuid != configurationGuid)
            {
                setActiveConfig(originalConfigurationGuid);
            }

            return true;
        }

        /// <summary>
        /// Takes syncRoot again, which the re-entrant lock allows when it is called from
        /// RoundtripFiles. It reads the active configuration's generated files through commands.
        /// </summary>
        string[] getActiveConfigGeneratedFiles()
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return Array.Empty<string>();
                }

                return commands.GetRhapsodyGeneratedFiles();
            }
        }

        /// <summary>
        /// The language is checked before the configuration is resolved, so a model that is not C#
        /// returns false even for a valid GUID. ExportCSharpProjectManually differs only by opening
        /// the dialog.
        /// </summary>
        public bool ExportCSharpProject(ExportCSharpProjectRequest request)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return false;
                }

                if (Language != RhapsodyLanguage.CSharp)
                {
                    return false;
                }

                try
                {
                    var config = getRhapsodyConfigurationByGuid(request.ConfigurationGuid);
                    if (config != null)
                    {
                        return csharpExportConfiguration(config, request, false);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }

            return false;
        }

        public bool ExportCSharpProjectManually(ExportCSharpProjectRequest request)
        {
            lock (syncRoot)
            {
                if (disposed)
                {
                    return false;
                }

                if (Language != RhapsodyLanguage.CSharp)
                {
                    return false;
                }

                try
                {
                    var config = getRhapsodyConfigurationByGuid(request.ConfigurationGuid);
                    if (config != null)
                    {
                        return csharpExportConfiguration(config, request, true);
                    }
                }
                catch (Exception ex)
                {
                    logger.Warning($"Rhapsody exception: {ex.Message}");
                    Dispose();
                }
            }

            return false;
        }
    }
}

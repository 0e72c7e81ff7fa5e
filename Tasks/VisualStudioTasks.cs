/*
 * Defines three tasks that act on Visual Studio projects through a Visual Studio manager and a
 * Rhapsody factory, plus one that only builds the solution; each does its work in doExecute,
 * overridden from TaskBase. The open task picks projects from its stored name, then reuses or
 * starts a Rhapsody instance through a fixed chain of fallbacks. The reconnect task takes Rhapsody
 * configurations no open project holds and asks the user whether to reconnect them to this
 * solution or clear them. The refresh task makes a C or C++ project's files match Rhapsody's
 * generated files and saves the new list in the project's Rhapsody data, which the next refresh
 * reads back.
 */
namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;

    using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
    using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages;
    using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

    /// <summary>
    /// The task OpenRhapsodyModelTask - opens the Rhapsody instance for Visual Studio projects
    /// </summary>
    internal class OpenRhapsodyModelTask : TaskBase
    {
        /// <summary>
        /// Used to find, reuse or start Rhapsody instances; the constructors store it without a
        /// null check.
        /// </summary>
        private readonly IRhapsodyFactory rhapsodyFactory;

        /// <summary>
        /// Has three states that doExecute tells apart: null opens every connected project, empty
        /// opens Rhapsody with no project, and any other value opens only the project with that
        /// name.
        /// </summary>
        private readonly string projectName;

        /// <summary>
        /// Called when each unconnected project is opened, not when the task is built, so the
        /// configuration active at run time is the one used.
        /// </summary>
        private readonly Func<Config> getActiveConfiguration;

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenRhapsodyModelTask" /> class.
        /// </summary>
        /// <param name="visualStudio">The visual studio manager object.</param>
        /// <param name="rhapsodyFactory">The rhapsody factory object.</param>
        /// <param name="getActiveConfiguration">The getActiveConfiguration method.</param>
        /// <param name="projectName">Name of the Visual Studio project of which to open the model.</param>
        public OpenRhapsodyModelTask(
                IVisualStudioManager visualStudio,
                IRhapsodyFactory rhapsodyFactory,
                Func<Config> getActiveConfiguration,
                string projectName)
                : base(visualStudio)
        {
            this.rhapsodyFactory = rhapsodyFactory;
            this.projectName = projectName;
            this.getActiveConfiguration = getActiveConfiguration;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="OpenRhapsodyModelTask" /> class.
        /// </summary>
        /// <param name="visualStudio">The visual studio manager object.</param>
        /// <param name="rhapsodyFactory">The rhapsody factory object.</param>
        /// <param name="getActiveConfiguration">The getActiveConfiguration method.</param>
        public OpenRhapsodyModelTask(
                IVisualStudioManager visualStudio,
                IRhapsodyFactory rhapsodyFactory,
                Func<Config> getActiveConfiguration)
                : base(visualStudio)
        {
            this.rhapsodyFactory = rhapsodyFactory;
            // Null, not empty, so doExecute walks all connected projects rather than opening
            // Rhapsody on its own.
            this.projectName = null;
            this.getActiveConfiguration = getActiveConfiguration;
        }

        /// <summary>
        /// Executes task.
        /// </summary>
        protected override void doExecute()
        {
            // Null is tested before emptiness because the two values pick different branches.
            if (this.projectName == null)
            {
                foreach (IProject project in this.visualStudio.GetConnectedProjects())
                {
                    this.openProject(project);
                }
            }
            else if (Utils.IsEmpty(this.projectName))
            {
                // A null project sends openProject into its standalone branch, which reuses any
                // running instance or starts a default one.
                this.openProject(null);
            }
            else
            {
                IProject project = this.visualStudio.GetProjectByName(projectName);
                // An unknown name opens nothing and logs nothing.
                if (project != null)
                {
                    this.openProject(project);
                }
            }
        }

        /// <summary>
        /// Opens the rhapsody instance and attaches it to the specified visual studio project.
        /// </summary>
        /// <param name="project">The project to which to attach the rhapsody instance.</param>
        private void openProject(IProject project)
        {
            if (project != null)
            {
                // Attach rhapsody to the project

                if (project.IsConnectedToRhapsody())
                {
                    // Connected projects skip the search chain below and reopen their stored model
                    // and configuration.
                    this.openModelForConnectedProject(project);
                }
                else
                {
                    // The not connected project.
                    RhapsodyLanguage[] rhpLangs = Utils.RhapsodyLangs(project);

                    // Filled by a chain in which each step runs only if the ones before found
                    // nothing: the instance of the active configuration, then an instance pinned
                    // to this project name, then an instance with no open projects, then a new
                    // instance.
                    IRhapsodyInstance rhp = null;

                    // A null configuration skips the lookup by id and goes on to the project-name
                    // search.
                    Config activeCfg = this.getActiveConfiguration();

                    if (activeCfg != null)
                    {
                        rhp = this.rhapsodyFactory.FindById(activeCfg.RhapsodyId);
                        if (rhp != null)
                        {
                            visualStudio.Logger.Trace("Opening the Rhapsody instance corresponding to the selected configuration in Visual Studio.");
                        }
                    }

                    if (rhp == null)
                    {
                        // Try to find any Rhapsody instance that is pinned for this project.
                        rhp = this.rhapsodyFactory.FindProjectInstance(rhpLangs, project.Name);
                        if (rhp != null)
                        {
                            visualStudio.Logger.Trace($"Opening the {string.Join(", ", rhpLangs)} Rhapsody instance that was last opened for the project '{project.Name}'.");
                        }
                    }

                    if (rhp == null)
                    {
                        // Try to find any Rhapsody instance that has no open projects.
                        rhp = this.rhapsodyFactory.FindEmptyInstance(rhpLangs, project.Name);
                        if (rhp != null)
                        {
                            visualStudio.Logger.Trace("Opening a Rhapsody instance that has no opened projects.");
                        }
                    }

                    // Only the first language is used for a new instance; with no languages
                    // nothing is started and the error below is logged.
                    if (rhp == null && rhpLangs.Length > 0)
                    {
                        // Open a new Rhapsody instance.
                        // For now open only the first known rhapsody.
                        visualStudio.Logger.Trace($"Opening a new Rhapsody in {rhpLangs[0].ToString()} {this.rhapsodyFactory.CurrentVersion.ToString()} instance.");
                        rhp = this.rhapsodyFactory.NewInstance(rhpLangs[0], project.Name);
                    }
                    
                    if (rhp != null)
                    {
                        // Reached by a found or a new instance alike, so the user sees it
                        // whichever step supplied it.
                        rhp.BringRhapsodyToFront();
                    }
                    else
                    {
                        visualStudio.Logger.Error("Failed to open Rhapsody instance.");
                    }
                }
            }
            else
            {
                // No project selected - open rhapsody on it's own.

                IRhapsodyInstance rhp = this.rhapsodyFactory.Any();

                // When a running instance is found, no new one is started.
                if (rhp != null)
                {
                    visualStudio.Logger.Trace("Opening the first found running Rhapsody instance.");
                }
                else
                {
                    visualStudio.Logger.Trace($"No Rhapsody instance of version {this.rhapsodyFactory.CurrentVersion.ToString()} was found running. Opening a new one.");
                    // If this also returns null, nothing is logged as an error and the method just
                    // ends.
                    rhp = this.rhapsodyFactory.NewDefaultInstance();
                }

                if (rhp != null)
                {
                    rhp.BringRhapsodyToFront();
                }
            }
        }

        /// <summary>
        /// Opens the model for the connected project.
        /// </summary>
        /// <param name="project">The project for which to open the model.</param>
        private void openModelForConnectedProject(IProject project)
        {
            // If the project has no Rhapsody data, nothing is opened and nothing is logged.
            IRhapsodyInstance rhp = null;

            IRhapsodyData data = project.RhapsodyData;

            if (data != null)
            {
                // An instance already holding the stored configuration is only brought forward,
                // and its model is not reopened.
                rhp = this.rhapsodyFactory.FindByConfig(data.ConfigurationGuid);

                if (rhp != null)
                {
                    rhp.BringRhapsodyToFront();
                }
                else
                {
                    // Open the model in Rhapsody.
                    RhapsodyLanguage[] rhpLangs = this.getRhapsodyLangauges(data, project);
                    
                    // Unlike the unconnected path, there is no lookup by active configuration or
                    // pinned project; only an empty instance is reused before a new one is
                    // started.
                    rhp = this.rhapsodyFactory.FindEmptyInstance(rhpLangs, project.Name);
                    
                    if (rhp == null && rhpLangs.Length > 0)
                    {
                        rhp = this.rhapsodyFactory.NewInstance(rhpLangs[0], project.Name);
                    }

                    if (rhp != null)
                    {
                        string modelPath = project.ConnectedModelAbsolutePath;

                        // A missing model file leaves the instance running with no model, and only
                        // a warning is logged.
                        if (File.Exists(modelPath))
                        {
                            rhp.OpenModel(modelPath);
                            visualStudio.Logger.Info($"Successfully opened Rhapsody model: '{modelPath}'.");
                        }
                        else
                        {
                            visualStudio.Logger.Warning($"Unable to open Rhapsody model, project file not found: '{modelPath}'.");
                        }
                    }
                    else
                    {
                        visualStudio.Logger.Error("Failed to open Rhapsody.");
                    }
                }

                if (rhp != null)
                {
                    // Runs for a found instance and for a new one, even when the model file was
                    // missing, so Rhapsody is told which configuration this project uses.
                    rhp.SetActiveConfiguration(data.ConfigurationGuid);
                }
            }
        }

        /// <summary>
        /// Gets the rhapsody langauges.
        /// </summary>
        /// <param name="data">The Rhapsody Data.</param>
        /// <param name="project">The project.</param>
        /// <returns>An array of rhapsody languages.</returns>
        private RhapsodyLanguage[] getRhapsodyLangauges(IRhapsodyData data, IProject project)
        {
            // The stored language name is parsed into the enum; a string that fails to parse, or
            // parses to Unknown, makes the method fall back to the project's own languages.
            string dataLang = data.RhapsodyLanguage;
            VsRhapsodyLangauge rl;
            // A stored language is used only when it parses and is not Unknown; otherwise
            // languages are derived from the project.
            if (Utils.NotEmpty(dataLang)
                && Enum.TryParse(dataLang, out rl)
                && rl != VsRhapsodyLangauge.Unknown)
            {
                // One stored language gives a one-element array, so callers that take element 0
                // get that language.
                return new[] { Utils.ToRhapsody(rl) };
            }
            else
            {
                return Utils.RhapsodyLangs(project);
            }
        }
    }

    /// <summary>
    /// The task OpenRunDialog - builds the solution
    /// </summary>
    internal class OpenRunDialogTask : TaskBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="OpenRunDialogTask" /> class.
        /// </summary>
        /// <param name="visualStudio">The visual studio.</param>
        public OpenRunDialogTask(IVisualStudioManager visualStudio) : base(visualStudio)
        {
        }

        /// <summary>
        /// Executes task.
        /// </summary>
        protected override void doExecute()
        {
            // Only builds the solution; no dialog is opened here.
            this.visualStudio.BuildSolution();
        }
    }

    /// <summary>
    /// The task ReconnectToRhapsodyTask - attempts to re-connect the visual studio project to the Rhapsody model.
    /// Executes once when the solution is opened.
    /// </summary>
    internal class ReconnectToRhapsodyTask : TaskBase
    {
        /// <summary>
        /// Used to look up instances and list configurations; the constructor rejects a null value
        /// through Utils.ThrowIfNull.
        /// </summary>
        private readonly IRhapsodyFactory rhapsodyFactory;

        /// <summary>
        /// Takes the project, the configuration and a flag; this task always passes false for the
        /// flag, and the constructor stores the delegate without a check.
        /// </summary>
        private readonly Action<IProject, IRhapsodyConfiguration, bool> connectProject;

        /// <summary>
        /// Initializes a new instance of the <see cref="ReconnectToRhapsodyTask" /> class.
        /// </summary>
        /// <param name="visualStudio">The visual studio manager object.</param>
        /// <param name="rhapsodyFactory">The rhapsody factory object.</param>
        /// <param name="connectProject">The method ConnectProject.</param>
        public ReconnectToRhapsodyTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, Action<IProject, IRhapsodyConfiguration, bool> connectProject)
            :base(visualStudio)
        {
            this.rhapsodyFactory = Utils.ThrowIfNull(rhapsodyFactory, nameof(rhapsodyFactory), nameof(ReconnectToRhapsodyTask));

            this.connectProject = connectProject;
        }

        /// <summary>
        /// Executes this task.
        /// </summary>
        protected override void doExecute()
        {
            // Without a solution file name the task does nothing.
            string slnPath = this.visualStudio.GetSolutionFileName();

            if (Utils.NotEmpty(slnPath))
            {
                // Config GUIDs already held by connected projects; configurations whose GUID is in
                // this set are never offered for reconnection.
                HashSet<string> connectedConfigs = new HashSet<string>(
                    this.visualStudio.GetConnectedProjects().Select(x => x.GetConnectedConfigGuid()));

                // Only disconnected projects are candidates; if there are none, Rhapsody is not
                // queried at all.
                IProject[] rdyProjects = this.visualStudio.GetDisconnectedProjects();

                if (rdyProjects.Length > 0)
                {
                    // Keys are project directories with trailing backslashes removed and
                    // lowercased, so "C:\Work\App\" becomes "c:\work\app"; if two projects share a
                    // directory, the one listed later replaces the earlier one.
                    Dictionary<string, IProject> dic = new Dictionary<string, IProject>();
                    foreach (IProject rdp in rdyProjects)
                    {
                        string dir = rdp.Directory.TrimEnd(new[] { '\\' }).ToLower();
                        dic[dir] = rdp;
                    }

                    // Takes the union of the languages of all candidate projects, de-duplicated,
                    // so the factory lists configurations for each language once.
                    RhapsodyLanguage[] rhpLangs = rdyProjects.SelectMany(x => Utils.RhapsodyLangs(x)).Distinct().ToArray();

                    IRhapsodyConfiguration[] allRhpConfigs = this.rhapsodyFactory.GetAllConfigurations(rhpLangs);

                    // Keeps only configurations that no open project currently holds.
                    IRhapsodyConfiguration[] disconnectedCfgs = allRhpConfigs.Where(x => !connectedConfigs.Contains(x.Guid)).ToArray();

                    foreach (IRhapsodyConfiguration rhpConfig in disconnectedCfgs)
                    {
                        IRhapsodyInstance rhp = this.rhapsodyFactory.FindById(rhpConfig.RhapsodyId);

                        // Thanks to short-circuit evaluation, CleanTagsOnDisconnect is called only
                        // when the instance is found, and only configurations for which it returns
                        // true go on.
                        if (rhp != null 
                            && rhp.CleanTagsOnDisconnect(rhpConfig))
                        {
                            string projPath;
                            string configGuid;
                            // Reads the solution path and key that Rhapsody stored for this
                            // configuration through out parameters.
                            rhp.GetConnectedVisualStudioProject(rhpConfig, out projPath, out configGuid);

                            IProject dProj;
                            // The stored path must name this solution, compared
                            // case-insensitively, and the key must match an entry in dic;
                            // otherwise the configuration is skipped without asking.
                            if (Utils.NotEmpty(projPath)
                                && Utils.CompareCaseInsensitive(projPath, slnPath)
                                && dic.TryGetValue(configGuid.ToLower(), out dProj))
                            {
                                // Builds the prompt shown to the user, naming the project and the
                                // configuration.
                                StringBuilder instBuilder = new StringBuilder();
                                instBuilder.Append("The project '");
                                instBuilder.Append(dProj.Name);
                                instBuilder.Append("' is no longer connected to the configuration '");
                                instBuilder.Append(rhpConfig.FullName);
                                instBuilder.Append("'.");
                                instBuilder.AppendLine("It could be disconnected while the Rhapsody was closed. Or the Visual Studio project was closed without saving.");
                                instBuilder.AppendLine("Do you want to re-connect the project to the Rhapsody model ?");
                                instBuilder.AppendLine("Press Yes to re-connect the project.");
                                instBuilder.AppendLine("Press No to remove the connection information from the Rhapsody model.");

                                // Null means the user cancelled and nothing changes; Yes
                                // reconnects through the delegate; No removes the connection from
                                // the Rhapsody model.
                                bool? answer = this.visualStudio.ShowYesNoCancel(instBuilder.ToString());
                                if (answer != null)
                                {
                                    if (answer.Value)
                                    {
                                        this.connectProject(dProj, rhpConfig, false);
                                    }
                                    else
                                    {
                                        rhp.Disconnect(rhpConfig.Guid);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The task RefreshIDEProjectTask - updates Visual Studio project with files generated by Rhapsody.
    /// </summary>
    internal class RefreshIDEProjectTask : TaskBase
    {
        /// <summary>
        /// Passed to the ThrowIf helpers as the name of the class that was given the bad argument.
        /// </summary>
        private const string subject = nameof(RefreshIDEProjectTask);

        private readonly IRhapsodyFactory rhapsodyFactory;

        /// <summary>
        /// Set by the first constructor only; when it is present, its ConfigGUID takes precedence
        /// over configGuid.
        /// </summary>
        private readonly RefreshMessage message;

        private readonly string rhapsodyId;

        /// <summary>
        /// Set by the second constructor only; it may be null or empty, and then doExecute does
        /// nothing.
        /// </summary>
        private readonly string configGuid;

        /// <summary>
        /// Initializes a new instance of the <see cref="RefreshIDEProjectTask" /> class.
        /// </summary>
        /// <param name="visualStudio">The visual studio manager.</param>
        /// <param name="rhapsodyFactory">The rhapsody factory.</param>
        /// <param name="rhapsodyId">The rhapsody id of the rhapsody instance that is processing.</param>
        /// <param name="message">The refresh message.</param>
        public RefreshIDEProjectTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, string rhapsodyId, RefreshMessage message)
                : base(visualStudio)
        {
            this.rhapsodyFactory = Utils.ThrowIfNull(rhapsodyFactory, nameof(rhapsodyFactory), subject);
            this.message = Utils.ThrowIfNull(message, nameof(message), subject);
            // An empty Rhapsody id is rejected, because doExecute needs it to find the instance.
            this.rhapsodyId = Utils.ThrowIfEmpty(rhapsodyId, nameof(rhapsodyId), subject);
            this.configGuid = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RefreshIDEProjectTask" /> class.
        /// </summary>
        /// <param name="visualStudio">The visual studio manager.</param>
        /// <param name="rhapsodyFactory">The rhapsody factory.</param>
        /// <param name="rhapsodyId">The rhapsody id of the rhapsody instance that is processing.</param>
        /// <param name="configGuid">The configuration GUID.</param>
        public RefreshIDEProjectTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, string rhapsodyId, string configGuid)
                : base(visualStudio)
        {
            this.rhapsodyFactory = Utils.ThrowIfNull(rhapsodyFactory, nameof(rhapsodyFactory), subject);
            this.message = null;
            this.configGuid = configGuid;
            this.rhapsodyId = Utils.ThrowIfEmpty(rhapsodyId, nameof(rhapsodyId), subject);
        }

        /// <summary>
        /// Executes the task.
        /// </summary>
        protected override void doExecute()
        {
            // Takes the GUID from the message when there is one and from the field otherwise, so
            // both constructors share one path.
            string configGuid = this.message != null ? this.message.ConfigGUID : this.configGuid;

            if (Utils.NotEmpty(configGuid))
            {
                IProject prj = this.visualStudio.GetProjectByRhapsodyConfigurationGuid(configGuid);

                if (prj != null)
                {
                    IRhapsodyData data = prj.RhapsodyData;

                    if (data != null)
                    {
                        // The files recorded by the last refresh, stored as relative paths and
                        // lowercased here so that matching ignores case.
                        HashSet<string> lastGeneratedHash =
                                new HashSet<string>(data.GeneratedFiles.Select(x => x.ToLower()));

                        IRhapsodyInstance rhp = this.rhapsodyFactory.FindById(this.rhapsodyId);
                        if (rhp != null)
                        {
                            IRhapsodyConfiguration rhpCfg = rhp.GetConfiguration(configGuid);

                            if (rhpCfg != null)
                            {
                                // Projects that are not C or C++ get no changes, and their stored
                                // data is not saved.
                                if (prj.IsCOrCppProject())
                                {
                                    // Processes a C or C++ project
                                    string[] headerExts;
                                    string[] sourceExts;
                                    IDocument[] VSFiles;
                                    List<string> genFiles = new List<string>();

                                    HashSet<string> genRhapsodyHash =
                                            new HashSet<string>();

                                    // Removes duplicates that differ only in slash direction or
                                    // case, keeping the first spelling: "src/A.cpp" and
                                    // "SRC\a.cpp" both give the key "src\a.cpp", so only
                                    // "src/A.cpp" stays in genFiles.
                                    foreach (string file in rhp.GetGeneratedFiles(configGuid))
                                    {
                                        if (Utils.NotEmpty(file))
                                        {
                                            string key = file.Replace("/", "\\").ToLower();

                                            if (!genRhapsodyHash.Contains(key))
                                            {
                                                // Does not have duplicates, without different capitalization.
                                                genRhapsodyHash.Add(key);
                                                genFiles.Add(file);
                                            }
                                        }
                                    }

                                    // The header and source extensions of the configuration decide
                                    // which project files count as C or C++ files.
                                    rhp.GetCorCppExtensions(rhpCfg, out headerExts, out sourceExts);

                                    {
                                        VSFiles = prj.GetCorCppFiles(headerExts, sourceExts);

                                        // A file is orphaned when the last refresh recorded it
                                        // (matched by relative path) but Rhapsody no longer lists
                                        // it (matched by full path); files added by hand are never
                                        // in the stored list, so they are never removed.
                                        string[] orphanedFiles = VSFiles.Where(
                                            x => lastGeneratedHash.Contains(x.RelativePath.ToLower())
                                                && !genRhapsodyHash.Contains(x.FullPath.ToLower())).Select(x => x.FullPath).ToArray();

                                        if (orphanedFiles.Length > 0)
                                        {
                                            this.visualStudio.Logger.Info($"Removing following files from the project '{prj.Name}':\n\t" + string.Join("\n\t", orphanedFiles));

                                            prj.RemoveFilesByFullPath(orphanedFiles);
                                        }

                                        {
                                            // Built from the file list read before the removals;
                                            // orphans are absent from the generated set, so they
                                            // can't hide a new file.
                                            HashSet<string> VSHash = new HashSet<string>(VSFiles.Select(x => x.FullPath.ToLower()));

                                            // New files are generated files not yet in the project
                                            // that exist on disk; those missing from disk are only
                                            // reported, never added.
                                            string[] newFiles = genFiles.Where(x => !VSHash.Contains(x.ToLower()) && File.Exists(x)).ToArray();

                                            string[] failed = genFiles.Where(x => !File.Exists(x)).ToArray();

                                            if (failed.Length > 0)
                                            {
                                                this.visualStudio.Logger.Warning($"Following files were generated by rhapsody, but no loger exist on disk. Cannot add them to the project '{prj.Name}':\n\t" + string.Join("\n\t", failed));
                                            }

                                            if (newFiles.Length > 0)
                                            {
                                                this.visualStudio.Logger.Info($"Adding following files to the project '{prj.Name}':\n\t" + string.Join("\n\t", newFiles));

                                                // When Rhapsody names a connected folder, files are
                                                // split into headers and the rest so each goes to
                                                // its own place in that folder.
                                                string folder = rhp.GetFolderConnectedToRhapsody(configGuid);

                                                if (Utils.NotEmpty(folder))
                                                {
                                                    // Matching works only if headerExts holds lowercase
                                                    // extensions in the same form that Path.GetExtension
                                                    // returns, such as ".h".
                                                    string[] hFiles = newFiles.Where(x => headerExts.Contains(Path.GetExtension(x).ToLower())).ToArray();
                                                    // Every new file that is not a header, source or
                                                    // other, goes into the second list.
                                                    string[] cFiles = newFiles.Except(hFiles).ToArray();

                                                    prj.AddCorCppFilesToFolder(folder, hFiles, cFiles);
                                                }
                                                else
                                                {
                                                    prj.AddCorCppFiles(newFiles);
                                                }
                                            }
                                        }
                                    }

                                    // Read again after the removals and additions, so the saved
                                    // list shows what the project really holds now.
                                    VSFiles = prj.GetCorCppFiles(headerExts, sourceExts);

                                    // Saved as relative paths, which is the form the orphan check
                                    // compares against on the next refresh.
                                    string[] newGenerated = VSFiles.Where(x => genRhapsodyHash.Contains(x.FullPath.ToLower())).Select(x => x.RelativePath).ToArray();

                                    data.GeneratedFiles = newGenerated;
                                    // Stores the list with the project's Rhapsody data so the next
                                    // refresh can find orphans.
                                    data.Save();
                                }
                            }
                            else
                            {
                                // The project is left unchanged when the instance no longer has
                                // this configuration.
                                this.visualStudio.Logger.Error($"Updating the Visual Studio project '{prj.Name}' failed. The corresponding Rhapsody configuration '{configGuid}' is missing.");
                            }
                        }
                        else
                        {
                            // The project is left unchanged when the instance that asked for the
                            // refresh is gone.
                            this.visualStudio.Logger.Error($"Updating the Visual Studio project '{prj.Name}' failed. The corresponding Rhapsody instance is no longer available.");
                        }
                    }
                }
                else
                {
                    // Logged when no open project holds the configuration; when the project exists
                    // but has no Rhapsody data, nothing is logged.
                    this.visualStudio.Logger.Error($"Updating the Visual Studio project failed. No project is connected to the Rhapsody configuration '{configGuid}'.");
                }
            }
        }
    }
}

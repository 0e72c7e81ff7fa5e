/*
 * Connects the Visual Studio UI to Rhapsody by pairing each Can* query with an action method that
 * queues a task on a TaskRunner. Both the queries and the runner lock the same syncRoot. Each Can*
 * query returns false or an empty result while the extension is disposed or the runner is busy, so
 * menus stay disabled during a task. The active project and the selected configuration are guarded
 * by that lock. Changing either calls Refresh, which recomputes the uiCache flags and raises
 * RefreshUI; Refresh also runs when the runner reports NotBusy. GetActiveProjects builds display
 * strings that the ActiveProject setter parses back into a bare project name.
 */
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.Tasks;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace IBM.Rhapsody.VisualStudioExtension
{
    internal class RhapsodyExtension : IRhapsodyExtensionForUI, IDisposable, IRhapsodyExtensionForTasks
    {
        /// <summary>
        /// Bare project name, or empty when no project is active; the ActiveProject setter strips
        /// the display decorations before storing it here.
        /// </summary>
        private string activeProject = String.Empty;
        /// <summary>
        /// The constructor hands the same lock to TaskRunner, so these queries and the runner's own
        /// locking use one monitor.
        /// </summary>
        private readonly object syncRoot = new object();
        private readonly IVisualStudioManager visualStudio;
        private readonly IRhapsodyFactory rhapsodyFactory;
        private readonly DMCAManager dmca;
        private readonly TaskRunner taskRunner;
        private readonly EventsDispatcher eventsDispatcher;
        /// <summary>
        /// These five strings set the format of the list GetActiveProjects returns, and the
        /// ActiveProject setter matches the same strings when parsing a selection, so any change
        /// must be made consistently in both places.
        /// </summary>
        private const string activeProjectConnectedSeparator = " <-> ";
        private const string activeProjectNotConnectedGroup = "Projects not connected to rhapsody models:";
        private const string activeProjectModelPrefix = "Connected to: ";
        private const string activeProjectModelNotFoundPrefix = "Connected to missing model: ";
        private const string activeProjectPrefix = "    ";
        /// <summary>
        /// Volatile because CanConnectSolution, CanOpenRhapsodyModel and
        /// CanOpenActiveProjectRhapsodyModel read it without taking syncRoot.
        /// </summary>
        private volatile bool disposed;
        private Config rhapsodyConfig;

        public event System.Action RefreshUI;

        /// <summary>
        /// Only Refresh updates these flags, and it skips recomputing while the runner is busy, so
        /// during a task they keep their earlier values until NotBusy triggers a refresh.
        /// </summary>
        public bool uiCache_activeProjectExists = false;
        public bool uiCache_activeProjectIsConnected = false;
        public bool uiCache_anyConnectedProjects = false;
        public bool uiCache_anyProjects = false;

        /// <summary>
        /// When called from the ActiveProject or RhapsodyConfiguration setters this runs while
        /// syncRoot is held, so RefreshUI handlers run inside that lock too.
        /// </summary>
        private void Refresh()
        {
            if (!this.taskRunner.IsBusy)
            {
                string ap = this.ActiveProject;
                this.uiCache_activeProjectExists = ap.NotEmpty();
                IProject[] projects = this.visualStudio.GetProjects();
                this.uiCache_anyProjects = projects.Length > 0;
                // A name with no matching project yields null through ?., and null == true is
                // false, so a stale active name counts as not connected.
                this.uiCache_activeProjectIsConnected = this.uiCache_activeProjectExists && projects.FirstOrDefault(x => x.Name == ap)?.IsConnectedToRhapsody() == true;
                // If the active project is already connected, Any is skipped because the answer is
                // known to be true.
                this.uiCache_anyConnectedProjects = this.uiCache_activeProjectIsConnected || projects.Any(x => x.IsConnectedToRhapsody());
                this.RefreshUI?.Invoke();
            }
        }

        /// <summary>
        /// Main Rhapsody configuration
        /// </summary>
        public Config RhapsodyConfiguration
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.rhapsodyConfig;
                }
            }
            set
            {
                lock (this.syncRoot)
                {
                    // Refresh runs only when the != comparison reports a change, so assigning the
                    // same configuration again raises no RefreshUI.
                    if (this.rhapsodyConfig != value)
                    {
                        this.rhapsodyConfig = value;
                        this.Refresh();
                    }
                }
            }
        }

        /// <summary>
        /// The TaskRunner must be created first because DMCAManager and EventsDispatcher both
        /// receive it; subscribing to NotBusy last means refreshes start only after every part
        /// exists.
        /// </summary>
        public RhapsodyExtension(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory)
        {
            this.visualStudio = Utils.ThrowIfNull(visualStudio, nameof(visualStudio), nameof(RhapsodyExtension));
            this.rhapsodyFactory = Utils.ThrowIfNull(rhapsodyFactory, nameof(rhapsodyFactory), nameof(RhapsodyExtension));
            this.taskRunner = new TaskRunner(this.syncRoot);
            this.dmca = new DMCAManager(visualStudio, rhapsodyFactory, this.taskRunner);
            this.eventsDispatcher = new EventsDispatcher(visualStudio, rhapsodyFactory, this, this.taskRunner, this.dmca);
            this.taskRunner.NotBusy += TaskRunner_NotBusy;
        }

        private void TaskRunner_NotBusy()
        {
            this.Refresh();
        }
        /// <summary>
        /// The flag is set before anything is torn down so concurrent Can* checks start returning
        /// false. The injected visualStudio and rhapsodyFactory are disposed here as well, so this
        /// object owns them. A second call does nothing.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.disposed = true;
                this.eventsDispatcher.Dispose();
                this.taskRunner.Dispose();
                this.dmca.Dispose();
                this.visualStudio.Dispose();
                this.rhapsodyFactory.Dispose();
            }
        }

        /// <summary>
        /// Shortens a path to maxLength by keeping its tail. Example with maxLength 10:
        /// "../../abcdefghijkl" (18 chars) loses both "../" to become "abcdefghijkl" (12). Since
        /// 12+3 &gt; 10, the last 7 characters are kept, giving "...fghijkl". A path already within
        /// maxLength is returned unchanged.
        /// </summary>
        private string trimPath(string path, int maxLength)
        {
            if (path.Length > maxLength)
            {
                if (path.StartsWith("../"))
                {
                    // Every leading "../" is removed; after stripping, the path may fit, giving a
                    // result shorter than maxLength.
                    while (path.StartsWith("../"))
                    {
                        path = path.Substring("../".Length);
                    }
                    if (path.Length + "...".Length > maxLength)
                    {
                        int maxLength2 = maxLength - "...".Length;
                        return "..." + path.Substring(path.Length - maxLength2, maxLength2);
                    }
                    else
                    {
                        return "..." + path;
                    }
                }
                else
                {
                    // Example with maxLength 10: for "C:\abc\defgh\ijkl" the root "C:\" is 3 chars
                    // and 3+3 < 10, so 10-3-3 = 4 tail characters remain, giving "C:\...ijkl". For
                    // a relative path with no root, the root is empty and the result simply starts
                    // with "...".
                    string drivePrefix = System.IO.Path.GetPathRoot(path);
                    if (drivePrefix.Length + "...".Length < maxLength)
                    {
                        int maxLength2 = maxLength - drivePrefix.Length - "...".Length;
                        return drivePrefix + "..." + path.Substring(path.Length - maxLength2, maxLength2);
                    }
                    else
                    {
                        // The root is too long to keep, so only the last maxLength characters are
                        // returned, without an ellipsis.
                        return path.Substring(path.Length - maxLength, maxLength);
                    }
                }
            }
            else
            {
                return path;
            }
        }

        /// <summary>
        /// Connected projects show as prefix + name + " &lt;-&gt; " + a shortened configuration
        /// name; unconnected ones show as prefix + name alone.
        /// </summary>
        private string getActiveProjectDisplayName(IProject project)
        {
            IRhapsodyData rhapsodyData = project.RhapsodyData;
            if (rhapsodyData != null)
            {
                string projectName = Path.GetFileNameWithoutExtension(rhapsodyData.RelativeOrAbsoluteProjectPath);
                string config = rhapsodyData.ConfigurationFullName;
                string[] splitConfig = config.Split('.');
                // Only a three-part dotted name is shortened; any other shape is shown unchanged.
                // With model file "Model.rpy", "Model.Comp.Comp" becomes "Comp" and
                // "Other.Comp.Debug" stays "Other.Comp.Debug". Both comparisons ignore case.
                if (splitConfig.Length == 3)
                {
                    StringBuilder sb = new StringBuilder();
                    if (String.Compare(splitConfig[0], projectName, true) != 0)
                    {
                        sb.Append(splitConfig[0]);
                        sb.Append('.');
                    }
                    if (String.Compare(splitConfig[1], splitConfig[2], true) == 0)
                    {
                        sb.Append(splitConfig[1]);
                    }
                    else
                    {
                        sb.Append(splitConfig[1]);
                        sb.Append('.');
                        sb.Append(splitConfig[2]);
                    }
                    config = sb.ToString();
                }
                return activeProjectPrefix + project.Name + activeProjectConnectedSeparator + config;
            }
            else
            {
                return activeProjectPrefix + project.Name;
            }
        }

        /// <summary>
        /// The string built here becomes the grouping key in GetActiveProjects. Projects sharing a
        /// model path therefore appear under one header, and the prefix records whether the model
        /// file exists.
        /// </summary>
        private string getActiveProjectsModelDisplayName(IProject project)
        {
            string modelFile = project.ConnectedModelAbsolutePath;
            if (File.Exists(modelFile))
            {
                return activeProjectModelPrefix + this.trimPath(modelFile, 100);
            }
            else
            {
                return activeProjectModelNotFoundPrefix + this.trimPath(modelFile, 100);
            }
        }

        /// <summary>
        /// Returns the items for the active-project picker: an empty first entry, then one header
        /// per connected model followed by its projects sorted by name, then a header and a sorted
        /// list of unconnected projects. Headers and the empty entry are never valid names; when
        /// one is given to the ActiveProject setter, it clears the active project.
        /// </summary>
        public string[] GetActiveProjects()
        {
            lock (this.syncRoot)
            {
                if (this.disposed)
                {
                    return Array.Empty<string>();
                }
                List<string> result = new List<string>();
                // for start
                result.Add(string.Empty);
                IProject[] projectStates = this.visualStudio.GetProjects();
                // GroupBy keeps the order in which each model first appears in GetProjects; only
                // the projects inside a group are sorted.
                var connectedProjects = projectStates.Where(x => x.IsConnectedToRhapsody()).GroupBy(x => this.getActiveProjectsModelDisplayName(x)).ToArray();
                if (connectedProjects.Length > 0)
                {
                    // with rhapsody model
                    foreach (var item in connectedProjects)
                    {
                        result.Add(item.Key);
                        foreach (var x in item.OrderBy(x => x.Name))
                        {
                            result.Add(this.getActiveProjectDisplayName(x));
                        }
                    }
                }
                //without model
                string[] notConnectedProjects = projectStates.Where(x => !x.IsConnectedToRhapsody()).OrderBy(x => x.Name).Select(x => activeProjectPrefix + x.Name).ToArray();
                if (notConnectedProjects.Length > 0)
                {
                    // if there are some not connected without models
                    result.Add(activeProjectNotConnectedGroup);
                    result.AddRange(notConnectedProjects);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Flattens the configurations into a tree in display order. For each Rhapsody id, each
        /// project name gets a project-level Config. Each component name under it gets a
        /// component-level Config followed by that component's own configurations. Language and
        /// 64-bit come from the first entry of each id group. An empty or unknown project name
        /// yields an empty array. The method takes no lock; its callers hold syncRoot.
        /// </summary>
        private Config[] getConfigurationsForProject(string ProjectName)
        {
            List<Config> result = new List<Config>();
            if (ProjectName.NotEmpty())
            {
                IProject project = this.visualStudio.GetProjectByName(ProjectName);
                if (project != null)
                {
                    var langs = Utils.RhapsodyLangs(project);
                    var configs = rhapsodyFactory.GetAllConfigurations(langs).GroupBy(x => x.RhapsodyId);
                    foreach (var configAndId in configs)
                    {
                        var firstConfig = configAndId.First();
                        var lang = firstConfig.Language;
                        var b64 = firstConfig.Rhapsody64Bit;
                        foreach (var configAndName in configAndId.GroupBy(x => x.ProjectName))
                        {
                            result.Add(new Config(configAndId.Key, configAndName.Key, lang, b64));
                            foreach (var configAndComponent in configAndName.GroupBy(x => x.ComponentName))
                            {
                                result.Add(new Config(configAndId.Key, configAndName.Key, lang, b64, configAndComponent.Key, configAndComponent.First().ComponentGuid));
                                result.AddRange(configAndComponent.Select(x => new Config(x)));
                            }
                        }
                    }
                }
            }
            return result.ToArray();
        }

        public Config[] GetProjectConfigurations(string ProjectName)
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return Array.Empty<Config>();
                }
                return this.getConfigurationsForProject(ProjectName);
            }
        }
        public Config[] GetActiveProjectConfigurations()
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return Array.Empty<Config>();
                }
                return this.getConfigurationsForProject(this.activeProject);
            }
        }

        public Config[] GetNewComponentsForSolution()
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return Array.Empty<Config>();
                }
                // GetNewComponentsForProjects takes syncRoot again on the same thread, which the
                // reentrant lock allows.
                return GetNewComponentsForProjects(visualStudio.GetProjectNames());
            }
        }

        public Config[] GetNewComponentsForProjects(string[] ProjectNames)
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return Array.Empty<Config>();
                }
                List<Config> result = new List<Config>();
                // Languages come from every named project: unknown names contribute nothing,
                // Unknown is dropped and duplicates are removed. If nothing remains, the factory
                // is not queried and the result is empty.
                RhapsodyLanguage[] langs = ProjectNames.SelectMany(x =>
                {
                    IProject project = this.visualStudio.GetProjectByName(x);
                    if (project == null)
                    {
                        return Array.Empty<RhapsodyLanguage>();
                    }
                    return Utils.RhapsodyLangs(project);
                }).Where(x => x != RhapsodyLanguage.Unknown).Distinct().ToArray();
                if (langs.Length > 0)
                {
                    var configs = rhapsodyFactory.GetAllConfigurations(langs).GroupBy(x => x.RhapsodyId);
                    foreach (var configAndId in configs)
                    {
                        foreach (var config in configAndId.GroupBy(x => x.ProjectName))
                        {
                            // Only one project-level Config per Rhapsody id and project name is
                            // added; no component or configuration entries are included, unlike
                            // getConfigurationsForProject.
                            result.Add(new Config(configAndId.Key, config.Key, config.First().Language, config.First().Rhapsody64Bit));
                        }
                    }
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Every requested name must match a project in the disconnected list by exact name; All
        /// over an empty array returns true.
        /// </summary>
        public bool CanConnectProject(params string[] ProjectName)
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                IProject[] disconnected = this.visualStudio.GetDisconnectedProjects();
                return ProjectName.All(x => disconnected.Any(y => y.Name == x));
            }
        }
        public bool CanConnectActiveProject()
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                // Connecting the active project also needs a selected configuration, because
                // ConnectActiveProject passes RhapsodyConfiguration to the task.
                return this.rhapsodyConfig != null && this.uiCache_activeProjectExists && !this.uiCache_activeProjectIsConnected;
            }
        }
        /// <summary>
        /// Unlike the other checks this takes no lock and ignores the busy state; it is false only
        /// after Dispose.
        /// </summary>
        public bool CanConnectSolution(Config config)
        {
            if (this.disposed)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// The action methods do not repeat their Can* checks; they enqueue unconditionally, so the
        /// matching Can* query is the only gate in this class.
        /// </summary>
        public void ConnectProject(Config config, params string[] ProjectName)
        {
            this.taskRunner.AddTask(new ConnectToRhapsodyTask(this.visualStudio, this.rhapsodyFactory, ProjectName, config, this, this.taskRunner, false));
        }
        public void ConnectActiveProject(bool silentMode)
        {
            // ActiveProject and RhapsodyConfiguration are read when the task is created, so
            // changing them afterwards does not affect the queued task.
            this.taskRunner.AddTask(new ConnectToRhapsodyTask(this.visualStudio, this.rhapsodyFactory, new string[] { this.ActiveProject }, this.RhapsodyConfiguration, this, this.taskRunner, silentMode));
        }
        public void ConnectSolution(Config config)
        {
            this.taskRunner.AddTask(new ConnectToRhapsodyTask(this.visualStudio, this.rhapsodyFactory, config, this, this.taskRunner, false));
        }

        /// <summary>
        /// A null or empty list returns false here, unlike CanConnectProject, where an empty list
        /// passes. Each name must resolve to a project that reports itself connected.
        /// </summary>
        public bool CanDisconnect(params string[] ProjectNames)
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                if (ProjectNames == null || ProjectNames.Length == 0)
                {
                    return false;
                }
                return ProjectNames.All(x => this.visualStudio.GetProjectByName(x)?.IsConnectedToRhapsody() == true);
            }
        }
        public bool CanDisconnectActiveProject()
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                return this.uiCache_activeProjectIsConnected;
            }
        }
        public bool CanDisconnectSolution()
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                return this.uiCache_anyConnectedProjects;
            }
        }

        public void Disconnect(params string[] ProjectNames)
        {
            this.taskRunner.AddTask(new DisconnectFromRhapsodyTask(this.visualStudio, this.rhapsodyFactory, this, false, ProjectNames));
        }
        public void DisconnectActiveProject(bool silentMode)
        {
            this.taskRunner.AddTask(new DisconnectFromRhapsodyTask(this.visualStudio, this.rhapsodyFactory, this, silentMode, new string[] { this.ActiveProject }));
        }
        public void DisconnectSolution()
        {
            this.taskRunner.AddTask(new DisconnectFromRhapsodyTask(this.visualStudio, this.rhapsodyFactory, this, false));
        }

        /// <summary>
        /// True only when every name resolves to a non-empty connected configuration guid and the
        /// factory finds exactly that many matches. For example, with two names where one project
        /// is unconnected, one guid remains, 1 ≠ 2, and the result is false.
        /// </summary>
        private bool connectedAndOpen(params string[] ProjectNames)
        {
            string[] activeConfigs = ProjectNames.Select(x => this.visualStudio.GetProjectByName(x)?.GetConnectedConfigGuid()).Where(x => x.NotEmpty()).ToArray();
            return activeConfigs.Length == ProjectNames.Length && this.rhapsodyFactory.FindByConfigs(activeConfigs).Length == ProjectNames.Length;
        }
        /// <summary>
        /// An empty solution counts as false; otherwise every project must have a guid and each
        /// guid must be found by the factory.
        /// </summary>
        private bool connectedAndOpenSolution()
        {
            var projects = this.visualStudio.GetProjects();
            if (projects.Length > 0)
            {
                string[] activeConfigs = projects.Select(x => x.GetConnectedConfigGuid()).Where(x => x.NotEmpty()).ToArray();
                return activeConfigs.Length == projects.Length && this.rhapsodyFactory.FindByConfigs(activeConfigs).Length == projects.Length;
            }
            return false;
        }

        public bool CanExportProjects(params string[] ProjectNames)
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                return this.visualStudio.IsConnected(ProjectNames);
            }
        }
        public bool CanExportActiveProject()
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                // Mirrors the branches of ExportActiveProject: a connected project exports through
                // its connection, otherwise a selected configuration allows a disconnected export.
                return this.uiCache_activeProjectIsConnected || this.RhapsodyConfiguration != null;
            }
        }
        public bool CanExportSolution()
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                return this.uiCache_anyConnectedProjects || (this.RhapsodyConfiguration != null && this.RhapsodyConfiguration.IsNewComponent);
            }
        }
        public void ExportProject(string ProjectName)
        {
            this.taskRunner.AddTask(new ExportConnectedProjectTask(this.visualStudio, this.rhapsodyFactory, ProjectName, false, false));
        }
        /// <summary>
        /// The connected branch wins even when a configuration is also selected; if neither
        /// applies, only an error is logged and nothing is queued.
        /// </summary>
        public void ExportActiveProject(bool silentMode)
        {
            if (this.uiCache_activeProjectIsConnected)
            {
                this.taskRunner.AddTask(new ExportConnectedProjectTask(this.visualStudio, this.rhapsodyFactory, this.ActiveProject, false, silentMode));
            }
            else if (this.RhapsodyConfiguration != null)
            {
                this.taskRunner.AddTask(new ExportDisconnectedProjectTask(this.visualStudio, this.rhapsodyFactory, this.RhapsodyConfiguration, this.ActiveProject, false, silentMode));
            }
            else
            {
                this.visualStudio.Logger.Error("Exporting active project not possible, no Rhapsody configuration selected.");
            }
        }
        public void ExportProjects(string[] ProjectNames)
        {
            this.taskRunner.AddTask(new ExportConnectedProjectsTask(this.visualStudio, this.rhapsodyFactory, false, ProjectNames));
        }
        /// <summary>
        /// Every file's project must be connected and must exist, and every file must be a C or C++
        /// file for that project; any failure makes the whole selection ineligible.
        /// </summary>
        public bool CanExportFiles(params SelectedFile[] files)
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                var byProject = files.GroupBy(x => x.ProjectName);
                if (!this.visualStudio.IsConnected(byProject.Select(x => x.Key).ToArray()))
                {
                    return false;
                }
                foreach (var byProjectContent in byProject)
                {
                    IProject project = this.visualStudio.GetProjectByName(byProjectContent.Key);
                    if (project == null)
                    {
                        return false;
                    }
                    foreach (var file in byProjectContent)
                    {
                        if (!project.IsCorCppFile(file.FullPath))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }
        public void ExportFiles(params SelectedFile[] files)
        {
            this.taskRunner.AddTask(new ExportFilesToRhapsodyTask(this.visualStudio, this.rhapsodyFactory, this.dmca, files));
        }
        public bool CanSynchronizeProject(params string[] ProjectName)
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                return this.visualStudio.IsConnected(ProjectName);
            }
        }
        public bool CanSynchronizeActiveProject()
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                return this.uiCache_activeProjectIsConnected;
            }
        }
        public bool CanSynchronizeSolution()
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                return this.uiCache_anyConnectedProjects;
            }
        }
        public void SynchronizeProject(params string[] ProjectName)
        {
            this.taskRunner.AddTask(new SynchronizeWithRhapsodyTask(this.visualStudio, this.rhapsodyFactory, false, ProjectName));
        }
        public void SynchronizeActiveProject(bool silentMode)
        {
            this.taskRunner.AddTask(new SynchronizeWithRhapsodyTask(this.visualStudio, this.rhapsodyFactory, silentMode, new string[] { this.ActiveProject }));
        }
        public void SynchronizeSolution()
        {
            this.taskRunner.AddTask(new SynchronizeWithRhapsodyTask(this.visualStudio, this.rhapsodyFactory, false));
        }
        /// <summary>
        /// When no project is connected, a solution-wide export needs a configuration marked as a
        /// new component; otherwise nothing is queued and nothing is logged.
        /// </summary>
        public void ExportSolution()
        {
            if (this.uiCache_anyConnectedProjects)
            {
                this.taskRunner.AddTask(new ExportConnectedSolutionTask(this.visualStudio, this.rhapsodyFactory, false));
            }
            else if (this.RhapsodyConfiguration != null && this.RhapsodyConfiguration.IsNewComponent)
            {
                this.taskRunner.AddTask(new ExportDisconnectedSolutionTask(this.visualStudio, this.rhapsodyFactory, this.RhapsodyConfiguration, false));
            }
        }
        public void ExportProjectManually(string ProjectName)
        {
            this.taskRunner.AddTask(new ExportConnectedProjectTask(this.visualStudio, this.rhapsodyFactory, ProjectName, true, false));
        }
        /// <summary>
        /// Same branch choice as ExportActiveProject but with the manual flag set; when neither
        /// branch applies, nothing happens, not even a log entry.
        /// </summary>
        public void ExportActiveProjectManually()
        {
            if (this.uiCache_activeProjectIsConnected)
            {
                this.taskRunner.AddTask(new ExportConnectedProjectTask(this.visualStudio, this.rhapsodyFactory, this.ActiveProject, true, false));
            }
            else if (this.RhapsodyConfiguration != null)
            {
                this.taskRunner.AddTask(new ExportDisconnectedProjectTask(this.visualStudio, this.rhapsodyFactory, this.RhapsodyConfiguration, this.ActiveProject, true, false));
            }
        }

        /// <summary>
        /// Requires a connected project whose connected configuration guid is non-empty and found
        /// by the factory; the file and line are used only by the queued task.
        /// </summary>
        public bool CanLocateInRhapsody(string ProjectName, string FileFullName, int lineNumber)
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                IProject project = this.visualStudio.GetProjectByName(ProjectName);
                if (project != null && project.IsConnectedToRhapsody())
                {
                    string cfg = project.GetConnectedConfigGuid();
                    if (cfg.NotEmpty())
                    {
                        return this.rhapsodyFactory.FindByConfig(cfg) != null;
                    }
                }
                return false;
            }
        }
        public void LocateInRhapsody(string ProjectName, string FileFullName, int lineNumber)
        {
            this.taskRunner.AddTask(new LocateInRhapsodyTask(this.visualStudio, this.rhapsodyFactory, ProjectName, FileFullName, lineNumber, this));
        }
        /// <summary>
        /// Takes no lock and only checks the disposed and busy state.
        /// </summary>
        public bool CanOpenRhapsodyModel(string ProjectName)
        {
            if (this.disposed || this.taskRunner.IsBusy)
            {
                return false;
            }
            return true;
        }
        public bool CanOpenActiveProjectRhapsodyModel()
        {
            if (this.disposed || this.taskRunner.IsBusy)
            {
                return false;
            }
            return true;
        }
        public void OpenRhapsodyModel(string ProjectName)
        {
            // The configuration is passed as a lambda rather than a value, so the task reads
            // RhapsodyConfiguration when it calls the lambda, not when the task is queued.
            this.taskRunner.AddTask(new OpenRhapsodyModelTask(this.visualStudio, this.rhapsodyFactory, () => this.RhapsodyConfiguration, ProjectName));
        }
        public void OpenActiveProjectRhapsodyModel()
        {
            this.taskRunner.AddTask(new OpenRhapsodyModelTask(this.visualStudio, this.rhapsodyFactory, () => this.RhapsodyConfiguration, this.ActiveProject));
        }
        public bool CanOpenRhapsodySolutionModels()
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                return this.visualStudio.HasConnectedProjects();
            }
        }
        public bool CanOpenConvertToAnsiTool()
        {
            lock (this.syncRoot)
            {
                if (this.disposed || this.taskRunner.IsBusy)
                {
                    return false;
                }
                return this.visualStudio.HasSolution();
            }
        }
        public void OpenRhapsodySolutionModels()
        {
            this.taskRunner.AddTask(new OpenRhapsodyModelTask(this.visualStudio, this.rhapsodyFactory, () => this.RhapsodyConfiguration));
        }
        /// <summary>
        /// The change goes through the task queue rather than being applied here; the task receives
        /// this extension to act on.
        /// </summary>
        public void SetActiveProjectAsync(string ProjectName)
        {
            this.taskRunner.AddTask(new SetAsActiveProjectTask(this.visualStudio, this, ProjectName));
        }
        public void SetRhapsodyConfigurationAsync(Config config)
        {
            this.taskRunner.AddTask(new SetRhapsodyConfigurationTask(this.visualStudio, this, config));
        }

        /// <summary>
        /// Active project can be an empty string
        /// </summary>
        public string ActiveProject
        {
            get
            {
                lock (this.syncRoot)
                {
                    return this.activeProject;
                }
            }
            // Accepts either a bare name or a picker entry. Headers and the missing-model header
            // clear the active project. "    App <-> Comp" loses the indent, is cut at the
            // separator and becomes "App"; "    Lib" becomes "Lib". Because the check is
            // connectedIndex > 0, a value that starts with the separator is kept whole.
            set
            {
                lock (this.syncRoot)
                {
                    string prevValue = this.activeProject;
                    if (value == activeProjectNotConnectedGroup || value.StartsWith(activeProjectModelPrefix) || value.StartsWith(activeProjectModelNotFoundPrefix))
                    {
                        this.activeProject = String.Empty;
                    }
                    else
                    {
                        if (value.StartsWith(activeProjectPrefix))
                        {
                            value = value.Substring(activeProjectPrefix.Length);
                        }
                        int connectedIndex = value.IndexOf(activeProjectConnectedSeparator);
                        if (connectedIndex > 0)
                        {
                            this.activeProject = value.Substring(0, connectedIndex);
                        }
                        else
                        {
                            this.activeProject = value;
                        }
                    }
                    // Refresh runs only when the parsed name actually changes, so selecting the
                    // same project again raises no RefreshUI.
                    if (prevValue != this.activeProject)
                    {
                        this.Refresh();
                    }
                }
            }
        }
        /// <summary>
        /// The emptiness check and the assignment happen under one hold of syncRoot, so another
        /// thread cannot set a project in between; the setter takes the same lock again on this
        /// thread, and the name is parsed the same way as a picker entry.
        /// </summary>
        public bool SetActiveProjectIfEmpty(string ProjectName)
        {
            lock (this.syncRoot)
            {
                if (this.activeProject.IsEmpty())
                {
                    this.ActiveProject = ProjectName;
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// The picker is enabled only when the solution has projects, based on the flag cached by
        /// the last Refresh.
        /// </summary>
        public bool ActiveProjectEnabled
        {
            get
            {
                lock (this.syncRoot)
                {
                    if (this.disposed || this.taskRunner.IsBusy)
                    {
                        return false;
                    }
                    return this.uiCache_anyProjects;
                }
            }
        }
        public bool RhapsodyConfigurationEnabled
        {
            get
            {
                lock (this.syncRoot)
                {
                    if (this.disposed || this.taskRunner.IsBusy)
                    {
                        return false;
                    }
                    // A configuration can be chosen only for an active project that is not yet
                    // connected.
                    return this.uiCache_activeProjectExists && !this.uiCache_activeProjectIsConnected;
                }
            }
        }
        public bool HasActiveProject
        {
            get
            {
                lock (this.syncRoot)
                {
                    if (this.disposed || this.taskRunner.IsBusy)
                    {
                        return false;
                    }
                    // Reads the field directly instead of the cached flag, so it reflects a change
                    // made before Refresh has run.
                    return this.activeProject.NotEmpty();
                }
            }
        }
    }
}

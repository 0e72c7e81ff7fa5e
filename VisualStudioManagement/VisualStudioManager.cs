/*
 * Wraps a running Visual Studio automation object (DTE2) for the Rhapsody extension. It opens
 * solutions and documents, runs builds, shows dialogs through the injected UI, and reads or
 * rewrites the C/C++ compiler and linker settings of projects connected to Rhapsody. Project
 * lookups go through a ProjectsCollection that is shared with the VisualStudioEvents object built
 * in the constructor. Many members take syncRoot and return a default value once Dispose has set
 * disposed, so DTE calls from different threads run one at a time. Creating a project couples
 * CreateNewProject, ProjectAdded and an AutoResetEvent through the shared createProjectCallback
 * field.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.VCProjectEngine;

namespace IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement
{
  /// <summary>
  /// Implements IVisualStudioUI by forwarding each dialog to the injected ui after a disposed
  /// check, and adds the DTE-backed manager operations on top of it.
  /// </summary>
  internal class VisualStudioManager : IVisualStudioManager, IVisualStudioUI, IDisposable
  {
    //--------------------------------- VisualStudioManager contructor --------------------------
    internal VisualStudioManager(DTE2 app, IVisualStudioUI ui, IVisualStudioCppUserSettings userSettings, IVisualStudioLogger logger)
    {
      // The ThrowIfNull calls reject a missing app or ui when the object is built, so later
      // members dereference them without checking; logger is stored as given.
      this.app = Utils.ThrowIfNull(app, nameof(app), nameof(VisualStudioManager));
      this.ui = Utils.ThrowIfNull(ui, nameof(ui), nameof(VisualStudioManager));
      this.logger = logger;
      // The collection and the event object share the same DTE and this manager; events is created
      // last because it takes the collection as an argument.
      projects = new ProjectsCollection(app, this);
      events = new VisualStudioEvents(app, this, projects, logger);
    }
    //--------------------------------- Dispose  ------------------------------------------------
    public void Dispose()
    {
      // Dispose can be called more than once: the flag is set under syncRoot, so a second or
      // concurrent call skips disposing events again, and every locked member that checks the flag
      // afterwards returns its default value.
      lock (syncRoot)
      {
        if (!disposed)
        {
          disposed = true;
          events.Dispose();
        }
      }
    }
    //--------------------------------- Logger --------------------------------------------------
    public IVisualStudioLogger Logger => logger;
    //--------------------------------- Visual Studio events ------------------------------------
    public IVisualStudioEvents Events => events;
    //--------------------------------- IDEVersion ----------------------------------------------
    public string IDEVersion
    {
      get
      {
        lock (syncRoot)
        {
          // After disposal the version is reported as an empty string without touching the DTE
          // object.
          if (disposed) return string.Empty;

          return app.Version;
        }
      }
    }
    //--------------------------------- BringToFrontAsync ---------------------------------------
    public void BringToFrontAsync()
    {
      lock (syncRoot)
      {
        if (disposed) return;

        // The native call runs on a thread-pool thread, so the method returns as soon as the task
        // is queued; the lock covers only the disposed check and the scheduling, not the window
        // switch itself.
        Task.Run(() =>
        {
          NativeMethods.BringToFront(app.MainWindow);
        });
      }
    }
    //--------------------------------- CreateNewProject, ProjectAdded, createProjectXXX --------
    internal Action ProjectAdded(VisualStudioProject project)
    {
      // Each added project is registered in the collection whether or not a creation request is
      // pending.
      projects.Add(project);
      // An action is returned only while CreateNewProject has a callback pending; otherwise the
      // result is null and there is nothing more to run.
      if (createProjectCallback != null)
      {
        // Captured into a local and taken from the field, which tells CreateNewProject that a
        // project was added.
        var callback = createProjectCallback;
        createProjectCallback = null;
        return () =>
        {
          // The returned action waits until the status bar no longer reports creation in progress:
          // while the text starts with "Creating project" and does not yet end with the success
          // message, it polls every 100 ms. The Stopwatch caps the wait at 120 seconds; after
          // that, or once the text changes, the callback runs with the project anyway.
          var statusText = app.StatusBar.Text;
          var sw = new Stopwatch();
          sw.Start();
          while (statusText.StartsWith("Creating project") &&
                 !statusText.EndsWith("project creation successful.") &&
                 sw.Elapsed.TotalSeconds < 120d)
          {
            System.Threading.Thread.Sleep(100);
            statusText = app.StatusBar.Text;
          }
          sw.Stop();
          // Invoking the callback stores the project as the result of CreateNewProject, signals
          // its wait handle and, for C or C++ with x64 requested, switches the project to 64 bit.
          callback(project);
        };
      }

      return null;
    }
    //--------------------------------- GetSolutionDirectory -------------------------------
    public string GetSolutionDirectory()
    {
      lock (syncRoot)
      {
        // FullName is empty for a solution that has never been saved, so both a missing and an
        // unsaved solution give null. For example "C:\work\App.sln" yields "C:\work".
        var solutionPath = app.Solution?.FullName;
        return string.IsNullOrEmpty(solutionPath) ? null : new FileInfo(solutionPath).Directory.FullName;
      }
    }
    //--------------------------------- CreateNewProject -----------------------------------
    public IProject CreateNewProject(VsProjectLangauge langauge, bool x64)
    {
      lock (syncRoot)
      {
        if (disposed) return null;

        IProject result = null;
        // The callback closes over the local result, which is what the method returns after the
        // wait; ProjectAdded clears the field and calls the callback once with the new project.
        createProjectCallback = (project =>
        {
          result = project;
          createProjectWaitHandle.Set();
          // The 64-bit switch applies only to C and C++ projects; for other languages the x64
          // argument has no effect.
          if (langauge == VsProjectLangauge.Cpp || langauge == VsProjectLangauge.C)
          {
            if (x64) project.ChangeTo64Bit();
          }
        });
        app.ExecuteCommand("File.NewProject", "");
        // When the dialog added a project, ProjectAdded took the callback: this blocks while
        // holding syncRoot until the callback fires. A cancelled dialog leaves it, and returns null.
        if (createProjectCallback == null)
          createProjectWaitHandle.WaitOne();
        // Clearing the field here keeps a project added later, outside this request, from being
        // reported to a call that has already finished.
        createProjectCallback = null;
        return result;
      }
    }
    //--------------------------------- OpenSolution, GetSolutionFileName ------------------
    public void OpenSolution(string path)
    {
      lock (syncRoot)
      {
        if (disposed) return;

        var solution = app.Solution;
        // The solution is reopened only when the requested path differs from the current FileName,
        // so asking for the open solution again does nothing; a null Solution object also does
        // nothing.
        if (solution != null && solution.FileName != path) solution.Open(path);
      }
    }
    //--------------------------------- UpdateDocumentFromFile ----------------------------
    public void UpdateDocumentFromFile(string documentPath, string contentFile)
    {
      lock (syncRoot)
      {
        if (disposed) return;

        // Both files must exist before the editor is touched; each failure is logged and the
        // target document is left unchanged.
        if (!File.Exists(documentPath))
        {
          logger.Error($"UpdateDocument failed, the file to be updated does not exist '{documentPath}'.");
          return;
        }

        if (!File.Exists(contentFile))
        {
          logger.Error($"UpdateDocument failed, the content file does not exist '{contentFile}'.");
          return;
        }

        // open document
        var w = app.ItemOperations.OpenFile(documentPath);
        if (w != null)
        {
          // Replacing the text through the window's TextSelection edits the document as it is open
          // in the editor, and Save then writes it to disk; the whole content of contentFile
          // replaces the whole document.
          var sel = (TextSelection) w.Document.Selection;
          sel.SelectAll();
          sel.Text = File.ReadAllText(contentFile);
          w.Document.Save();
        }
        else logger.Error($"UpdateDocument failed, unable to open file '{documentPath}'.");
      }
    }
    //--------------------------------- Show messages -------------------------------------
    public void ShowMessage(string message)
    {
      lock (syncRoot)
      {
        if (disposed) return;

        // Dialog calls are forwarded to the injected UI while syncRoot is held, so no other locked
        // manager operation runs while a message is shown.
        ui.ShowMessage(message);
      }
    }
    //--------------------------------- Show Ok Cancel ---------------------------------
    public bool ShowOkCancel(string message)
    {
      lock (syncRoot)
      {
        // A disposed manager answers false without showing anything.
        if (disposed) return false;

        return ui.ShowOkCancel(message);
      }
    }
    //--------------------------------- Show message box with three options -----------------
    public bool? ShowYesNoCancel(string message)
    {
      lock (syncRoot)
      {
        // After disposal the result is null and nothing is shown.
        if (disposed) return null;

        return ui.ShowYesNoCancel(message);
      }
    }
    //--------------------------------- ShowConvertToAnsi ---------------------------------------------
    public bool ShowConvertToAnsi(VisualStudioProjectFiles[] files, bool silentMode)
    {
      lock (syncRoot)
      {
        // False after disposal; otherwise the UI decides, with silentMode passed through
        // unchanged.
        if (disposed) return false;
        return ui.ShowConvertToAnsi(files, silentMode);
      }
    }
    //--------------------------------- Show connection dialog ----------------------------
    public bool ShowConnectDialog(string message, out bool addGeneratedFiles)
    {
      // The out value is assigned before the lock so it is defined even when the disposed check
      // returns early.
      addGeneratedFiles = false;
      lock (syncRoot)
      {
        if (disposed) return false;

        return ui.ShowConnectDialog(message, out addGeneratedFiles);
      }
    }

    //--------------------------------- ShowExportDialog ---------------------------------------------
    /// <summary>
    /// Shows dialog for Export Command - allows to connect or not
    /// </summary>
    /// <param name="message">The message</param>
    /// <param name="showConnectOption">If the option to connect the project should be shown</param>
    /// <param name="connectToRhapsody">Reference to the variable used to check if the project needs to e connected</param>
    /// <returns>True if connection is active, false otherwise</returns>
    public bool ShowExportDialog(string message, bool showConnectOption, ref bool connectToRhapsody)
    {
      lock (syncRoot)
      {
        // When disposed, connectToRhapsody keeps the caller's value because the ref argument is
        // never passed to the UI.
        if (disposed) return false;
        return ui.ShowExportDialog(message, showConnectOption, ref connectToRhapsody);
      }
    }

    //--------------------------------- Show disconnect dialog ----------------------------
    public bool ShowDisconnectDialog(string message, out bool removeGeneratedFilesAndBuildSettings)
    {
      // Assigned first for the same reason as in ShowConnectDialog: the early disposed return
      // still leaves a defined value.
      removeGeneratedFilesAndBuildSettings = false;
      lock (syncRoot)
      {
        if (disposed) return false;

        return ui.ShowDisconnectDialog(message, out removeGeneratedFilesAndBuildSettings);
      }
    }
    //--------------------------------- Get projects --------------------------------------
    public IProject[] GetProjects()
    {
      // The project queries from here on read the collection without taking syncRoot and without
      // the disposed check.
      return projects.All();
    }
    //--------------------------------- IsConnected --------------------------------------
    public bool IsConnected(params string[] projectNames)
    {
      // Names are matched exactly against connected project names, and All is true for an empty
      // argument list, so IsConnected() with no names returns true. For example with App and Lib
      // connected, IsConnected("App", "Lib") is true and IsConnected("App", "Test") is false.
      var connected = projects
        .AllConnected()
        .Select(x => x.Name)
        .ToArray();
      return projectNames.All(x => connected.Contains(x));
    }

    //--------------------------------- Get connected projects -----------------------------
    public IProject[] GetConnectedProjects()
    {
      return projects.AllConnected();
    }
    //--------------------------------- Get disconnected projects -----------------------
    public IProject[] GetDisconnectedProjects()
    {
      return projects.AllDisconnected();
    }
    //--------------------------------- Has connected projects -----------------------------
    public bool HasConnectedProjects()
    {
      // True when at least one tracked project reports a connection.
      return GetConnectedProjects().Length != 0;
    }
    //--------------------------------- Get project names --------------------------------------
    public string[] GetProjectNames()
    {
      return projects
        .All()
        .Select(x => x.Name)
        .ToArray();
    }
    //--------------------------------- Has projects --------------------------------------
    public bool HasProjects()
    {
      return projects.All().Length != 0;
    }
    //--------------------------------- Has solution  --------------------------------------
    public bool HasSolution()
    {
      // A missing Solution object counts as no solution, as does one that exists but is closed.
      return app.Solution?.IsOpen ?? false;
    }
    //--------------------------------- Get project by name ------------------------------------------
    public IProject GetProjectByName(string projectName)
    {
      return projects.ByName(projectName);
    }

    //--------------------------------- Get project by path ------------------------------------------
    public IProject GetProjectByPath(string projectPath)
    {
      // The path is passed to the collection's directory lookup.
      return projects.ByDirectory(projectPath);
    }
    //--------------------------------- Get solution name ---------------------------------
    public string GetSolutionFileName()
    {
      return app.Solution?.FileName;
    }
    //--------------------------------- Get project by Rhapsody configuration guid -------------------
    public IProject GetProjectByRhapsodyConfigurationGuid(string configGUID)
    {
      // Uses the same getByConfigGuid lookup that setBuildDependencies applies to each dependency
      // guid.
      return projects.getByConfigGuid(configGUID);
    }

    //--------------------------------- Build ---------------------------------
    public void Build(VisualStudioBuildType buildType, IProject project)
    {
      lock (syncRoot)
      {
        if (disposed) return;

        // Building requires an open solution; a closed one is the only case logged as an error,
        // while a missing build object or active configuration returns silently.
        if (app.Solution?.IsOpen == true)
        {
          var buildOperation = app.Solution.SolutionBuild;
          if (buildOperation != null)
          {
            // The active solution configuration supplies both parts of the "Name|Platform" string
            // that BuildProject expects.
            var config = (SolutionConfiguration2) buildOperation.ActiveConfiguration;
            if (config != null)
            {
              var configName = config.Name;
              logger.Info($"Running {buildType.ToString()} build for project '{project.Name}' {configName}.");

              var platformName = config.PlatformName;
              if (Utils.NotEmpty(configName) && Utils.NotEmpty(platformName))
              {
                // A build starts only when the solution build state is NotStarted or Done; an
                // InProgress state is logged and the request is dropped, not queued.
                var buildDone = vsBuildState.vsBuildStateNotStarted ==
                               buildOperation.BuildState ||
                               vsBuildState.vsBuildStateDone ==
                               buildOperation.BuildState;

                if (buildDone)
                {
                  // Clean alone does not wait for completion (false); Full cleans and waits (true)
                  // so the build starts from cleaned output, then builds only the given project.
                  // For example configuration Debug on platform x64 gives "Debug|x64" together
                  // with the project's UniqueName.
                  if (buildType == VisualStudioBuildType.Clean)
                    buildOperation.Clean(false);
                  else
                  {
                    if (
                        buildType == VisualStudioBuildType.Full)
                      buildOperation.Clean(true);

                    if (buildType == VisualStudioBuildType.Full || buildType == VisualStudioBuildType.Incremental)
                      buildOperation.BuildProject(
                        configName + "|" + platformName, project.UniqueName);
                  }
                }
                else
                  logger.Info("Build is already running.");
              }
            }
          }
        }
        else
          logger.Error("Failed to build. Solution closed.");
      }
    }
    //--------------------------------- Save dirty documents -------------------------
    public void SaveDirtyDocuments(string[] rhapsodyConfigurations, out IDocument[] files)
    {
      files = Array.Empty <IDocument>();
      lock (syncRoot)
      {
        if (disposed) return;

        // proj is a deferred query over connected projects whose connected config guid is in
        // rhapsodyConfigurations; it is evaluated again by each Any and First call below.
        var proj = projects
          .AllConnected()
          .Where(x => rhapsodyConfigurations.Contains(x.GetConnectedConfigGuid()));
        // Without a Windows collection, files stays the empty array assigned at the start.
        if (app.Windows is { } windows)
        {
          var result = new List<IDocument>();
          // Kept are windows that belong to a project, show a document with unsaved changes, and
          // whose project matches one of the selected connected projects; they are grouped by that
          // connected project so each saved document is paired with its owner.
          foreach (var entry in windows
              .Cast<Window>()
              .Where(x => x.Project != null && x.Document != null && x.Document.Saved == false && proj.Any(y => y.Is(x.Project)))
              .GroupBy(x => proj.First(y => y.Is(x.Project)))
              .Select(x => new {project = x.Key, docs = x}))
          {
            if (entry.project != null)
            {
              foreach (var d in entry.docs)
              {
                var dd = d.Document;
                // Each document is saved before it is wrapped, so the returned array lists the
                // documents this call wrote.
                dd.Save();
                result.Add(new VisualStudioDocument(dd, entry.project));
              }
            }
          }

          files = result.ToArray();
        }
      }
    }
    //--------------------------------- Build solution -------------------------------
    public void BuildSolution()
    {
      lock (syncRoot)
      {
        if (disposed) return;

        if (app.Solution != null)
        {
          var buildOperation = app.Solution.SolutionBuild;
          // A solution build is skipped while another build is in progress; Run builds the active
          // solution configuration.
          if (buildOperation != null && buildOperation.BuildState != vsBuildState.vsBuildStateInProgress)
          {
            logger.Info("Running solution build.");
            buildOperation.Run();
          }
        }
      }
    }
    //--------------------------------- ActiveDocument -----------------------------------
    public IDocument ActiveDocument
    {
      get
      {
        // Null is returned when there is no active document, when it is not part of a project, or
        // when its DTE project is not one the collection tracks.
        if (app.ActiveDocument != null)
        {
          var project = app.ActiveDocument?.ProjectItem?.ContainingProject;
          if (project != null)
          {
            var p = projects.getProject(project);
            if (p != null)
            {
              return new VisualStudioDocument(app.ActiveDocument, p);
            }
          }
        }

        return null;
      }
    }
    //--------------------------------- IsConnectedToRhapsody ----------------------------
    internal bool IsConnectedToRhapsody(Project project)
    {
      lock (syncRoot)
      {
        if (disposed) return false;
        // These checks delegate to VisualStudioHelpers under syncRoot and answer false once
        // disposed.
        return VisualStudioHelpers.IsConnectedToRhapsody(project);
      }
    }
    //--------------------------------- IsCorCppProject ----------------------------------
    internal bool IsCorCppProject(Project project)
    {
      lock (syncRoot)
      {
        if (disposed) return false;
        return VisualStudioHelpers.IsCorCppProject(project);
      }
    }
    //--------------------------------- IsCSharpProject ----------------------------------
    internal bool IsCSharpProject(Project project)
    {
      lock (syncRoot)
      {
        if (disposed) return false;
        return VisualStudioHelpers.IsCSharpProject(project);
      }
    }
    //--------------------------------- IsX64 ----------------------------
    internal bool IsX64(Project project)
    {
      lock (syncRoot)
      {
        if (disposed) return false;
        // The platform name of the project's active configuration is compared with "x64" ignoring
        // case, so "X64" also counts; a missing ConfigurationManager or any exception while
        // reading it yields false, the latter with an error logged.
        if (project?.ConfigurationManager != null)
          try
          {
            return String.Compare(project.ConfigurationManager.ActiveConfiguration.PlatformName, "x64", StringComparison.CurrentCultureIgnoreCase) == 0;
          }
          catch
          {
            logger.Error("Failed to get active Visual Studio build configuration.");
          }

        return false;
      }
    }
    //--------------------------------- CorCppHasEntryPoint ----------------------------
    internal bool CorCppHasEntryPoint(Project project)
    {
      lock (syncRoot)
      {
        // Returns true as soon as one file in the VC project has the default file type; a non-VC
        // project, or one without such files, gives false.
        if (project.Object is VCProject vcProject)
        {
          foreach (VCFile file in (IVCCollection) vcProject.Files)
            if (file.FileType == eFileType.eFileTypeDefault)
              return true;
        }

        return false;
      }
    }
    //--------------------------------- ConnectToRhapsodyCorCpp -------------------------------
    internal void ConnectToRhapsodyCorCpp(Project project, RhapsodyData data, string ConfigurationGuid, string ConfigurationFullName, string RelativeOrAbsoluteProjectPath, VsRhapsodyLangauge langauge, string[] SpecificationExtensions, string[] ImplementationExtensions)
    {
      lock (syncRoot)
      {
        if (disposed) return;

        // All connection parameters are traced before anything changes.
        logger.Trace($"Connecting project '{project.Name}' to Rhapsody\n" +
                     $"Configuration guid: {ConfigurationGuid} \n" +
                     $"Configuration name: {ConfigurationFullName} \n" +
                     $"Project path: {RelativeOrAbsoluteProjectPath} \n" +
                     $"Rhapsody language: {langauge.ToString()}\n" +
                     $"Specification file extensions: {string.Join(",", SpecificationExtensions)}\n" +
                     $"Implementation file extensions: {string.Join(",", ImplementationExtensions)}\n");
          
        // The Rhapsody-owned lists are reset to empty and saved, so the next SetCppBuildSettings
        // treats none of the existing Visual Studio entries as added by Rhapsody and removes none
        // of them.
        data.ConfigurationGuid = ConfigurationGuid;
        data.ConfigurationFullName = ConfigurationFullName;
        data.RelativeOrAbsoluteProjectPath = RelativeOrAbsoluteProjectPath;
        data.RhapsodyLanguage = langauge.ToString();
        data.SpecificationExtensions = SpecificationExtensions;
        data.ImplementationExtensions = ImplementationExtensions;
        data.GeneratedFiles = Array.Empty<string>();
        data.AdditionalDependencies = Array.Empty<string>();
        data.AdditionalIncludeDirectories = Array.Empty<string>();
        data.AdditionalLibraryDirectories = Array.Empty<string>();
        data.PreprocessorDefinitions = Array.Empty<string>();
        data.Save();

        // For a Rhapsody C connection, a compiler set to compile as C++ triggers a prompt;
        // ShowOkCancel takes syncRoot again, which works because a C# lock can be re-entered by
        // the thread that holds it. Declining leaves the compiler setting as it is.
        if (langauge == VsRhapsodyLangauge.C)
        {
          var tool = cppCompilerTool(project);
          if (tool != null && tool.CompileAs == CompileAsOptions.compileAsCPlusPlus)
          {
            if (ShowOkCancel("You are connecting to Rhapsody in C, but compiler for the project is set to C++. Would you like to change it to C?"))
            {
              logger.Info($"Changing the compiler for the project {project.Name} to C.");
              tool.CompileAs = CompileAsOptions.compileAsC;
            }
          }
        }
      }
    }
    //--------------------------------- ConnectToRhapsodyCSharp -------------------------------
    internal void ConnectToRhapsodyCSharp(Project project, RhapsodyData data, string ConfigurationGuid, string ConfigurationFullName, string RelativeOrAbsoluteProjectPath, VsRhapsodyLangauge langauge)
    {
      lock (syncRoot)
      {
        if (disposed) return;
        logger.Trace($"Connecting project '{project.Name}' to Rhapsody\n" +
                     $"Configuration guid: {ConfigurationGuid} \n" +
                     $"Configuration name: {ConfigurationFullName} \n" +
                     $"Project path: {RelativeOrAbsoluteProjectPath} \n" +
                     $"Rhapsody language: {langauge.ToString()}\n");

        // Same stored data as the C/C++ connection, except that the specification and
        // implementation extension lists are always empty for C#.
        data.ConfigurationGuid = ConfigurationGuid;
        data.ConfigurationFullName = ConfigurationFullName;
        data.RelativeOrAbsoluteProjectPath = RelativeOrAbsoluteProjectPath;
        data.RhapsodyLanguage = langauge.ToString();
        data.SpecificationExtensions = Array.Empty<string>();
        data.ImplementationExtensions = Array.Empty<string>();
        data.GeneratedFiles = Array.Empty<string>();
        data.AdditionalDependencies = Array.Empty<string>();
        data.AdditionalIncludeDirectories = Array.Empty<string>();
        data.AdditionalLibraryDirectories = Array.Empty<string>();
        data.PreprocessorDefinitions = Array.Empty<string>();
        data.Save();
      }
    }
    //--------------------------------- GetCorCppFilesForExport ---------------------------------
    internal string[] GetCorCppFilesForExport(Project project)
    {
      lock (syncRoot)
      {
        // A project that is not C or C++ yields an empty array, not null.
        if (!VisualStudioHelpers.IsCorCppProject(project))
          return Array.Empty<string>();

        List<string> result = new List<string>();
        // Files are gathered recursively from the whole project tree in item order.
        collectFilesForExport(project, result);
        return result.ToArray();
      }
    }
    //--------------------------------- GetCSharpFilesForExport -----------------------------
    internal string GetCSharpFilesForExport(Project project)
    {
      lock (syncRoot)
      {
        if (!VisualStudioHelpers.IsCSharpProject(project))
          return string.Empty;

        // For C# the project file's own path is the single export item; a non-C# project gives an
        // empty string.
        return project.FileName;
      }
    }
    /// <summary>
    /// Entry point of the recursion: each top-level item is walked by the ProjectItem overload.
    /// </summary>
    private void collectFilesForExport(Project p, List<string> files)
    {
      foreach (ProjectItem i in p.ProjectItems)
        collectFilesForExport(i, files);
    }
    private void collectFilesForExport(ProjectItem item, List<string> files)
    {
      // It%s necessary to recursively search through the project because the source files might be deeper in the hierarchy.

      // sub project (kind = CPP/HPP/CS subproject), we need to check this folder recursively
      if (item.Kind == Constants.vsProjectItemKindSubProject)
      {
        // A sub-project item continues the walk inside the nested project; items of any kind not
        // handled in this chain contribute nothing.
        if (item.SubProject != null)
          collectFilesForExport(item.SubProject, files);
      }
      // folders 
      else if (item.Kind == Constants.vsProjectItemKindPhysicalFolder
        || item.Kind == Constants.vsProjectItemKindVirtualFolder
      ) {
        foreach (ProjectItem inner in item.ProjectItems)
          collectFilesForExport(inner, files);
      }
      // files
      else if (item.Kind == Constants.vsProjectItemKindPhysicalFile)
      {
        getFilesForExport(item, files);
      }
    }
    /// <summary>
    /// Adds every file name of a physical file item. When the file's drive root equals the
    /// project's root after upper-casing, the root text in the file path is replaced with the
    /// project's spelling: for example "c:\src\a.cpp" in a project under "C:\" becomes
    /// "C:\src\a.cpp".
    /// </summary>
    private static void getFilesForExport(ProjectItem projectItem, List<string> files)
    {
      // FileNames is indexed from 1 up to FileCount.
      for (short i = 1; i <= projectItem.FileCount; ++i)
      {
        var filePath = projectItem.FileNames[i];
        var parentProject = projectItem.ContainingProject;
        if (parentProject != null)
        {
          var fileRoot = new FileInfo(filePath);
          var fileRootName = fileRoot.Directory.Root.Name;
          var projectRoot = new FileInfo(parentProject.FullName);
          var projectRootName = projectRoot.Directory.Root.Name;
          if (fileRootName.ToUpper() == projectRootName)
            filePath = filePath.Replace(fileRootName, projectRootName); // adjust case
        }
        files.Add(filePath);
      }
    }
    //--------------------------------- GetCppAdditionalIncludeDirectories --------------------------------------
    internal string[] GetCppAdditionalIncludeDirectories(Project project)
    {
      // Include directories come from the active VC configuration and its compiler tool, and
      // relative entries are resolved against the directory of the project file. Null means there
      // is no active configuration or compiler tool, while an empty array means none were found.
      var config = getVCActiveConfiguration(project);
      if (config != null)
      {
        var tool = cppCompilerTool(project);
        if (tool != null)
        {
          var includeDirectories = getCppIncludeDirectories(config, tool);
          var projectDirectory = new FileInfo(project.FullName).Directory.FullName;
          return makeAdditionalDirectoriesFullPath(includeDirectories, projectDirectory);
        }
      }

      return null;
    }
    //--------------------------------- cppCompilerTool --------------------------------------
    private VCCLCompilerTool cppCompilerTool(Project project)
    {
      var config = getVCActiveConfiguration(project);
      if (config != null)
      {
        var tools = (IVCCollection) config.Tools;
        // The tool is looked up in the configuration's Tools collection by the name
        // "VCCLCompilerTool" and cast to the compiler tool type.
        return (VCCLCompilerTool) tools.Item("VCCLCompilerTool");
      }

      return null;
    }
    //--------------------------------- cppLinkerTool --------------------------------------
    private VCLinkerTool cppLinkerTool(Project project)
    {
      var config = getVCActiveConfiguration(project);
      if (config != null)
      {
        var tools = (IVCCollection) config.Tools;
        // Same lookup as cppCompilerTool, using the name "VCLinkerTool".
        return (VCLinkerTool) tools.Item("VCLinkerTool");
      }

      return null;
    }
    //--------------------------------- cppPreprocessorDefinitions --------------------------------------
    private string cppPreprocessorDefinitions(Project project)
    {
      var tool = cppCompilerTool(project);
      // Returns the raw semicolon-separated definitions string, or null when the project has no
      // compiler tool.
      return tool?.PreprocessorDefinitions;
    }
    //--------------------------------- getVCActiveConfiguration --------------------------------------
    /// <summary>
    /// Gets the active build configuration for a given project
    /// </summary>
    /// <param name="project">Project to containing the searched configuration</param>
    /// <returns>Visual studio build settings for the active project build configuration</returns>
    private VCConfiguration getVCActiveConfiguration(Project project)
    {
      VCConfiguration result = null;
      if (project != null)
      {
        // Only VC projects have a VCConfiguration; for any other project the result stays null
        // without logging.
        if (project.Object is VCProject vcProject)
        {
          var configurationCollection = (IVCCollection) vcProject.Configurations;
          if (configurationCollection != null)
          {
            // Get active configuration
            var visualStudioConfigurationName =
              project.ConfigurationManager?.ActiveConfiguration?.ConfigurationName;
            // The VC configuration is looked up by the name of the project's active configuration;
            // a lookup that throws is logged and gives null, and a missing name is logged as well.
            if (Utils.NotEmpty(visualStudioConfigurationName))
            {
              try
              {
                result = (VCConfiguration) configurationCollection.Item(visualStudioConfigurationName);
              }
              catch (Exception e)
              {
                logger.Error(
                  $"Configuration '{visualStudioConfigurationName}' is not accessible for project '{project.Name}', with exception: {e.Message}");
              }
            }
            else
              logger.Error($"No active build configuration found for project '{project.Name}'");
          }
        }
      }

      return result;
    }
    //--------------------------------- Overwrite Visual Studio settings-------------------
    /// <summary>
    /// Updates a Visual Studio setting to reflect changes in Rhapsody
    /// </summary>
    /// <param name="current">Current setting values in Visual Studio</param>
    /// <param name="currentRhp">Current setting values in Rhapsody</param>
    /// <param name="newRhp">New setting values in Rhapsody</param>
    /// <param name="setterVS">VIsual Studio setting to be updated</param>
    private static void updateVsSetting(string[] current, string[] currentRhp, string[] newRhp, Action<string[]> setterVS)
    {
      // Keeps the user's own entries, drops those Rhapsody set last time, then appends new
      // Rhapsody entries not already present. For example current [a, b, r1], currentRhp [r1] and
      // newRhp [r2, a] give [a, b, r2]. The setter runs only when the result differs from current
      // in content or order, so unchanged settings are not rewritten.
      List<string> newVS = new List<string>();
      newVS.AddRange(current.Where(x => !currentRhp.Contains(x)));
      foreach (string s in newRhp)
        if (!newVS.Contains(s))
          newVS.Add(s);
      if (!newVS.SequenceEqual(current))
        setterVS(newVS.ToArray());
    }
    //--------------------------------- Set preprocessor definitions ----------------
    /// <summary>
    /// Returns true if new definitions were added false otherwise
    /// </summary>
    /// <param name="tool"></param>
    /// <param name="current"></param>
    /// <param name="newDefs"></param>
    /// <returns></returns>
    private static bool setPreprocessorDefinitions(VCCLCompilerTool tool, string[] current, string[] newDefs)
    {
      // Unlike updateVsSetting, new definitions are appended without a duplicate check and the
      // result is compared as a joined string. For example "A;OLD" with current [OLD] and newDefs
      // [NEW] becomes "A;NEW" and the method returns true.
      List<String> newVS = new List<string>();
      var vsDefs = ExtensionUtils.SplitNoEmpty(tool.PreprocessorDefinitions, ';');

      newVS.AddRange(vsDefs.Where(x => !current.Contains(x)));
      newVS.AddRange(newDefs);
      var newPre = string.Join(";", newVS);
      if (tool.PreprocessorDefinitions != newPre)
      {
        tool.PreprocessorDefinitions = newPre;
        return true;
      }

      return false;
    }
    //--------------------------------- Find project item by its path -----------------------------
    private ProjectItem getProjectItem(string filePath, ProjectItems projectItems)
    {
      // Depth-first search: a physical file item matches when any of its file names equals
      // filePath ignoring case; otherwise its children are searched before the next sibling, and
      // the first match wins.
      if (projectItems != null)
      {
        foreach (ProjectItem i in projectItems)
        {
          if (i.Kind == Constants.vsProjectItemKindPhysicalFile && i.FileCount > 0)
          {
            for (short j = 1; j <= i.FileCount; ++j)
            {
              var p = i.FileNames[j];
              if (string.Compare(filePath, p, StringComparison.CurrentCultureIgnoreCase) == 0)
                return i;
            }
          }

          if (i.ProjectItems.Count > 0)
          {
            var res = getProjectItem(filePath, i.ProjectItems);
            if (res != null)
              return res;
          }
        }
      }

      return null;
    }
    //--------------------------------- SetCppBuildSettings -------------------------------------
    internal void SetCppBuildSettings(Project project, RhapsodyData data, string[] additionalIncludes, string[] preprocessorDefs, VisualStudioCppExceptionHandling exceptionHandling, string[] additionalLibraryDirectories, string[] additionalDependencies, string[] buildDependencies)
    {
      lock (syncRoot)
      {
        if (disposed) return;

        // Only C or C++ projects already connected to Rhapsody are changed; any other project
        // returns silently.
        if (!VisualStudioHelpers.IsCorCppProject(project) || !VisualStudioHelpers.IsConnectedToRhapsody(project))
          return;

        var config = getVCActiveConfiguration(project);
        if (config != null)
        {
          var tool = cppCompilerTool(project);
          if (tool != null)
          {
            // Without stored data or a configuration guid nothing is changed and nothing is saved.
            if (data != null && Utils.NotEmpty(data.ConfigurationGuid))
            {
              {
                logger.Trace($"Changes to the C/C++ build settings for the project '{project.Name}' configuration '{config.Name}'.");
                //add include directories
                void setAdditionalIncludeDirectories(string[] x)
                {
                  logger.Trace("Setting additional include directories to:\n\t" + string.Join("\n\t", x));
                  tool.AdditionalIncludeDirectories = string.Join(";", x);
                }

                // Each setting follows the same pattern: the stored data holds what Rhapsody set
                // last time, updateVsSetting swaps those entries for the new ones, and the data
                // then records the new list so the following call knows which entries to remove.
                updateVsSetting(ExtensionUtils.SplitNoEmpty(tool.AdditionalIncludeDirectories, ';'),
                  data.AdditionalIncludeDirectories,
                  additionalIncludes,
                  setAdditionalIncludeDirectories);
                data.AdditionalIncludeDirectories = additionalIncludes;
                //add preprocessor definitions
                void setPredefTable(string[] x)
                {
                  logger.Trace("Setting preprocessor definitions to:\n\t" + string.Join("\n\t", x));
                  tool.PreprocessorDefinitions = string.Join(";", x);
                }

                updateVsSetting(ExtensionUtils.SplitNoEmpty(tool.PreprocessorDefinitions, ';'),
                  data.PreprocessorDefinitions,
                  preprocessorDefs,
                  setPredefTable);
                data.PreprocessorDefinitions = preprocessorDefs;
                //C++ exceptions handling
                switch (exceptionHandling)
                {
                  case VisualStudioCppExceptionHandling.YesWithSEH:
                    if (tool.ExceptionHandling != cppExceptionHandling.cppExceptionHandlingYesWithSEH)
                    {
                      logger.Trace("Enabling structured exception handling.");
                      tool.ExceptionHandling = cppExceptionHandling.cppExceptionHandlingYesWithSEH;
                    }

                    break;
                  case VisualStudioCppExceptionHandling.Yes:
                    if (tool.ExceptionHandling != cppExceptionHandling.cppExceptionHandlingYes)
                    {
                      logger.Trace("Enabling exception handling.");
                      tool.ExceptionHandling = cppExceptionHandling.cppExceptionHandlingYes;
                    }

                    break;
                }
                // add additional dependencies
                var linkerTool = cppLinkerTool(project);
                // Library directories, dependencies and build dependencies are updated only when
                // the project has a linker tool.
                if (linkerTool != null)
                {
                  void setAdditionalLibraryDirectories(string[] x)
                  {
                    logger.Trace("Setting additional library directories to:\n\t" + string.Join("\n\t", x));
                    linkerTool.AdditionalLibraryDirectories = string.Join(";", x);
                  }

                  updateVsSetting(ExtensionUtils.SplitNoEmpty(linkerTool.AdditionalLibraryDirectories, ';'),
                    data.AdditionalLibraryDirectories,
                    additionalLibraryDirectories,
                    setAdditionalLibraryDirectories);
                  data.AdditionalLibraryDirectories = additionalLibraryDirectories;
                  void setAdditionalDependenciesTable(string[] x)
                  {
                    logger.Trace("Setting additional dependencies to:\n\t" + string.Join("\n\t", x));
                    // Additional dependencies are separated by spaces rather than semicolons, so
                    // they are split and joined on ' '.
                    linkerTool.AdditionalDependencies = string.Join(" ", x);
                  }

                  updateVsSetting(ExtensionUtils.SplitNoEmpty(linkerTool.AdditionalDependencies, ' '),
                    data.AdditionalDependencies,
                    additionalDependencies,
                    setAdditionalDependenciesTable);
                  data.AdditionalDependencies = additionalDependencies;
                  // build dependencies
                  setBuildDependencies(project, buildDependencies);
                }
              }
              // Saving comes after all settings, so the stored lists match what was written to the
              // tools.
              data.Save();
            }
          }
          else
            logger.Error("Failed to set C/C++ build settings. No compiler tool.");
        }
        else
          logger.Error("Failed to set C/C++ build settings. No active configuration.");
      }
    }
    //--------------------------------- setBuildDependencies -----------------------------
    private void setBuildDependencies(Project project, string[] buildDependencies)
    {
      // Each guid is mapped to a tracked project; guids without a project and the project itself
      // are skipped, so no self-dependency is added. For the rest, a dependency on the other
      // project's UniqueName is added to the solution build dependencies of this project.
      var solution = app.Solution;
      if (solution?.SolutionBuild != null)
      {
        foreach (var td in buildDependencies)
        {
          var dependency = projects.getByConfigGuid(td);
          if (dependency != null)
          {
            if (!dependency.Is(project))
            {
              logger.Trace($"Adding build dependency from {project.UniqueName} to {dependency.UniqueName}.");
              solution.SolutionBuild.BuildDependencies.Item(project.UniqueName).AddProject(dependency.UniqueName);
            }
          }
        }
      }
      else
        logger.Error($"Failed to add build dependencies from {project.UniqueName}. Solution build settings not found.");
    }
    //--------------------------------- AddProject ---------------------------------------
    private static void AddProject(Project p, List<Project> result, Hashtable dependencies)
    {
      // Adds the projects listed in the table under p.UniqueName, recursively, before p itself,
      // and skips any already in result. For example if App lists Lib and Lib lists Core, adding
      // App gives [Core, Lib, App].
      if (dependencies[p.UniqueName] is List<Project> dependentProjects)
      {
        foreach (var d in dependentProjects)
          AddProject(d, result, dependencies);
      }

      if (!result.Contains(p))
        result.Add(p);
    }
    //--------------------------------- getProjectItemNameWithHierarchy -------------------
    private string getProjectItemNameWithHierarchy(ProjectItem i)
    {
      // Builds a slash-separated path by walking up through the owning collections: a parent item
      // contributes its own path, a parent project its project path. For example a.cpp in folder
      // src of a top-level project App gives "App/src/a.cpp".
      string result = string.Empty;
      if (i != null && i.Collection != null)
      {
        var parentItem = i.Collection.Parent as ProjectItem;
        if (parentItem != null)
        {
          result = getProjectItemNameWithHierarchy(parentItem);
        }
        else
        {
          var parentProject = i.Collection.Parent as Project;
          if (parentProject != null)
          {
            result = getProjectNameWithHierarchy(parentProject);
          }
        }

        if (Utils.NotEmpty(result))
          result += "/";
        result += i.Name;
      }

      return result;
    }
    //--------------------------------- getProjectNameWithHierarchy -----------------
    private string getProjectNameWithHierarchy(Project p)
    {
      string result = string.Empty;
      if (p != null)
      {
        // A project with a ParentProjectItem gets the path of the item or project owning that
        // item's collection as a prefix; a project without one yields just its name.
        if (p.ParentProjectItem != null && p.ParentProjectItem.Collection != null)
        {
          var parentItem = p.ParentProjectItem.Collection.Parent as ProjectItem;
          if (parentItem != null)
          {
            result = getProjectItemNameWithHierarchy(parentItem);
          }
          else
          {
            var parentProject = p.ParentProjectItem.Collection.Parent as Project;
            if (parentProject != null)
            {
              result = getProjectNameWithHierarchy(parentProject);
            }
          }
        }

        if (Utils.NotEmpty(result))
          result += "/";
        result += p.Name;
      }

      return result;
    }
    //--------------------------------- ShowDocument --------------------------------------
    internal void ShowDocument(Project project, string path, int line)
    {
      lock (syncRoot)
      {
        if (disposed) return;

        if (project != null)
        {
          logger.Trace($"Locating file {path} in Visual Studio.");
          // The file is found by a case-insensitive search of the project's items; a file that is
          // not part of the project is only logged as a warning.
          var projectItem = getProjectItem(path, project.ProjectItems);
          if (projectItem != null)
          {
            var doc = projectItem.Document;
            if (doc != null)
            {
              // An already open document is brought forward by activating its window named after
              // the item; otherwise the file is opened in a text view and activated.
              var window = doc.Windows.Item(projectItem.Name);
              window?.Activate();
            }
            else
            {
              logger.Trace($"Opening the file '{path}'.");
              doc = projectItem.Open(Constants.vsViewKindTextView).Document;
              doc?.Activate();
            }

            // A negative line only shows the file. Otherwise MoveTo places the active point at
            // column 1 of that line and SelectLine then selects the whole line.
            if (line >= 0)
            {
              logger.Trace($"Selecting line {line.ToString()}");
              if (doc != null)
              {
                if (projectItem.Document.Selection is TextSelection sel)
                {
                  sel.StartOfLine(vsStartOfLineOptions.vsStartOfLineOptionsFirstText, true);
                  sel.MoveTo(line, 1, true);
                  sel.SelectLine();
                }
              }
            }
          }
          else
            logger.Warning($"The located file '{path}' was not found in project '{project.Name}'.");
        }
      }
    }
    //--------------------------------- RemoveFilesByFullPath, RemoveFilesByRelativePath -----
    internal void RemoveFilesByFullPath(Project project, string[] fullPaths)
    {
      lock (syncRoot)
      {
        if (disposed) return;

        // Nothing happens for a null or non-C/C++ project, or for a null or empty path list.
        if (project != null && VisualStudioHelpers.IsCorCppProject(project) && fullPaths != null && fullPaths.Length != 0)
        {
          var proj = project.Object as VCProject;
          if (proj != null)
          {
            // Paths are compared lowercased on both sides, so the match ignores case. Matches are
            // collected first and removed in a second loop, so the Files collection is not changed
            // while it is being enumerated.
            var set = new HashSet<string>(fullPaths.Select(x => x.ToLower()));
            var toBeRemoved = new List<VCFile>();

            foreach (VCFile f in (IVCCollection) proj.Files)
            {
              if (set.Contains(f.FullPath.ToLower()))
                toBeRemoved.Add(f);
            }

            foreach (var f in toBeRemoved)
            {
              f.Remove();
            }
          }
        }
      }
    }
    internal void RemoveFilesByRelativePath(Project project, string[] relativePaths)
    {
      lock (syncRoot)
      {
        if (disposed) return;

        if (project != null && VisualStudioHelpers.IsCorCppProject(project) && relativePaths != null && relativePaths.Length != 0)
        {
          var proj = project.Object as VCProject;
          if (proj != null)
          {
            // Same as RemoveFilesByFullPath, but matching each file's project-relative path, for
            // example "src\a.cpp".
            var set = new HashSet<string>(relativePaths.Select(x => x.ToLower()));
            var toBeRemoved = new List<VCFile>();

            foreach (VCFile f in (IVCCollection) proj.Files)
            {
              if (set.Contains(f.RelativePath.ToLower()))
                toBeRemoved.Add(f);
            }

            foreach (var f in toBeRemoved)
            {
              f.Remove();
            }
          }
        }
      }
    }
    //--------------------------------- AddCorCppFiles -------------------
    internal bool AddCorCppFiles(Project project, string[] files)
    {
      lock (syncRoot)
      {
        if (disposed) return false;
        // Files the VC project reports it cannot add are skipped silently; true only means the
        // project is a VC project, not that any file was added.
        if (project.Object is VCProject vcProject)
        {
          foreach (var t in files)
          {
            if (vcProject.CanAddFile(t))
              vcProject.AddFile(t);
          }

          return true;
        }

        return false;
      }
    }
    //--------------------------------- AddCorCppFilesToFolder -------------------
    internal bool AddCorCppFilesToFolder(Project project, string folder, string[] specificationFiles, string[] implementationFiles)
    {
      lock (syncRoot)
      {
        if (disposed) return false;

        // Only top-level folders of the project are searched, by exact name; if none matches, no
        // file is added.
        var proj = project.ProjectItems.Cast<ProjectItem>().FirstOrDefault(x =>
          (x.Kind == Constants.vsProjectItemKindPhysicalFolder
           || x.Kind == Constants.vsProjectItemKindVirtualFolder)
          && x.Name == folder);

        if (proj != null)
        {
          // Specification files go to a "Header Files" subfolder and implementation files to
          // "Source Files" when those exist inside the folder, otherwise directly into the folder
          // itself.
          var srcFiles = proj.ProjectItems.Cast<ProjectItem>().FirstOrDefault(x => x.Name == "Source Files");
          if (srcFiles == null)
            srcFiles = proj;
          var headerFiles = proj.ProjectItems.Cast<ProjectItem>().FirstOrDefault(x => x.Name == "Header Files");
          if (headerFiles == null)
            headerFiles = proj;

          foreach (var f in specificationFiles)
            headerFiles.ProjectItems.AddFromFile(f);

          foreach (var f in implementationFiles)
            srcFiles.ProjectItems.AddFromFile(f);
        }

        return false;
      }
    }
    //--------------------------------- ChangeTo64Bit ------------------
    internal bool ChangeTo64Bit(Project project)
    {
      lock (syncRoot)
      {
        if (disposed) return false;

        // If x64 platform already exists just skip
        string[] platforms = ((Array) project.ConfigurationManager.PlatformNames).Cast<string>().ToArray();
        string[] supportedPlatforms = ((Array) project.ConfigurationManager.SupportedPlatforms).Cast<string>().ToArray();
        // An x64 platform is created by copying the Win32 settings only when x64 is missing, Win32
        // exists and x64 is among the supported platforms; the last AddPlatform argument is its
        // Propagate flag.
        if (!platforms.Contains("x64") && platforms.Contains("Win32") && supportedPlatforms.Contains("x64"))
        {
          logger.Trace($"Adding x64 platform to build configuration of the project '{project.Name}'.");
          project.ConfigurationManager.AddPlatform("x64", "Win32", false);
        }

        var activeSolutionConfiguration = project.DTE.Solution.SolutionBuild.ActiveConfiguration as SolutionConfiguration2;
        // When the active solution platform is not x64, the solution configuration with the same
        // name and platform x64 is activated, for example Debug|Win32 switches to Debug|x64; if no
        // such solution configuration exists the active one stays.
        if (activeSolutionConfiguration.PlatformName != "x64")
        {
          // Set the active platform to x64
          string activeConfigurationName = activeSolutionConfiguration.Name;
          foreach (SolutionConfiguration2 config in project.DTE.Solution.SolutionBuild.SolutionConfigurations)
          {
            if (config.Name == activeConfigurationName && config.PlatformName == "x64")
            {
              logger.Trace("Setting active configuration to " + activeConfigurationName + " | x64");
              config.Activate();
              break;
            }
          }
        }

        return false;
      }
    }

    //--------------------------------- GetCppPreprocessorDefinitions -----------------------------
    internal string[] GetCppPreprocessorDefinitions(Project project)
    {
      lock (syncRoot)
      {
        if (disposed) return null;

        var tool = cppCompilerTool(project);
        // Splitting on both ';' and ',' keeps empty entries, so "A;B;" gives ["A", "B", ""]; null
        // means no compiler tool or a disposed manager.
        return tool?.PreprocessorDefinitions.Split(';', ',');
      }
    }
    //--------------------------------- GetCppUndefinePreprocessorDefinitions ---------------------
    internal string[] GetCppUndefinePreprocessorDefinitions(Project project)
    {
      lock (syncRoot)
      {
        if (disposed) return null;

        var tool = cppCompilerTool(project);
        // Same split rules as GetCppPreprocessorDefinitions, applied to the undefine list.
        return tool?.UndefinePreprocessorDefinitions.Split(';', ',');
      }
    }
    //--------------------------------- makeAdditionalDirectoriesFullPath ---------------------
    private string[] makeAdditionalDirectoriesFullPath(string[] paths, string rootPath)
    {
      var result = new List<string>();
      // Relative entries are resolved by making rootPath the process current directory for
      // Path.GetFullPath and then restoring the previous one; rooted entries are kept as they are.
      // For example "..\inc" with rootPath "C:\work\App" becomes "C:\work\inc".
      var currentDir = Environment.CurrentDirectory;
      Environment.CurrentDirectory = rootPath;
      var invalidPathChars = Path.GetInvalidPathChars();
      foreach (string d in paths)
      {
        // Entries with characters Path rejects are logged and skipped, so the result can be
        // shorter than paths.
        if (d.IndexOfAny(invalidPathChars) >= 0)
        {
          logger.Warning($"Skipping additonal directory path containing an invalid character: '{d}'.");
          continue;
        }

        var dir = d;

        if (!Path.IsPathRooted(d))
          dir = Path.GetFullPath(d);
        result.Add(dir);
      }

      Environment.CurrentDirectory = currentDir;
      return result.ToArray();
    }
    //--------------------------------- getCppIncludeDirectories -------------------
    private static string[] getCppIncludeDirectories(VCConfiguration config, VCCLCompilerTool tool)
    {
      // Only a VCPlatform can evaluate macros here; any other platform object yields an empty
      // array.
      if (config.Platform is VCPlatform platform)
      {
        var includeDirectories = new StringBuilder();
        // filter the include directories, as usually Visual Studio includes many default directories, which
        // affect evaluation a lot. Perhaps can be removed filtering, but it can break the order of the
        // including directories. In Rhapsody the directories order is very important!
        foreach (string s in ExtensionUtils.SplitNoEmpty(platform.IncludeDirectories, ';'))
        {
          // filter out configuration variables that should be already evaluated
          if (s.Contains("$(VCInstallDir)") || s.Contains("$(FrameworkSDKDir)") || s.Contains("$(WindowsSdkDir)"))
            continue;
          includeDirectories.Append(s);
          includeDirectories.Append(';');
        }

        // Every kept entry was followed by ';', and TrimEnd removes the last one before
        // evaluation.
        var IncludeDirectoriesStr = includeDirectories.ToString().TrimEnd(';');
        //Builds the include directory into include dir string. Also tries to evaluate paths. Note VSSHELLFOLDER won't be evaluated
        var evaluatedPlatformIncludeDirectories = platform.Evaluate(IncludeDirectoriesStr);
        // The directories are joined in the following order 1. Project settings 2. Platform settings
        var includeDirsRaw = (platform.Evaluate(tool.AdditionalIncludeDirectories) + ";" + evaluatedPlatformIncludeDirectories)
          .TrimStart(';').TrimEnd(';').Trim();
        // Separators left by an empty part are trimmed, then empty and whitespace-only entries are
        // dropped; for example an empty project list gives ";X" before trimming and ends as [X].
        return ExtensionUtils.SplitNoEmpty(includeDirsRaw, ';').Where(x => Utils.NotWhitespace(x)).ToArray();
      }

      return Array.Empty<string>();
    }
    //--------------------------------- GetCorCppFiles -------------------------
    internal IDocument[] GetCorCppFiles(Project project, VisualStudioProject visualStudioProject, string[] specificationExtensions, string[] implementationExtensions)
    {
      var result = new List<VisualStudioFile>();
      lock (syncRoot)
      {
        if (project != null && VisualStudioHelpers.IsCorCppProject(project))
        {
          var vcProject = project.Object as VCProject;
          if (vcProject != null)
          {
            foreach (VCFile file in (IVCCollection) vcProject.Files)
            {
              // Extensions are lowercased before matching, so the caller's lists must hold
              // lowercase entries in the same form as VCFile.Extension; a file matching either
              // list is returned once.
              var fileExtension = file.Extension.ToLower();
              if (specificationExtensions.Contains(fileExtension) || implementationExtensions.Contains(fileExtension))
                result.Add(new VisualStudioFile(file.FullPath, file.RelativePath, visualStudioProject));
            }
          }
        }
      }

      return result.ToArray();
    }
    //--------------------------------- CppPrecompilerHeaderInclude -------------------------------
    internal string CppPrecompilerHeaderInclude(Project project)
    {
      lock (syncRoot)
      {
        if (disposed) return null;

        if (project != null && VisualStudioHelpers.IsCorCppProject(project))
        {
          var tool = cppCompilerTool(project);
          // Any precompiled header mode other than none produces an include line:
          // PrecompiledHeaderThrough when set, for example "pch.h" gives #include "pch.h",
          // otherwise stdafx.h; null means no precompiled header, no compiler tool or a non-C/C++
          // project.
          if (tool != null && tool.UsePrecompiledHeader != pchOption.pchNone)
          {
            var stmt = "#include \"stdafx.h\"\n";
            var stmtFile = tool.PrecompiledHeaderThrough;
            if (Utils.NotEmpty(stmtFile))
              stmt = "#include \"" + stmtFile + "\"\n";
            return stmt;
          }
        }

        return null;
      }
    }
    //--------------------------------- CppEntryPoint -------------------------------
    internal string CppEntryPoint(Project project)
    {
      lock (syncRoot)
      {
        if (disposed) return null;

        if (project == null || !VisualStudioHelpers.IsCorCppProject(project))
          return null;
        var prepDefs = cppPreprocessorDefinitions(project);
        // Matching is by substring on the raw definitions string, so "WIN32;_CONSOLE" gives _tmain
        // and "WIN32;_WINDOWS" gives _tWinMain; CONSOLE is checked first, and without WIN32 the
        // result is null.
        if (prepDefs != null && prepDefs.Contains("WIN32"))
        {
          if (prepDefs.Contains("CONSOLE"))
            return "_tmain";
          if (prepDefs.Contains("WINDOWS"))
            return "_tWinMain";
        }

        return null;
      }
    }
    //--------------------------------- DisconnectFromRhapsody ---------------------------
    internal void DisconnectFromRhapsody(RhapsodyData data)
    {
      lock (syncRoot)
      {
        if (disposed) return;
        // Removing the stored Rhapsody data is what disconnects the project; a null data object is
        // ignored.
        data?.Remove();
      }
    }
    //--------------------------------- GetCorCppEntryPoint -------------------------------
    internal bool GetCorCppEntryPoint(Project project, out string entryPoint, out VsBuildTargetType buildTargetType, out string platformName)
    {
      // The out values get defaults first, so any early false return leaves an empty entry point,
      // Unknown target type and empty platform name.
      entryPoint = String.Empty;
      buildTargetType = VsBuildTargetType.Unknown;
      platformName = String.Empty;

      var config = getVCActiveConfiguration(project);
      if (config != null)
      {
        // Configuration types other than the four handled below keep Unknown, and the method can
        // still return true for them.
        switch (config.ConfigurationType)
        {
          case ConfigurationTypes.typeApplication:
            buildTargetType = VsBuildTargetType.Application;
            break;
          case ConfigurationTypes.typeDynamicLibrary:
            buildTargetType = VsBuildTargetType.DynamicLibrary;
            break;
          case ConfigurationTypes.typeStaticLibrary:
            buildTargetType = VsBuildTargetType.StaticLibrary;
            break;
          case ConfigurationTypes.typeGeneric:
            buildTargetType = VsBuildTargetType.Generic;
            break;
          default:
            break;
        }

        if (config.Platform is VCPlatform platform)
        {
          platformName = platform.Name;
        }
        else
          return false;
      }
      else
        return false;

      // Only applications read the linker's EntryPointSymbol; libraries and generic targets return
      // true with an empty entry point. A missing linker tool or an exception while reading it
      // returns false, with the platform name and target type already set.
      if (buildTargetType == VsBuildTargetType.Application)
      {
        try
        {
          var tool = cppLinkerTool(project);
          if (tool != null)
          {
            entryPoint = tool.EntryPointSymbol;
          }
          else return false;
        }
        catch
        {
          return false;
        }
      }

      return true;
    }
    //--------------------------------- Quit ---------------------------------
    public void Quit()
    {
      // The lock guards only the disposed check; app.Quit runs after it is released, and any
      // exception from it is logged instead of thrown.
      lock (syncRoot)
      {
        if (disposed) return;
      }

      try
      {
        app.Quit();

      }
      catch (Exception e)
      {
        logger.Error($"Unable to Quit visual studio due to exception: {e.Message}.");
      }
    }
    //--------------------------- Fields  ---------------------------
    private readonly DTE2 app;
    private readonly IVisualStudioUI ui;
    /// <summary>
    /// Holds the IProject wrappers; ProjectAdded adds to it and the lookup members read from it.
    /// </summary>
    private readonly ProjectsCollection projects;
    private readonly VisualStudioEvents events;
    /// <summary>
    /// Set under syncRoot in Dispose and read under syncRoot by the members that check it; once
    /// true it stays true.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Auto-reset, so each Set releases one WaitOne in CreateNewProject and the event resets
    /// itself.
    /// </summary>
    private readonly EventWaitHandle createProjectWaitHandle = new AutoResetEvent(false);
    /// <summary>
    /// Set by CreateNewProject while a creation is pending and cleared by whichever of ProjectAdded
    /// or CreateNewProject takes it first; volatile because ProjectAdded reads it without taking
    /// syncRoot.
    /// </summary>
    private volatile Action<VisualStudioProject> createProjectCallback;
    private readonly IVisualStudioLogger logger;
    /// <summary>
    /// Serialises access to the DTE object and the disposed flag across threads.
    /// </summary>
    private readonly object syncRoot = new object();
  }
}

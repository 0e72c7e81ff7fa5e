/*
 * Exports Visual Studio projects into Rhapsody configurations. doExecute asks a subclass for the
 * projects and turns each one into an ExportRequest. Unless in silent mode, it asks the user to
 * confirm, then validates the C/C++ file lists. For each request it may connect the project first,
 * then calls the automatic or manual export for C/C++ or C#. ExportConnectedBase resolves
 * configurations from the GUID a project is already connected to and never proposes connecting,
 * while ExportDisconnectedBase looks up or creates them from one shared Config and proposes
 * connecting. The concrete tasks differ only in which projects they pick and whether export is
 * manual.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
    using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
    using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

    /// <summary>
    /// Subclasses supply the five abstract hooks, and doExecute calls them in a fixed order:
    /// getProjectsToExport once, getRhapsodyInstanceAndConfig per project, has64BitRhapsodyProject
    /// and shouldConnectToRhapsody only when not silent, and shouldExportManually once per request.
    /// </summary>
    internal abstract class ExportProjectBase : TaskBase
    {
        #region members

        private readonly IRhapsodyFactory rhapsodyFactory;
        /// <summary>
        /// When true, no dialog is shown: confirmation is skipped with connecting forced on,
        /// validation errors get no message box, and the flag is also handed to
        /// Utils.ValidateMultibyte.
        /// </summary>
        private readonly bool silentMode;

        #endregion

        #region abstract methods

        /// <summary>
        /// Supplies the starting value of the connect flag passed by ref to the export dialog, and
        /// through askTheUser the second flag passed with it; it is not called in silent mode.
        /// </summary>
        protected abstract bool shouldConnectToRhapsody(out bool askTheUser);
        protected abstract IProject[] getProjectsToExport();
        protected abstract bool shouldExportManually();

        /// <summary>
        /// Resolves the instance and configuration a project exports into; createRequests drops the
        /// project with a Warning when either comes back null.
        /// </summary>
        protected abstract IRhapsodyInstance getRhapsodyInstanceAndConfig(IProject project, out IRhapsodyConfiguration config);

        /// <summary>
        /// Decides whether the confirmation text adds the line saying unsaved 64-bit model changes
        /// will be saved first.
        /// </summary>
        protected abstract bool has64BitRhapsodyProject(ExportRequest[] requests);

        #endregion

        #region constructor

        public ExportProjectBase(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, bool silentMode) : base(visualStudio)
        {
            this.rhapsodyFactory = rhapsodyFactory;
            this.silentMode = silentMode;
        }

        #endregion 

        #region protected methods

        /// <summary>
        /// Follows the configuration GUID stored on the project to the instance that owns it, then
        /// asks that instance for the configuration. It returns null with config null when the
        /// project is null, has no GUID, or no instance matches the GUID. A found instance can
        /// still yield a null config, which createRequests treats like a missing instance.
        /// </summary>
        protected IRhapsodyInstance getConnectedInstanceAndConfig(IProject project, out IRhapsodyConfiguration config)
        {
            config = null;
            if (!(project is null))
            {
                string config_guid = project.GetConnectedConfigGuid();
                if (Utils.NotEmpty(config_guid))
                {
                    IRhapsodyInstance ri = rhapsodyFactory.FindByConfig(config_guid);
                    if (!(ri is null))
                    {
                        config = ri.GetConfiguration(config_guid);
                        return ri;
                    }
                }
            }
            return null;
        }

        #endregion

        #region protected methods

        /// <summary>
        /// Chooses the target for a project from the Config: a new component plus configuration, a
        /// new configuration under an existing component, or an existing configuration by GUID. New
        /// items are named from the project name passed through Utils.RhapsodyValidName. It returns
        /// null when the instance id is unknown or a new configuration is asked for without a
        /// component GUID; rhapsody stays set whenever the instance was found.
        /// </summary>
        protected IRhapsodyConfiguration getOrCreateConfig(IProject project, Config config, out IRhapsodyInstance rhapsody)
        {
            IRhapsodyConfiguration ric = null;
            rhapsody = rhapsodyFactory.FindById(config.RhapsodyId);
            if (!(rhapsody is null))
            {
                // IsNewComponent is tested first, so when both flags are set a new component is
                // created and IsNewConfig is ignored.
                if (config.IsNewComponent)
                {
                    ric = rhapsody.CreateNewComponentAndConfiguration(Utils.RhapsodyValidName(project.Name));
                }
                else if (config.IsNewConfig)
                {
                    if (Utils.NotEmpty(config.ComponentGuid))
                    {
                        ric = rhapsody.CreateNewConfiguration(config.ComponentGuid, Utils.RhapsodyValidName(project.Name));
                    }
                }
                else
                {
                    ric = rhapsody.GetConfiguration(config.Guid);
                }
            }
            return ric;
        }

        #endregion

        #region private methods

        /// <summary>
        /// Builds the dialog text. For one project it is a single question naming the project. For
        /// several, it is a count line, then a blank line and one name per line; for example, three
        /// projects give the count line, the optional 64-bit line, an empty line and three names. A
        /// cancelled dialog logs an Info and returns false.
        /// </summary>
        private bool confirm(IProject[] projects, bool has64BitRhapsody, out bool connectToRhapsody)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            bool askUser;

            if(projects.Length == 1)
            {
                sb.Append("Do you want to export the follwing project '");
                sb.Append(projects[0].Name);
                sb.Append("' to Rhapsody?");
            }
            else
            {
                sb.AppendLine(string.Format("Do you want to export the follwing {0} projects to Rhapsody?", projects.Length.ToString()));
            }

            if(has64BitRhapsody)
            {
                sb.AppendLine("Any unsaved changes to the Rhapsody 64-bit project will be saved before the export.");
            }

            if (projects.Length > 1)
            {
                sb.AppendLine();

                foreach (var p in projects)
                {
                    sb.AppendLine(p.Name);
                }
            }
            
            // Seeds connectToRhapsody with the subclass default before the dialog receives it by
            // ref together with askUser; whatever the dialog leaves in it is what doExecute uses.
            connectToRhapsody = shouldConnectToRhapsody(out askUser);

            if(visualStudio.ShowExportDialog(sb.ToString(), askUser, ref connectToRhapsody))
            {
                return true;
            }
            else
            {
                visualStudio.Logger.Info("The export operation was cancelled.");
                return false;
            }
            
        }

        /// <summary>
        /// Turns each project into at most one ExportRequest, keeping input order. A project is
        /// dropped with a Warning when its instance or configuration is missing, when it is neither
        /// C/C++ nor C#, or when the request builder returns null. For disconnected tasks the
        /// lookup can create components or configurations in the model, and this runs before the
        /// user is asked to confirm.
        /// </summary>
        private ExportRequest[] createRequests(IProject[] projects)
        {            
            List<ExportRequest> requests = new List<ExportRequest>();

            foreach (var p in projects)
            {
                IRhapsodyConfiguration config;
                IRhapsodyInstance rhapsodyInstance = getRhapsodyInstanceAndConfig(p, out config);

                if ( !(rhapsodyInstance is null) && !(config is null))
                {
                    // C/C++ is tested before C#, so a project answering yes to both becomes a
                    // C/C++ request.
                    if (p.IsCOrCppProject())
                    {
                        var request = createCppExportRequest(p, rhapsodyInstance, config);
                        if (!(request is null))
                        {
                            requests.Add(new ExportRequest(p, rhapsodyInstance, request, config));
                        }
                        else
                        {
                            visualStudio.Logger.Warning(string.Format("The project '{0}' will not be exported, no source files to export. If project is not empty, check the 'SpecificationExtension' and 'ImplementationExtension' properties of the connected Rhapsody configuration.", p.Name));
                        }
                    }
                    else if (p.IsCSharpProject())
                    {
                        var request = createCSharpExportRequest(p, rhapsodyInstance, config);
                        if (!(request is null))
                        {
                            requests.Add(new ExportRequest(p, rhapsodyInstance, request, config));;
                        }
                        else
                        {
                            visualStudio.Logger.Warning(string.Format("The project '{0}' will not be exported, no source files to export.", p.Name));
                        }
                    }
                    else
                    {
                        visualStudio.Logger.Warning(string.Format("The project '{0}' is not a C/C++/C# project, and cannot be exported.", p.Name));
                    }
                }
                else
                {
                    visualStudio.Logger.Warning(string.Format("The project '{0}' is connected to a Rhapsody instance or configuration that is no loger available. The project won't be exported.", p.Name));
                }
            }
            return requests.ToArray();
        }

        /// <summary>
        /// Only C/C++ requests are checked: their unique project names and file lists are handed to
        /// Utils.ValidateMultibyte, which sets error when it fails; C# requests never take part.
        /// </summary>
        private bool validate(ExportRequest[] requests, out string error)
        {
            var projects = (from x in requests where x.IsCorCpp
                         select new VisualStudioProjectFiles { UniqueProjectName = x.project.UniqueName, Files = x.cpp_request.Files }).ToArray();

            return Utils.ValidateMultibyte(visualStudio, projects, out error, silentMode);
        }

        /// <summary>
        /// Requires a non-empty configuration GUID, asks the instance for the header and source
        /// extensions of that configuration, and collects the project files matching them. It
        /// returns null when the GUID is empty or no file matches, which createRequests reports as
        /// nothing to export.
        /// </summary>
        internal static ExportCppProjectRequest createCppExportRequest(IProject project, IRhapsodyInstance rhapsody, IRhapsodyConfiguration config)
        {
            if (Utils.NotEmpty(config.Guid))
            {
                string[] H_extensions, CorCpp_extensions;
                rhapsody.GetCorCppExtensions(config, out H_extensions, out CorCpp_extensions);                
                string[] files = project.GetCorCppFilesForExport(H_extensions, CorCpp_extensions);
                if (files.Length > 0)
                {
                    // Null include directories, definitions and undefines become empty arrays, and
                    // a null precompiled-header include becomes an empty string, so none of those
                    // reach the request as null.
                    return new ExportCppProjectRequest(
                    config.Guid, 
                    files, 
                    project.GetCppAdditionalIncludeDirectories() ?? Array.Empty<string>(), 
                    project.GetCppPreprocessorDefinitions() ?? Array.Empty<string>(), project.GetCppUndefinePreprocessorDefinitions() ?? Array.Empty<string>(),
                    project.CppEntryPoint(), project.CppPrecompilerHeaderInclude() ?? string.Empty, project.CorCppHasEntryPoint());
                }                
            }
            return null;
        }

        /// <summary>
        /// Only the configuration GUID is checked; the result of GetCSharpFileForExport is passed
        /// as is, with no check for an empty file set as the C/C++ path has.
        /// </summary>
        internal static ExportCSharpProjectRequest createCSharpExportRequest(IProject project, IRhapsodyInstance rhapsody, IRhapsodyConfiguration config)
        {
            if (Utils.NotEmpty(config.Guid))
            {
                return new ExportCSharpProjectRequest(config.Guid, project.GetCSharpFileForExport());                
            }
            return null;
        }

        #endregion

        #region TaskBase implementation

        /// <summary>
        /// The two early exits log differently: an empty project list logs a Warning, while a list
        /// whose projects all fail createRequests logs an Info, since each failure already logged
        /// its own Warning.
        /// </summary>
        protected override void doExecute()
        {
            IProject[] projects = getProjectsToExport();

            if (projects.Length == 0)
            {
                visualStudio.Logger.Warning("No projects to export.");
                return;
            }
            
            bool connectToRhapsody;

            ExportRequest[] requests = createRequests(projects);

            if (requests.Length == 0)
            {
                visualStudio.Logger.Info("No projects to export.");
                return;
            }

            // Silent mode skips the dialog and always connects, so disconnected projects are
            // connected without being asked.
            if(silentMode)
            {
                connectToRhapsody = true;
            }
            else
            {
                // The dialog lists only the projects that createRequests kept.
                if(!confirm(requests.Select(x => x.project).ToArray(), has64BitRhapsodyProject(requests), out connectToRhapsody))
                {
                    return;
                }
            }

            string error_message;

            // Validation runs only after confirmation, so a multibyte problem is reported once the
            // user has agreed; in silent mode no message box is shown.
            if(!validate(requests, out error_message))
            {
                if(!silentMode)
                {
                    visualStudio.ShowMessage(error_message);
                }                
                return;
            }

            // Each request is handled on its own: a failed connection skips only that request, and
            // export success or failure is logged per project without stopping the loop.
            foreach (var request in requests)
            {
                if(connectToRhapsody)
                {
                    // Connects the project to its configuration before exporting, passing false as
                    // the last argument; when connecting fails, that project is not exported.
                    if (!ConnectToRhapsodyTask.connectProject(visualStudio, request.rhapsody, request.project, request.config, false))
                    {
                        visualStudio.Logger.Error(string.Format("Export of the project '{0}' failed. Failed to connect the project with the Rhapsody configuration.", request.project.Name));
                        continue;
                    }
                }

                // Queried once per request; only the two single-project tasks can return true,
                // from the flag given at construction.
                if (shouldExportManually())
                {
                    if (request.IsCorCpp)
                    {
                        if (request.rhapsody.ExportCppProjectManually(request.cpp_request))
                        {
                            visualStudio.Logger.Info(string.Format("Manual export of the project '{0}' to Rhapsody succeeded.", request.project.Name));
                        }
                        else
                        {
                            visualStudio.Logger.Error(string.Format("Manual export of the project '{0}' to Rhapsody failed.", request.project.Name));
                        }
                    }
                    else if(request.IsCSharp)
                    {
                        if (request.rhapsody.ExportCSharpProjectManually(request.csharp_request))
                        {
                            visualStudio.Logger.Info(string.Format("Manual export of the project '{0}' to Rhapsody succeeded.", request.project.Name));
                        }
                        else
                        {
                            visualStudio.Logger.Error(string.Format("Manual export of the project '{0}' to Rhapsody failed.", request.project.Name));
                        }
                    }
                }
                else
                {
                    if (request.IsCorCpp)
                    {
                        if (request.rhapsody.ExportCppProject(request.cpp_request))
                        {
                            visualStudio.Logger.Info(string.Format("Export of the project '{0}' to Rhapsody succeeded.", request.project.Name));
                        }
                        else
                        {
                            visualStudio.Logger.Error(string.Format("Export of the project '{0}' to Rhapsody failed.", request.project.Name));
                        }
                    }
                    else if(request.IsCSharp)
                    {
                        if (request.rhapsody.ExportCSharpProject(request.csharp_request))
                        {
                            visualStudio.Logger.Info(string.Format("Export of the project '{0}' to Rhapsody succeeded.", request.project.Name));
                        }
                        else
                        {
                            visualStudio.Logger.Error(string.Format("Export of the project '{0}' to Rhapsody failed.", request.project.Name));
                        }
                    }
                }                
            }
        }

        #endregion

        #region internal types

        /// <summary>
        /// Pairs a project with its instance, its configuration and one language-specific request.
        /// Each constructor fills only one of cpp_request or csharp_request, and IsCorCpp or
        /// IsCSharp reports which, which is how doExecute picks the export call.
        /// </summary>
        protected class ExportRequest
        {
            public readonly IProject project;
            public readonly IRhapsodyInstance rhapsody;
            public readonly IRhapsodyConfiguration config;
            public readonly ExportCppProjectRequest cpp_request;
            public readonly ExportCSharpProjectRequest csharp_request;

            public bool IsCorCpp { get { return !(cpp_request is null); } }
            public bool IsCSharp { get { return !(csharp_request is null); } }

            public ExportRequest(IProject project, IRhapsodyInstance rhapsody, ExportCppProjectRequest request, IRhapsodyConfiguration config)
            {
                this.project = project;
                this.rhapsody = rhapsody;
                this.cpp_request = request;
                this.config = config;
            }

            public ExportRequest(IProject project, IRhapsodyInstance rhapsody, ExportCSharpProjectRequest request, IRhapsodyConfiguration config)
            {
                this.project = project;
                this.rhapsody = rhapsody;
                this.csharp_request = request;
                this.config = config;
            }
        }

        #endregion
    }

    /// <summary>
    /// Works on projects that already carry a configuration GUID. Connecting is off by default with
    /// askTheUser false. The 64-bit warning appears when any resolved instance is 64-bit.
    /// </summary>
    internal abstract class ExportConnectedBase: ExportProjectBase
    { 
        #region constructor

        public ExportConnectedBase(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, bool silentMode)
        : base(visualStudio, rhapsodyFactory, silentMode) { }

        #endregion

        #region protected methods

        protected override bool shouldConnectToRhapsody(out bool askTheUser)
        {
            askTheUser = false;
            return false;
        }

        protected override IRhapsodyInstance getRhapsodyInstanceAndConfig(IProject project, out IRhapsodyConfiguration config)
        {
            return getConnectedInstanceAndConfig(project, out config);
        }

        protected override bool has64BitRhapsodyProject(ExportRequest[] requests)
        {
            // The null-conditional with ?? false counts a request without an instance as not
            // 64-bit instead of throwing.
            return requests.Any(x => x.rhapsody?.Is64Bit ?? false);
        }

        #endregion
    }

    /// <summary>
    /// Resolves every project against the same Config, so all projects in one run go to the same
    /// instance with the same kind of target. Connecting defaults to true with askTheUser true.
    /// </summary>
    internal abstract class ExportDisconnectedBase : ExportProjectBase
    {
        #region members

        private Config cfg;

        #endregion

        #region constructor

        public ExportDisconnectedBase(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, Config cfg, bool silentMode)
            : base(visualStudio, rhapsodyFactory, silentMode)
        { this.cfg = cfg; }

        #endregion

        #region protected methods

        protected override bool shouldConnectToRhapsody(out bool askTheUser)
        {
            askTheUser = true;
            return true;
        }

        protected override IRhapsodyInstance getRhapsodyInstanceAndConfig(IProject project, out IRhapsodyConfiguration config)
        {
            IRhapsodyInstance ri;
            config = getOrCreateConfig(project, cfg, out ri);
            return ri;
        }

        protected override bool has64BitRhapsodyProject(ExportRequest[] requests)
        {
            // Takes the 64-bit flag from the Config instead of inspecting the resolved instances.
            return cfg.Rhapsody64Bit;
        }

        #endregion
    }

    /// <summary>
    /// Exports every project the solution reports as connected, always automatically.
    /// </summary>
    internal class ExportConnectedSolutionTask : ExportConnectedBase
    {        
        public ExportConnectedSolutionTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, bool silentMode) : base(visualStudio, rhapsodyFactory, silentMode) { }

        protected override IProject[] getProjectsToExport()
        {
            return visualStudio.GetConnectedProjects();
        }

        protected override bool shouldExportManually()
        {
            return false;
        }
    }

    /// <summary>
    /// Exports every project the solution reports as disconnected, always automatically, into
    /// targets chosen by the shared Config.
    /// </summary>
    internal class ExportDisconnectedSolutionTask : ExportDisconnectedBase
    {
        public ExportDisconnectedSolutionTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, Config rhapsodyConfig, bool silentMode)
            : base(visualStudio, rhapsodyFactory, rhapsodyConfig, silentMode)
        { }

        protected override IProject[] getProjectsToExport()
        {
            return visualStudio.GetDisconnectedProjects();
        }

        protected override bool shouldExportManually()
        {
            return false;
        }
    }

    /// <summary>
    /// Exports one connected project found by name, manually or automatically as chosen at
    /// construction; an unknown name yields an empty array, and doExecute then logs that there is
    /// nothing to export.
    /// </summary>
    internal class ExportConnectedProjectTask : ExportConnectedBase
    {
        private readonly string projectName;
        private readonly bool manually;
        
        public ExportConnectedProjectTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, string projectName, bool manually, bool silentMode)
            : base(visualStudio, rhapsodyFactory, silentMode) 
        {
            this.projectName = projectName;
            this.manually = manually;
        }

        protected override IProject[] getProjectsToExport()
        {
            IProject p = visualStudio.GetProjectByName(projectName);
            if(!(p is null))
            {
                return new IProject[] { p };
            }
            return Array.Empty<IProject>();
        }

        protected override bool shouldExportManually()
        {
            return manually;
        }
    }

    /// <summary>
    /// Exports one disconnected project found by name into the Config target, manually or
    /// automatically as chosen at construction; an unknown name yields an empty array.
    /// </summary>
    internal class ExportDisconnectedProjectTask : ExportDisconnectedBase
    {
        private readonly string projectName;
        private readonly bool manually;

        public ExportDisconnectedProjectTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, Config cfg, string projectName, bool manually, bool silentMode)
            : base(visualStudio, rhapsodyFactory, cfg, silentMode)
        {
            this.projectName = projectName;
            this.manually = manually;
        }

        protected override IProject[] getProjectsToExport()
        {
            IProject p = visualStudio.GetProjectByName(projectName);
            if (!(p is null))
            {
                return new IProject[] { p };
            }
            return Array.Empty<IProject>();
        }

        protected override bool shouldExportManually()
        {
            return manually;
        }
    }

    /// <summary>
    /// Exports a list of connected projects by name; a name matching no project is logged as a
    /// Warning and skipped while the rest continue.
    /// </summary>
    internal class ExportConnectedProjectsTask : ExportConnectedBase
    {
        #region members

        private readonly string[] projectNames;

        #endregion

        #region constructor

        /// <summary>
        /// Through params, names can be passed one by one or as an array; passing none leads
        /// doExecute to log its no-projects Warning.
        /// </summary>
        public ExportConnectedProjectsTask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory, bool silentMode, params string[] projectNames)
        : base(visualStudio, rhapsodyFactory, silentMode)
        {
            this.projectNames = projectNames;
        }

        #endregion

        #region ExportConnectedBase implementation

        protected override IProject[] getProjectsToExport()
        {
            var ps = new List<IProject>();
            foreach (var name in projectNames)
            {
                var p = visualStudio.GetProjectByName(name);
                if (!(p is null))
                {
                    ps.Add(p);
                }
                else
                {
                    visualStudio.Logger.Warning(string.Format("The project '{0}' is not found and won't be exported.", name));
                }
            }

            return ps.ToArray();
        }

        protected override bool shouldExportManually()
        {
            return false;
        }

        #endregion
    }

}

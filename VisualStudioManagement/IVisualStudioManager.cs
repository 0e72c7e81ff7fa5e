/*
 * Declares the contracts the extension uses to work with the IDE: documents and projects, the
 * Rhapsody connection data kept per project, IDE event notifications, logging and user prompts.
 * IVisualStudioManager ties them together. It exposes the logger, the event source and
 * solution-level queries, and it inherits the prompt methods of IVisualStudioUI, so one object
 * serves both roles. Projects are reached through the manager by name, path or Rhapsody
 * configuration GUID. Each project exposes its IRhapsodyData, whose read-write values are followed
 * by an explicit Save call.
 */
using System;

namespace IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement
{
    public delegate void DocumentAction(IDocument document);
    /// <summary>
    /// Closing passes the full name rather than an IDocument, together with a flag telling whether
    /// the document was saved at that point.
    /// </summary>
    public delegate void DocumentClosingAction(string fullName, bool saved);
    /// <summary>
    /// Renaming hands over the document together with the name it had before the change.
    /// </summary>
    public delegate void DocumentRenamedAction(IDocument document, string oldName);
    public interface IDocument
    {
        IProject Project
        {
            get;
        }
        string FullPath
        {
            get;
        }
        string RelativePath
        {
            get;
        }
        bool IsEmpty
        {
            get;
        }
        bool Exists
        {
            get;
        }
        bool Saved
        {
            get;
        }
        string UniqueKey
        {
            get;
        }
        string KeyWithoutExtension
        {
            get;
        }
    }
    public interface IProject
    {
        string Name
        {
            get;
        }
        string Directory
        {
            get;
        }
        string UniqueName
        {
            get;
        }
        /// <summary>
        /// The project implementation returns a rooted stored path unchanged and resolves a
        /// relative one against the project's folder. It returns an empty string when no path is
        /// stored.
        /// </summary>
        string ConnectedModelAbsolutePath
        {
            get;
        }
        bool IsConnectedToRhapsody();
        void DisconnectFromRhapsody();
        /// <summary>
        /// The project implementation returns an empty string whenever the project is not
        /// connected, even if a GUID is still stored.
        /// </summary>
        string GetConnectedConfigGuid();
        IRhapsodyData RhapsodyData
        {
            get;
        }
        bool IsCOrCppProject();
        bool IsCSharpProject();
        bool IsX64();
        string CppEntryPoint();
        bool CorCppHasEntryPoint();
        string CppPrecompilerHeaderInclude();
        void ConnectToRhapsodyCorCpp(string ConfigurationGuid, string ConfigurationFullName, string RelativeOrAbsoluteProjectPath, VsRhapsodyLangauge language, string[] SpecificationExtensions, string[] ImplementationExtensions);
        void ConnectToRhapsodyCSharp(string ConfigurationGuid, string ConfigurationFullName, string RelativeOrAbsoluteProjectPath, VsRhapsodyLangauge language);
        string[] GetCorCppFilesForExport(string[] specExtensions, string[] implExtensions);
        string GetCSharpFileForExport();
        IDocument[] GetCorCppFiles(string[] specificationExtensions, string[] implementationExtensions);
        string[] GetCppAdditionalIncludeDirectories();
        void SetCppBuildSettings(string[] additionalIncludes, string[] preprocessorDefs, VisualStudioCppExceptionHandling exceptionHandling, string[] additionalLibraryDirectories, string[] additionalDependencies, string[] buildDependencies);
        string[] GetCppPreprocessorDefinitions();
        string[] GetCppUndefinePreprocessorDefinitions();
        bool ChangeTo64Bit();
        void ShowDocument(string fileName, int line);
        void RemoveFilesByFullPath(string[] fullPaths);
        void RemoveFilesByRelativePath(string[] fullPaths);
        bool AddCorCppFiles(string[] files);
        bool AddCorCppFilesToFolder(string folder, string[] specificationFiles, string[] implementationFiles);
        bool IsCorCppFile(string fileName);
        /// <summary>
        /// The boolean is the call's result, while the entry point, build target type and platform
        /// name come back through the out parameters.
        /// </summary>
        bool GetCorCppEntryPoint(out string entryPoint, out VsBuildTargetType buildTargetType, out string platformName);
    }
    /// <summary>
    /// Connection settings for one project. Every property here has both a getter and a setter, so
    /// callers change values and then call Save as a separate step.
    /// </summary>
    public interface IRhapsodyData
    {
        string ConfigurationGuid
        {
            get;
            set;
        }
        string ConfigurationFullName
        {
            get;
            set;
        }
        string RelativeOrAbsoluteProjectPath
        {
            get;
            set;
        }
        string RhapsodyLanguage
        {
            get;
            set;
        }
        string[] GeneratedFiles
        {
            get;
            set;
        }
        string[] AdditionalLibraryDirectories
        {
            get;
            set;
        }
        string[] AdditionalIncludeDirectories
        {
            get;
            set;
        }
        string[] AdditionalDependencies
        {
            get;
            set;
        }
        string[] PreprocessorDefinitions
        {
            get;
            set;
        }
        void Save();
    }
    /// <summary>
    /// Document and project events hand over IDocument and IProject wrappers. DocumentClosing is
    /// the exception and gets only the full name and the saved flag. The solution and application
    /// events carry no arguments.
    /// </summary>
    public interface IVisualStudioEvents
    {
        event Action SolutionOpened;
        event Action SolutionClosed;
        event DocumentAction DocumentSaved;
        event DocumentAction DocumentOpened;
        event DocumentClosingAction DocumentClosing;
        event DocumentAction WindowActivated;
        event DocumentAction DocumentAdded;
        event DocumentAction DocumentRemoved;
        event DocumentRenamedAction DocumentRenamed;
        event Action ApplicationActivated;
        event ProjectRenamedAction ProjectRenamed;
        event ProjectAction ProjectRemoved;
        event ProjectAction ProjectAdded;
    }
    public interface IVisualStudioLogger
    {
        void Error(Exception exception);
        void Error(string message);
        void Warning(string message);
        void Info(string message);
        void Trace(string message);
        void SetLoggingFolder(string folder);
    }
    /// <summary>
    /// Inheriting IVisualStudioUI means the manager also answers every prompt call, and inheriting
    /// IDisposable puts its disposal on whoever owns it.
    /// </summary>
    public interface IVisualStudioManager : IVisualStudioUI, IDisposable
    {
        IVisualStudioLogger Logger
        {
            get;
        }
        IVisualStudioEvents Events
        {
            get;
        }
        IProject GetProjectByRhapsodyConfigurationGuid(string configGUID);
        void Build(VisualStudioBuildType buildType, IProject project);
        void BringToFrontAsync();
        void OpenSolution(string fullPath);
        IProject[] GetProjects();
        IProject[] GetConnectedProjects();
        IProject[] GetDisconnectedProjects();
        /// <summary>
        /// Project names are taken through params, so callers may pass one name, several names or
        /// an existing array.
        /// </summary>
        bool IsConnected(params string[] projectNames);
        bool HasConnectedProjects();
        IProject GetProjectByName(string projectName);
        IProject GetProjectByPath(string pathToProject);
        string[] GetProjectNames();
        bool HasProjects();
        bool HasSolution();
        string GetSolutionFileName();
        string IDEVersion
        {
            get;
        }
        IProject CreateNewProject(VsProjectLangauge langauge, bool x64);
        void SaveDirtyDocuments(string[] rhapsodyConfigurations, out IDocument[] files);
        void BuildSolution();
        void UpdateDocumentFromFile(string documentPath, string contentFile);
        IDocument ActiveDocument
        {
            get;
        }
        void Quit();
    }
    public interface IVisualStudioUI
    {
        void ShowMessage(string message);
        bool ShowOkCancel(string message);
        /// <summary>
        /// The nullable result leaves room for a third outcome beside true and false.
        /// </summary>
        bool? ShowYesNoCancel(string message);
        bool ShowConvertToAnsi(VisualStudioProjectFiles[] files, bool silentMode);
        /// <summary>
        /// The out parameter carries a second choice made in the dialog, separate from the boolean
        /// return value.
        /// </summary>
        bool ShowConnectDialog(string message, out bool addGeneratedFiles);
        bool ShowDisconnectDialog(string message, out bool removeGeneratedFilesAndBuildSettings);
        /// <summary>
        /// connectToRhapsody is passed by ref, so the caller's value goes into the dialog and may
        /// come back changed.
        /// </summary>
        bool ShowExportDialog(string message, bool showConnectOption, ref bool connectToRhapsody);
    }
    public delegate void ProjectAction(IProject project);
    public delegate void ProjectRenamedAction(IProject project, string oldName);
    /// <summary>
    /// Each of these enums starts at Unknown = 0, so a default-initialized value reads as Unknown.
    /// </summary>
    public enum VisualStudioBuildType
    {
        Unknown = 0,
        Clean = 1,
        Full = 2,
        Incremental = 3
    }
    public enum VisualStudioCppExceptionHandling
    {
        Unknown = 0,
        YesWithSEH = 1,
        Yes = 2
    }
    public enum VsBuildTargetType
    {
        Unknown = 0,
        Application = 1,
        DynamicLibrary = 2,
        StaticLibrary = 3,
        Generic = 4
    }
    public enum VsProjectLangauge
    {
        Unknown = 0,
        Cpp = 1,
        C = 2,
        CSharp = 3
    }
    /// <summary>
    /// Shares the values 1 to 3 with VsProjectLangauge for Cpp, C and CSharp, and adds Java and
    /// Ada, which have no project-language counterpart.
    /// </summary>
    public enum VsRhapsodyLangauge
    {
        Unknown = 0,
        Cpp = 1,
        C = 2,
        CSharp = 3,
        Java = 4,
        Ada = 5
    }
}

/*
 * Wraps one IDE automation project as an IProject and forwards almost every operation to the
 * owning VisualStudioManager. Each forwarded call passes the wrapped project and, where connection
 * settings are involved, its RhapsodyData. The wrapper's own logic is limited to caching the
 * language checks, resolving the connected model path, filtering export files by extension and
 * matching file names against the stored extension lists. A small factory builds the manager from
 * the IDE object, the UI, the C++ user settings and the logger. VisualStudioProjectFiles groups
 * file names under a project's unique name.
 */
using System.IO;
using System.Linq;

namespace IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement
{
    public class VisualStudioManagerFactory
    {
        /// <summary>
        /// Returns the concrete manager typed as IVisualStudioManager, so callers depend only on
        /// the interface.
        /// </summary>
        public static IVisualStudioManager Create(EnvDTE80.DTE2 dte, IVisualStudioUI ui, IVisualStudioCppUserSettings userSettings, IVisualStudioLogger logger)
        {
            return new VisualStudioManager(dte, ui, userSettings, logger);
        }
    }
    /// <summary>
    /// Pairs a project's unique name with a list of its files; arrays of this type are what
    /// ShowConvertToAnsi receives.
    /// </summary>
    public class VisualStudioProjectFiles
    {
        public string UniqueProjectName;
        public string[] Files;
    }
    internal class VisualStudioProject : IProject
    {
        private readonly EnvDTE.Project project;
        private readonly RhapsodyData rhapsodyData;
        private readonly VisualStudioManager manager;
        /// <summary>
        /// Null until the first language query. After that the manager's answer is kept for the
        /// life of this wrapper and never asked for again.
        /// </summary>
        private bool? isCpp;
        private bool? isCSharp;
        /// <summary>
        /// Compares by reference against the wrapped automation object, letting callers find which
        /// wrapper belongs to a given project.
        /// </summary>
        internal bool Is(EnvDTE.Project project)
        {
            return this.project == project;
        }
        public VisualStudioProject(VisualStudioManager manager, EnvDTE.Project project)
        {
            // Both arguments go through Utils.ThrowIfNull before use. RhapsodyData is created last
            // because it needs both the project and the manager's logger.
            this.project = Utils.ThrowIfNull(project, "project", "VisualStudioProject");
            this.manager = Utils.ThrowIfNull(manager, "manager", "VisualStudioProject");
            this.rhapsodyData = new RhapsodyData(project, manager.Logger);
        }
        public string GetConnectedConfigGuid()
        {
            // The stored GUID is returned only while the manager reports the project as connected;
            // otherwise the result is an empty string.
            if(this.IsConnectedToRhapsody())
            {
                return this.rhapsodyData.ConfigurationGuid;
            }
            return string.Empty;
        }
        public string Name
        {
            get
            {
                return this.project.Name;
            }
        }
        public string FileName
        {
            get
            {
                return this.project.FileName;
            }
        }
        public string UniqueName
        {
            get
            {
                return this.project.UniqueName;
            }
        }
        public string Directory
        {
            get
            {
                // Folder of the project file, which is the base for resolving relative model paths
                // in ConnectedModelAbsolutePath.
                return Path.GetDirectoryName(this.project.FileName);
            }
        }
        public bool IsConnectedToRhapsody()
        {
            return this.manager.IsConnectedToRhapsody(this.project);
        }
        public IRhapsodyData RhapsodyData
        {
            get
            {
                return this.rhapsodyData;
            }
        }
        public string ConnectedModelAbsolutePath
        {
            get
            {
                // When Utils.NotEmpty rejects the stored path, the result is an empty string.
                if(Utils.NotEmpty(this.rhapsodyData.RelativeOrAbsoluteProjectPath))
                {
                    string path = this.rhapsodyData.RelativeOrAbsoluteProjectPath;
                    if(Path.IsPathRooted(path))
                    {
                        return path;
                    }
                    string dir = this.Directory;
                    // The separator is added before concatenating. With Directory C:\a\b and path
                    // ..\m.rpy, the text C:\a\b\..\m.rpy resolves to C:\a\m.rpy. Without the
                    // separator the text would read C:\a\b..\m.rpy.
                    if(!dir.EndsWith("\\"))
                    {
                        dir += "\\";
                    }
                    return Path.GetFullPath(dir + path);
                }
                return string.Empty;
            }
        }
        public bool IsCOrCppProject()
        {
            // The first call asks the manager and stores the answer; later calls return the cached
            // value. IsCSharpProject below works the same way.
            if(this.isCpp.HasValue == false)
            {
                this.isCpp = this.manager.IsCorCppProject(this.project);
            }
            return this.isCpp.Value;
        }
        public bool IsCSharpProject()
        {
            if(this.isCSharp.HasValue == false)
            {
                this.isCSharp = this.manager.IsCSharpProject(this.project);
            }
            return this.isCSharp.Value;
        }
        public bool IsX64()
        {
            // Unlike the language checks, this is not cached, so each call asks the manager again,
            // for instance after ChangeTo64Bit.
            return this.manager.IsX64(this.project);
        }
        public void DisconnectFromRhapsody()
        {
            this.manager.DisconnectFromRhapsody(this.rhapsodyData);
        }
        public string CppEntryPoint()
        {
            return this.manager.CppEntryPoint(this.project);
        }
        public bool CorCppHasEntryPoint()
        {
            return this.manager.CorCppHasEntryPoint(this.project);
        }
        public string CppPrecompilerHeaderInclude()
        {
            return this.manager.CppPrecompilerHeaderInclude(this.project);
        }
        public void ConnectToRhapsodyCorCpp(string ConfigurationGuid, string ConfigurationFullName, string RelativeOrAbsoluteProjectPath, VsRhapsodyLangauge language, string[] SpecificationExtensions, string[] ImplementationExtensions)
        {
            this.manager.ConnectToRhapsodyCorCpp(this.project, this.rhapsodyData, ConfigurationGuid, ConfigurationFullName, RelativeOrAbsoluteProjectPath, language, SpecificationExtensions, ImplementationExtensions);
        }
        public void ConnectToRhapsodyCSharp(string ConfigurationGuid, string ConfigurationFullName, string RelativeOrAbsoluteProjectPath, VsRhapsodyLangauge language)
        {
            this.manager.ConnectToRhapsodyCSharp(this.project, this.rhapsodyData, ConfigurationGuid, ConfigurationFullName, RelativeOrAbsoluteProjectPath, language);
        }
        public string[] GetCorCppFilesForExport(string[] specExtensions, string[] implExtensions)
        {
            string[] files = this.manager.GetCorCppFilesForExport(this.project);
            // Union drops duplicate extensions. File extensions are lowercased before lookup, so
            // the lists must hold lowercase entries with the leading dot that Path.GetExtension
            // returns. Example: with {".h"} and {".cpp"}, A.CPP gives .cpp and is kept, and
            // readme.txt is dropped. A file with no extension gives an empty string and is also
            // dropped.
            string[] extensions = specExtensions.Union(implExtensions).ToArray();
            return files.Where(x => extensions.Contains(Path.GetExtension(x).ToLower())).ToArray();
        }
        public IDocument[] GetCorCppFiles(string[] specificationExtensions, string[] implementationExtensions)
        {
            // Passes this wrapper as well as the raw automation project.
            return this.manager.GetCorCppFiles(this.project, this, specificationExtensions, implementationExtensions);
        }
        public string[] GetCppAdditionalIncludeDirectories()
        {
            return this.manager.GetCppAdditionalIncludeDirectories(this.project);
        }
        public string[] GetCppPreprocessorDefinitions()
        {
            return this.manager.GetCppPreprocessorDefinitions(this.project);
        }
        public string[] GetCppUndefinePreprocessorDefinitions()
        {
            return this.manager.GetCppUndefinePreprocessorDefinitions(this.project);
        }
        public bool ChangeTo64Bit()
        {
            return this.manager.ChangeTo64Bit(this.project);
        }
        public void SetCppBuildSettings(string[] additionalIncludes, string[] preprocessorDefs, VisualStudioCppExceptionHandling exceptionHandling, string[] additionalLibraryDirectories, string[] additionalDependencies, string[] buildDependencies)
        {
            // Unlike the read-only C++ getters, this call also passes the RhapsodyData along with
            // the new settings.
            this.manager.SetCppBuildSettings(this.project, this.rhapsodyData, additionalIncludes, preprocessorDefs, exceptionHandling, additionalLibraryDirectories, additionalDependencies, buildDependencies);
        }
        public void ShowDocument(string path, int line)
        {
            this.manager.ShowDocument(this.project, path, line);
        }
        public void RemoveFilesByFullPath(string[] fullPaths)
        {
            this.manager.RemoveFilesByFullPath(this.project, fullPaths);
        }
        public void RemoveFilesByRelativePath(string[] relativePaths)
        {
            this.manager.RemoveFilesByRelativePath(this.project, relativePaths);
        }
        public bool AddCorCppFiles(string[] files)
        {
            return this.manager.AddCorCppFiles(this.project, files);
        }
        public bool AddCorCppFilesToFolder(string folder, string[] specificationFiles, string[] implementationFiles)
        {
            return this.manager.AddCorCppFilesToFolder(this.project, folder, specificationFiles, implementationFiles);
        }
        public bool IsCorCppFile(string fileName)
        {
            if(this.rhapsodyData != null)
            {
                // Matches against the extension lists stored in the connection data, not against
                // arguments, and a null list counts as no match. Example: Main.CPP gives .cpp,
                // which returns true if either stored list contains .cpp.
                string ext = Path.GetExtension(fileName).ToLower();
                if(this.rhapsodyData.SpecificationExtensions != null && this.rhapsodyData.SpecificationExtensions.Contains(ext))
                {
                    return true;
                }
                if(this.rhapsodyData.ImplementationExtensions != null && this.rhapsodyData.ImplementationExtensions.Contains(ext))
                {
                    return true;
                }
            }
            return false;
        }
        public bool GetCorCppEntryPoint(out string entryPoint, out VsBuildTargetType componentType, out string platformName)
        {
            // The three out values are filled by the manager; this wrapper only supplies its
            // project.
            return this.manager.GetCorCppEntryPoint(this.project, out entryPoint, out componentType, out platformName);
        }
        public string GetCSharpFileForExport()
        {
            return this.manager.GetCSharpFilesForExport(this.project);
        }
    }
}

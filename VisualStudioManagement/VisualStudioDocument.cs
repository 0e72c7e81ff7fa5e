/*
 * Wraps an open Visual Studio editor document as an IDocument tied to its project. Path and saved
 * state are read live from the document, and the project-relative path is cached on first use.
 */
namespace IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement
{
	class VisualStudioDocument : IDocument
	{
		EnvDTE.Document document;
		IProject project;
		string relativePath = null;
		string key;

		public VisualStudioDocument(EnvDTE.Document document, IProject project)
		{
			this.document = Utils.ThrowIfNull(document, "document", "VisualStudioDocument");
			this.project = Utils.ThrowIfNull(project, "project", "VisualStudioDocument");
			// Lowercased so keys compare case-insensitively; e.g. project "App" and "C:\Src\A.cpp"
			// give "app;c:\src\a.cpp".
			key = project.UniqueName.ToLower() + ";" + document.FullName.ToLower();
		}

		public IProject Project
		{
			get { return project; }
		}
		public string FullPath
		{ 
			get { return document.FullName; } 
		}

		public string RelativePath
		{
			get 
			{
				if(relativePath == null)
					relativePath = VisualStudioFile.GetRelativePath(project.Directory, FullPath);
				return relativePath;
			}
		}

		public bool Exists
		{
			get { return System.IO.File.Exists(FullPath); }
		}

		public bool IsEmpty
		{
			get
			{
				string file = FullPath;
				return System.IO.File.Exists(file) ? new System.IO.FileInfo(file).Length == 0 : false;
			}
		}

		public bool Saved 
		{ 
			get { return document.Saved; }
		}

		public string UniqueKey
		{
			get { return key; }
		}

		public string KeyWithoutExtension
		{
			get
			{
				// Cuts at the last dot, so "app;c:\src\a.cpp" becomes "app;c:\src\a"; with no dot,
				// or a dot at index 0, the whole key is kept.
				int index = key.LastIndexOf('.');
				return index > 0 ? key.Substring(0, index) : key;
			}
		}
	}
}

/*
 * Represents a project file by its path alone as an IDocument and always reports Saved as true.
 * Its key is built the same way as the editor-document wrapper's, so both compare by UniqueKey.
 */
namespace IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement
{
	class VisualStudioFile : IDocument
	{
		string fullPath;
		IProject project;
		string relativePath;
		string key;

		public string FullPath { get { return fullPath; } }
		public IProject Project { get { return project; } }
		public bool Saved { get { return true; } }
		public bool Exists { get { return System.IO.File.Exists(FullPath); } }
		public bool IsEmpty
		{
			get
			{
				return System.IO.File.Exists(fullPath) ? new System.IO.FileInfo(fullPath).Length == 0 : false;
			}
		}
		public string RelativePath
		{
			get
			{
				if(relativePath == null)
					relativePath = GetRelativePath(project.Directory, fullPath);
				return relativePath;
			}
		}

		internal static string GetRelativePath(string prefix, string path)
		{
			// The separator appended to prefix makes Uri treat it as a directory; e.g. "C:\proj"
			// and "C:\proj\src\a.cpp" give "src/a.cpp", with forward slashes. Without the
			// separator, the result would start with "proj/".
			System.Uri fileUri = new System.Uri(path);
			System.Uri referencePath = new System.Uri(prefix + System.IO.Path.DirectorySeparatorChar);

			return referencePath.MakeRelativeUri(fileUri).ToString();
		}

		internal VisualStudioFile(string fullPath, IProject project)
		{
			this.fullPath = fullPath;
			this.project = Utils.ThrowIfNull(project, "project", "VisualStudioFile");
			key = project.UniqueName.ToLower() + ";" + fullPath.ToLower();
		}

		/// <summary>
		/// Takes a precomputed relative path, so RelativePath skips the Uri computation.
		/// </summary>
		internal VisualStudioFile(string fullPath, string relativePath, IProject project)
		{
			this.fullPath = fullPath;
			this.relativePath = relativePath;
			this.project = Utils.ThrowIfNull(project, "project", "VisualStudioFile");
			key = project.UniqueName.ToLower() + ";" + fullPath.ToLower();
		}

		public string UniqueKey
		{
			get { return key; }
		}

		public string KeyWithoutExtension
		{
			get
			{
				int index = key.LastIndexOf('.');
				return index > 0 ? key.Substring(0, index) : key;
			}
		}
	}
}

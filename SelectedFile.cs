/*
 * Plain data holder pairing a file's full path with its project name.
 */
using EnvDTE80;

namespace IBM.Rhapsody.VisualStudioExtension
{
    public class SelectedFile
    {
        public string FullPath;
        public string ProjectName;

        public SelectedFile()
        {
        }
    }
}

/*
 * Refreshes a document's content from a file by passing both paths straight to
 * UpdateDocumentFromFile; neither path is checked here, and errors surface through
 * TaskBase.Execute.
 */
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
	internal class UpdateDocumentTask : TaskBase
	{
		private readonly string documentPath;
		private readonly string contentFile;

		public UpdateDocumentTask(IVisualStudioManager visualStudio, 
			 string documentPath,
			 string contentFile)
			: base(visualStudio)
		{
			this.documentPath = documentPath;
			this.contentFile = contentFile;
		}

		protected override void doExecute()
		{
			visualStudio.UpdateDocumentFromFile(documentPath, contentFile);
		}
	}
}

/*
 * Asks the Rhapsody instance behind a project to generate the file that is open in the editor.
 * doExecute takes the active document, stops if it is unsaved, and follows its project's connected
 * configuration GUID to an instance through the factory. It calls GenerateFile with the document's
 * full path only when that instance has code generation enabled. Each skipped case is logged at
 * Trace level.
 */
namespace IBM.Rhapsody.VisualStudioExtension.Tasks
{
    using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
    using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

    internal class GenerateFileToIDETask : TaskBase
    {
        #region members

        private readonly IRhapsodyFactory rhapsodyFactory;
        private readonly IDocument file;
        #endregion

        #region constructor

        public GenerateFileToIDETask(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory)
        : base(visualStudio)
        {
            // ThrowIfNull rejects a missing factory when the task is built rather than when it
            // runs.
            this.rhapsodyFactory = Utils.ThrowIfNull(rhapsodyFactory, "rhapsodyFactory", "GenerateFileToIDETask");
            this.file = null;
        }

        #endregion

        #region TaskBase implementation

        protected override void doExecute()
        {            
            // file is readonly and set to null in the constructor, so the document is taken from
            // visualStudio.ActiveDocument.
            IDocument doc = this.file;
            if(doc is null)
            {
                doc = visualStudio.ActiveDocument;

                if (!(doc is null))
                {
                    // If reading Saved throws, the failure is traced and generation goes on as if
                    // the document were saved.
                    try
                    {
                        if(!doc.Saved)
                        {
                            visualStudio.Logger.Trace(string.Format("Generate file failed. The document {0} is not saved yet.", doc.FullPath));
                            return;
                        }
                    }
                    catch
                    {
                        visualStudio.Logger.Trace("Generate file failed. Unable to check saved status.");
                    }
                }
            }

            if(!(doc is null))
            {
                if (doc.Project.IsConnectedToRhapsody())
                {
                    string config_guid = doc.Project.GetConnectedConfigGuid();
                    // A connected project with an empty GUID ends the task with no log entry.
                    if (Utils.NotEmpty(config_guid))
                    {
                        IRhapsodyInstance ri = rhapsodyFactory.FindByConfig(config_guid);
                        if (!(ri is null))
                        {
                            if(ri.IsCodeGenerationEnabled)
                            {
                                ri.GenerateFile(doc.FullPath);
                            }
                            else
                            {
                                visualStudio.Logger.Trace(string.Format("The file '{0}' will not be generated because code generation is disabled.", doc.FullPath));
                            }
                        }
                        else
                        {
                            visualStudio.Logger.Trace(string.Format("The file '{0}' will not be generated since the corresponding Rhapsody configuration could not be found, or Rhapsody instance is no longer available.", doc.FullPath));
                        }

                    }
                }
                else
                {
                    visualStudio.Logger.Trace(string.Format("The file '{0}' will not be generated since the project is no longer connected to a Rhapsody model.", doc.FullPath));
                }
            }
        }

        #endregion
    }
}

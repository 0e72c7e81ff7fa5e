namespace IBM.Rhapsody.VisualStudioExtension
{
    /// <summary>
    /// Helper class to exchange messages between dialog and IVisualStudioUI.ShowDisconnectDialog() caller
    /// </summary>
    public class DisconnectProjectDialogOptions
    {
        public string Message;
        /// <summary>
        /// Set by the dialog and read after it closes, whatever the result.
        /// </summary>
        public bool RemoveGeneratedFilesAndBuildSettings;
    }
}

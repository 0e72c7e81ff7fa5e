namespace IBM.Rhapsody.VisualStudioExtension
{
    /// <summary>
    /// Helper class to exchange message  between dialog and IVisualStudioUI.ShowExportDialog() caller.
    /// </summary>
    public class ExportProjectDialogOptions
    {
        public string Message;
        public bool ConnectToRhapsody;
        /// <summary>
        /// Set by the caller to tell the dialog whether to show the connect checkbox.
        /// </summary>
        public bool ShowConnectOption;
    }
}

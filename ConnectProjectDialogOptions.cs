namespace IBM.Rhapsody.VisualStudioExtension
{
    /// <summary>
    /// Helper class to exchange message  between dialog and IVisualStudioUI.ShowConnectDialog() caller.
    /// </summary>
    public class ConnectProjectDialogOptions
    {
        /// <summary>
        /// Filled in by the caller before the dialog is shown, then read back after it closes.
        /// </summary>
        public string Message;
        public bool AddGeneratedFiles;
    }
}

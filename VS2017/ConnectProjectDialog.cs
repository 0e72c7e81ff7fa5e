using System.Windows.Forms;

namespace IBM.Rhapsody.VisualStudioExtension.VS2017
{
    /// <summary>
    /// Asks to connect a project, with the option to add the generated files to it.
    /// </summary>
    public class ConnectProjectDialog : OptionDialog
    {
        public ConnectProjectDialog(ConnectProjectDialogOptions options)
            : base("Connect to Rhapsody", options.Message, "Add generated files to the project", options.AddGeneratedFiles, true,
                  value => options.AddGeneratedFiles = value)
        {
        }
    }

    /// <summary>
    /// Asks to disconnect projects, with the option to remove the generated files and build
    /// settings.
    /// </summary>
    public class DisconnectProjectDialog : OptionDialog
    {
        public DisconnectProjectDialog(DisconnectProjectDialogOptions options)
            : base("Disconnect from Rhapsody", options.Message, "Remove generated files and build settings from the project", options.RemoveGeneratedFilesAndBuildSettings, true,
                  value => options.RemoveGeneratedFilesAndBuildSettings = value)
        {
        }
    }

    /// <summary>
    /// Asks to export projects; the option to connect them is shown only when the options ask for
    /// it.
    /// </summary>
    public class ExportProjectDialog : OptionDialog
    {
        public ExportProjectDialog(ExportProjectDialogOptions options)
            : base("Export to Rhapsody", options.Message, "Connect the project to the Rhapsody configuration", options.ConnectToRhapsody, options.ShowConnectOption,
                  value => options.ConnectToRhapsody = value)
        {
        }
    }
}

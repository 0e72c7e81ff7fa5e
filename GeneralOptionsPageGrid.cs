/*
 * Holds the user options shown on one Visual Studio options page. As a DialogPage, its public
 * properties appear in the property grid, grouped by their Category attribute, and are saved
 * between sessions. The same object serves both settings interfaces, so OutputWindowLogger reads
 * the logging level from it on every call and writes the log folder back into it.
 */
using System.ComponentModel;
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using Microsoft.VisualStudio.Shell;
#pragma warning disable VSTHRD010 // Invoke single-threaded types on Main thread


namespace IBM.Rhapsody.VisualStudioExtension
{
    public class GeneralOptionsPageGrid : DialogPage, IRhapsodyUserSettings, IVisualStudioGeneralSettings
    {
        private bool prefer64bit = false;

        [Category("IBM Rational Rhapsody")]
        [DisplayName("Prefer 64 bit Rhapsody")]
        [Description("Open 64 bit version of Rhapsody by default")]
        public bool Prefer64BitRhapsody
        {
            get { return prefer64bit; }
            set { prefer64bit = value; }
        }

        /// <summary>
        /// Errors is the default, so until the user changes it only error messages reach the output
        /// pane.
        /// </summary>
        private LoggingLevel outputWindowLoggingLevel = LoggingLevel.Errors;

        [Category("IBM Rational Rhapsody")]
        [DisplayName("Output window logging level")]
        [Description("Logging level for the Rhapsody output window pane")]
        public LoggingLevel OutputWindowLoggingLevel
        {
            get { return outputWindowLoggingLevel; }
            set { outputWindowLoggingLevel = value; }
        }

        [Category("IBM Rational Rhapsody")]
        [DisplayName("Troubleshooting log folder")]
        [Description("Path to a folder where troubleshooting logs will be created. Leave empty to disable creation of log files.")]
        public string TroubleshootingLogsFolder { get; set; }

    }
}

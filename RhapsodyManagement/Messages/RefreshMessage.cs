/*
 * Message naming a configuration, a code-session start time and a log file for redundant files.
 */
namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages
{
    public class RefreshMessage : IRhapsodyMessage
    {
        const string FIELD_CONFIG_GUID = "rhpConfigGUID";
        const string FIELD_START_SESSION_TIME = "startCodeSessionTime";
        const string FIELD_LOG_FILE = "logFileForRedundantFiles";

        [MessageField(FIELD_CONFIG_GUID)]
        public readonly string ConfigGUID;

        /// <summary>
        /// The start time is kept as text; nothing here parses it, and Validate accepts any value.
        /// </summary>
        [MessageField(FIELD_START_SESSION_TIME)]
        public readonly string StartSessionTime;

        [MessageField(FIELD_LOG_FILE)]
        public readonly string LogFileForRedundantFiles;

        bool IRhapsodyMessage.Validate()
        {
            return true;
        }
    }
}

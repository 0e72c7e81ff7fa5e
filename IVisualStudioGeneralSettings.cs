namespace IBM.Rhapsody.VisualStudioExtension
{
    /// <summary>
    /// The general options the logger reads. The folder is also set when the model asks for
    /// another troubleshooting folder.
    /// </summary>
    public interface IVisualStudioGeneralSettings
    {
        LoggingLevel OutputWindowLoggingLevel { get; }
        string TroubleshootingLogsFolder { get; set; }
    }

    /// <summary>
    /// Ordered from least to most output: a level shows its own messages and those of every lower
    /// level.
    /// </summary>
    public enum LoggingLevel
    {
        None,
        Errors,
        Warnings,
        Information,
        Troubleshooting
    }
}

/*
 * Build kinds; Unknown is the default value and is left in place when BuildMessage validation
 * fails.
 */
namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages
{
    public enum RhapsodyBuildType
    {
        Unknown,
        Clean,
        Full,
        Incremental
    }
}

/*
 * DMCA modes; None is the default value and is what GetDmcaMode returns on an empty result.
 */
namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    public enum RhapsodyDmcaMode
    {
        None,
        Bidirectional,
        RoundTrip,
        CodeGeneration
    }
}

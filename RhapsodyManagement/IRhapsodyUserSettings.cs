/*
 * Exposes one user preference: whether the 64-bit edition should be preferred.
 */
namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement
{
    public interface IRhapsodyUserSettings
    {
        bool Prefer64BitRhapsody { get; }
    }
}

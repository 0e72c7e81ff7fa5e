using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;
namespace IBM.Rhapsody.VisualStudioExtension
{
    /// <summary>
    /// Implementation for VisualStudio specific user settings.
    /// </summary>
    public class CppUserSettings : IVisualStudioCppUserSettings
    {
    }
}

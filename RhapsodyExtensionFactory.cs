/*
 * Builds the extension behind its UI interface by constructing a RhapsodyExtension from the given
 * Visual Studio manager and Rhapsody factory.
 */
using IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement;
using IBM.Rhapsody.VisualStudioExtension.VisualStudioManagement;

namespace IBM.Rhapsody.VisualStudioExtension
{
    public static class RhapsodyExtensionFactory
    {
        public static IRhapsodyExtensionForUI Create(IVisualStudioManager visualStudio, IRhapsodyFactory rhapsodyFactory)
        {
            return new RhapsodyExtension(visualStudio, rhapsodyFactory);
        }
    }
}

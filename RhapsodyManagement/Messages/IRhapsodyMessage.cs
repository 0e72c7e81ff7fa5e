/*
 * Contract every message type implements: Validate reports whether the message is accepted and may
 * fill derived properties.
 */
namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages
{
    interface IRhapsodyMessage
    {
        bool Validate();
    }
}

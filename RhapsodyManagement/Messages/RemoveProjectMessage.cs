/*
 * Message carrying only a configuration Guid read from rhpConfigGUID; Validate accepts every
 * instance.
 */
namespace IBM.Rhapsody.VisualStudioExtension.RhapsodyManagement.Messages
{
    public class RemoveProjectMessage : IRhapsodyMessage
    {
        const string FIELD_CONFIG_GUID = "rhpConfigGUID";

        [MessageField(FIELD_CONFIG_GUID)]
        public readonly string ConfigGUID;

        bool IRhapsodyMessage.Validate()
        {
            return true;
        }
    }
}
